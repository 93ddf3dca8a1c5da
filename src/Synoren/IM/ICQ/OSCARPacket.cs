/*
 * Builds and parses FLAP frames that carry a SNAC body, and reads TLV records from their payloads.
 * TryParse reads the six-byte FLAP header from an incoming stream and rewinds when the body has
 * not fully arrived. It then copies the body into Payload and passes it to Snac.Parse. Snac.Parse
 * needs its Owner FlapPacket's Channel, set just before, to know whether flags and request id
 * follow. ToBytes wraps SnacPacket.ToBytes in a FLAP header whose length is taken from the encoded
 * SNAC.
 */
using System;
using System.IO;

namespace Synoren.IM.ICQ
{
	class FlapPacket
	{
		#region Properties
		public int Channel;//1 byte
		public int Sequence;//2 bytes
		public int DataLength;//2 bytes
		public SnacPacket Snac;
		public MemoryStream Payload = new MemoryStream();
		#endregion

		#region Constructors
		/// <summary>
		/// Snac.Parse casts Owner to FlapPacket, so this back link must exist before any frame is
		/// parsed.
		/// </summary>
		public FlapPacket()
		{
			Snac = new SnacPacket();
			Snac.Owner = this;
		}
		#endregion
		
		#region Functionality
		/// <summary>
		/// DataLength is not read here; for example a SNAC with a 4-byte payload encodes to 14
		/// bytes, giving a 20-byte frame.
		/// </summary>
		public byte[] ToBytes()
		{
			MemoryStream ms = new MemoryStream();
			byte[] bytes1 = new byte[1];
			byte[] bytes2 = new byte[2];

			//FLAP marker
			bytes1[0] = 42;
			ms.Write(bytes1, 0, 1);

			//Channel
			bytes1 = Global.IntToBytes(Channel, 1);
			ms.Write(bytes1, 0, 1);

			//Sequence
			bytes2 = Global.IntToBytes(Sequence, 2);
			ms.Write(bytes2, 0, 2);

			//data length followed by the SNAC
			byte[] snac = Snac.ToBytes();
			bytes2 = Global.IntToBytes(snac.Length, 2);
			ms.Write(bytes2, 0, 2);
			ms.Write(snac, 0, snac.Length);

			return ms.ToArray();
		}

		/// <summary>
		/// Reads from Payload's current position and advances past the record; returns null at the
		/// end or when the declared length exceeds the bytes left.
		/// </summary>
		public TlvMessage ReadTlv()
		{
			if (Payload.Position < Payload.Length)
			{
				TlvMessage tlv = new TlvMessage();
				byte[] bytes = new byte[2];

				//type
				Payload.Read(bytes, 0, 2);
				// Wire bytes are reversed so that BitConverter on a little-endian host reads them
				// as big-endian.
				Array.Reverse(bytes);
				tlv.Type = BitConverter.ToInt16 (bytes, 0);

				//length + value
				Payload.Read(bytes, 0, 2);
				Array.Reverse(bytes);
				int length = BitConverter.ToUInt16 (bytes, 0);
				// With length 10 and 6 bytes left, this returns null and leaves the position after
				// the 4-byte type and length.
				if (length > Payload.Length - Payload.Position)
				{
					return null;
				}
				tlv.Data = new byte[length];
				Payload.Read(tlv.Data, 0, tlv.Data.Length);

				return tlv;
			}

			return null;
		}

		public bool TryParse(MemoryStream ms)
		{
			byte[] marker = new byte[1];

			//FLAP marker
			ms.Read(marker, 0, 1);
			// The marker byte has already been consumed when this returns false.
			if (marker[0] != 42)
			{
				return false;
			}

			byte[] channel = new byte[1];
			byte[] bytes = new byte[2];

			//Channel
			ms.Read(channel, 0, 1);
			Channel = channel[0];

			//Sequence
			ms.Read(bytes, 0, 2);
			Array.Reverse(bytes);
			Sequence = BitConverter.ToInt16 (bytes, 0);

			//DataLength
			ms.Read(bytes, 0, 2);
			Array.Reverse(bytes);
			DataLength = BitConverter.ToUInt16 (bytes, 0);

			if (DataLength < 0)
			{
				return false;
			}

			//not all data received yet, go back to the start of the header
			if (ms.Length - ms.Position < DataLength)
			{
				// Going back 6 bytes returns to the marker, so a later call can re-read the whole
				// header once more data is appended.
				ms.Seek(-6, SeekOrigin.Current);
				return false;
			}

			using (MemoryStream snacStream = new MemoryStream())
			{
				byte[] _data = new byte[DataLength];
				ms.Read(_data, 0, DataLength);
				snacStream.Write(_data, 0, DataLength);
				// The body goes both to a separate stream for Snac.Parse and to this frame's
				// Payload, so each can be read independently.
				Payload.Write(_data, 0, _data.Length);

				snacStream.Position = 0;
				Snac.Parse(snacStream);
			}

			return true;
		}
		#endregion
	}


	class SnacPacket
	{
		public int Family;
		public int Subtype;
		public int Flags;
		public int RequestId;
		public object Owner;
		public MemoryStream Payload = new MemoryStream();

		public int Size
		{
			get
			{
				// The 10 bytes are family, subtype, flags and request id, which matches what
				// ToBytes writes.
				return (int)(10 + Payload.Length);
			}
		}

		public TlvMessage ReadTlv()
		{
			if (Payload.Position < Payload.Length)
			{
				TlvMessage tlv = new TlvMessage();
				byte[] bytes = new byte[2];

				//type
				Payload.Read(bytes, 0, 2);
				Array.Reverse(bytes);
				tlv.Type = BitConverter.ToInt16 (bytes, 0);

				//length + value
				Payload.Read(bytes, 0, 2);
				Array.Reverse(bytes);
				int length = BitConverter.ToUInt16 (bytes, 0);
				if (length > Payload.Length - Payload.Position)
				{
					return null;
				}
				tlv.Data = new byte[length];
				Payload.Read(tlv.Data, 0, tlv.Data.Length);

				return tlv;
			}

			return null;
		}

		/// <summary>
		/// On the data channel, for example, a 14-byte body leaves 4 bytes for Payload after the 10
		/// header bytes.
		/// </summary>
		public void Parse(MemoryStream ms)
		{
			byte[] bytes = new byte[2];
			byte[] byte4 = new byte[4];

			//FAMILY
			ms.Read(bytes, 0, 2);
			Array.Reverse(bytes);
			Family = BitConverter.ToInt16 (bytes, 0);

			//SUBTYPE
			ms.Read(bytes, 0, 2);
			Array.Reverse(bytes);
			Subtype = BitConverter.ToInt16 (bytes, 0);

			//flags and request id only if channel 0x02
			if (((FlapPacket)Owner).Channel == Global.FLAP_TYPE_DATA)
			{
				ms.Read(bytes, 0, 2);
				Array.Reverse(bytes);
				Flags = BitConverter.ToInt16 (bytes, 0);

				ms.Read(byte4, 0, 4);
				Array.Reverse(byte4);
				RequestId = BitConverter.ToInt32 (byte4, 0);
			}

			//fill all data
			byte[] _data = new byte[ms.Length - ms.Position];
			ms.Read(_data, 0, _data.Length);
			Payload.Write(_data, 0, _data.Length);
		}

		public void WriteTlv(TlvMessage tlv)
		{
			byte[] bytes = tlv.ToBytes();
			// The record is appended at Payload's current position.
			Payload.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Flags and request id are always written here, though Parse reads them only on the data
		/// channel.
		/// </summary>
		public byte[] ToBytes()
		{
			MemoryStream ms = new MemoryStream();
			byte[] bytes2 = new byte[2];
			byte[] byte4 = new byte[4];

			bytes2 = Global.IntToBytes(Family, 2);
			ms.Write(bytes2, 0, 2);

			bytes2 = Global.IntToBytes(Subtype, 2);
			ms.Write(bytes2, 0, 2);

			bytes2 = Global.IntToBytes(Flags, 2);
			ms.Write(bytes2, 0, 2);

			byte4 = Global.IntToBytes(RequestId, 4);
			ms.Write(byte4, 0, 4);

			//write all data
			byte[] all = new byte[this.Payload.Length];
			// Writes leave the position at the end, so without this rewind nothing would be
			// copied. After the copy the position stays at the end.
			this.Payload.Position = 0;
			this.Payload.Read(all, 0, all.Length);
			ms.Write(all, 0, all.Length);

			return ms.ToArray();
		}
	}
}
