using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Synoren.IM.MSN
{
	/// <summary>
	/// Splits the bytes read from an MSN server into whole packets.
	/// </summary>
	public interface IPacketReader
	{
		void Read(BinaryReader reader);

		bool HasPacket { get; }

		byte[] ReadPacket();
	}

	/// <summary>
	/// A packet is one command line ending in CRLF; a payload command (MSG, UBX, ... or an error
	/// code with a length) is followed by as many bytes as its last argument gives. Bytes may
	/// arrive split anywhere: an incomplete packet waits for the next Read.
	/// </summary>
	public class DefaultPacketReader : IPacketReader
	{
		private static readonly string[] PayloadCommands =
			{ "MSG", "UBX", "UUX", "UBN", "UUN", "GCF", "NOT", "IPG", "ADL", "RML", "FQY" };

		private readonly List<byte> buffer = new List<byte>();

		public void Read(BinaryReader reader)
		{
			byte[] data;
			while ((data = reader.ReadBytes(4096)).Length > 0)
			{
				buffer.AddRange(data);
			}
		}

		public bool HasPacket
		{
			get { return NextPacketLength() > 0; }
		}

		public byte[] ReadPacket()
		{
			int length = NextPacketLength();
			if (length <= 0)
			{
				return null;
			}
			byte[] packet = buffer.GetRange(0, length).ToArray();
			buffer.RemoveRange(0, length);
			return packet;
		}

		/// <summary>
		/// Length of the first whole packet in the buffer, or 0 while none has all arrived.
		/// </summary>
		private int NextPacketLength()
		{
			int lineEnd = -1;
			for (int i = 0; i + 1 < buffer.Count; i++)
			{
				if (buffer[i] == 13 && buffer[i + 1] == 10)
				{
					lineEnd = i;
					break;
				}
			}
			if (lineEnd < 0)
			{
				return 0;
			}
			string[] words = Encoding.UTF8.GetString(buffer.GetRange(0, lineEnd).ToArray()).Split(' ');
			string last = words[words.Length - 1];
			bool payload = Array.IndexOf(PayloadCommands, words[0]) >= 0
				|| (words.Length >= 3 && Synoren.IMLicense.LicenseChecker.IsAllDigits(words[0]));
			int length = lineEnd + 2;
			if (payload && words.Length >= 2 && Synoren.IMLicense.LicenseChecker.IsAllDigits(last))
			{
				length += Convert.ToInt32(last);
			}
			return length <= buffer.Count ? length : 0;
		}
	}
}
