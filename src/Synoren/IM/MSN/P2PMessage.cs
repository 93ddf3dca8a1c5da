/*
 * Models a legacy binary peer-to-peer message: a 48-byte header of nine numeric fields followed by
 * a payload. Fields are filled either from a MessageData or by Deserialize, and Serialize turns
 * them back into bytes after recomputing Length and defaulting TotalSize. Both directions branch
 * on host byte order and pass each field through ReverseBytes on big-endian hosts. Serialize
 * writes a 4-byte header-length prefix that Deserialize does not read, so Deserialize expects
 * input that starts at the session id.
 */
using System;
using System.IO;

namespace Synoren.IM.MSN {
	/// <summary>
	/// MSNP2P message used up until protocol version 8 (WLM 7.5)
	/// Remains for backwards compatibility
	/// </summary>
	/// <remarks>
	/// Body of payload contains previous versions of Binary Header as defined in MSNP2P
	/// </remarks>
	public class P2PMessage : MessageBase {
		public override string ToDisplayString() {
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
			string[] lines = new string[10];
			// Each line formats one header field with a looked-up format string, passing the
			// field's invariant-culture text and its raw value as the two arguments.
			lines[0] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 293973225)), SessionId.ToString(culture), SessionId);
			lines[1] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1114629289)), BaseId.ToString(culture), BaseId);
			lines[2] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 2002718278)), Offset.ToString(culture), Offset);
			lines[3] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 24392496)), TotalSize.ToString(culture), TotalSize);
			lines[4] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 2035232886)), Length.ToString(culture), Length);
			lines[5] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1590120807)), OperationCode.ToString(culture), OperationCode);
			lines[6] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 2084820710)), HistoryMinId.ToString(culture), HistoryMinId);
			lines[7] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1155460079)), HistoryMaxId.ToString(culture), HistoryMaxId);
			lines[8] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1822904568)), Footer.ToString(culture), Footer);
			lines[9] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 852879347)), x1d7b771e95a9abb5.ToString(culture), x1d7b771e95a9abb5);
			// The ten lines are joined with no separator added and placed after one more looked-up
			// prefix string.
			return string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 211524136)) + string.Concat(lines);
		}
		public P2PMessage() : base() {}
		/// <summary>
		/// Copies the header fields plus PreviousLength and Payload from an already parsed
		/// MessageData; no length checks run here.
		/// </summary>
		public P2PMessage(MessageData message)
			: base() {
			SessionId = message.SessionId;		// Session Id
			BaseId = message.BaseId;		// Base Id
			Offset = message.Offset;		// Offset
			TotalSize = message.TotalSize;		// Total Size
			Length = message.Length;		// Length
			OperationCode = message.OperationCode;		// Operation Code
			HistoryMinId = message.HistoryMinId;		// History Min Id
			HistoryMaxId = message.HistoryMaxId;		// History MAx Id
			Footer = message.Footer;		// Footer?

			PreviousLength = message.PreviousLength;		// Previous Length
			Payload = message.Payload;		// Payload
		}

		/// <summary>
		/// Prepares payload
		/// </summary>
		public override byte[] Serialize() {
			byte[] payload = null;
			payload = GetPayload();		// Payload
			// A missing payload is treated as empty, so the message still serializes to the bare
			// 52-byte header.
			if (payload == null) {
				payload = new byte[0];
			}

			// Set length
			Length = (uint)payload.Length;
			// Length must be set before the buffer is sized; a zero TotalSize defaults to this
			// chunk's length, e.g. a 100-byte payload gives Length 100, TotalSize 100, a 152-byte
			// buffer and a prefix of 148.
			if (TotalSize == 0) {
				TotalSize = Length;
			}

			// Four bytes of header-length prefix plus 48 header bytes (six 4-byte and three 8-byte
			// fields), then the payload, so the writes below fill it exactly.
			byte[] buffer = new byte[52 + Length];
			MemoryStream ms = new MemoryStream(buffer, true);
			BinaryWriter stream = new BinaryWriter(ms);
			if (BitConverter.IsLittleEndian == true) {
				// Header length
				stream.Write((uint)(48 + Length));
				stream.Write(SessionId);
				stream.Write(BaseId);
				stream.Write(Offset);
				stream.Write(TotalSize);
				stream.Write(Length);
				stream.Write(OperationCode);
				stream.Write(HistoryMinId);
				stream.Write(HistoryMaxId);
				stream.Write(Footer);
			} else {
				// Header length
				stream.Write(ReverseBytes((uint)(48 + Length)));
				stream.Write(ReverseBytes(SessionId));
				stream.Write(ReverseBytes(BaseId));
				stream.Write(ReverseBytes(Offset));
				stream.Write(ReverseBytes(TotalSize));
				stream.Write(ReverseBytes(Length));
				stream.Write(ReverseBytes(OperationCode));
				stream.Write(ReverseBytes(HistoryMinId));
				stream.Write(ReverseBytes(HistoryMaxId));
				stream.Write(ReverseBytes(Footer));
			}

			// Payload content
			stream.Write(payload);

			stream.Close();
			ms.Close();

			return buffer;
		}

		public override void Deserialize(byte[] data) {
			Stream ms = new MemoryStream(data);
			BinaryReader stream = new BinaryReader(ms);
			// Reads the nine header fields in the same order Serialize writes them; input shorter
			// than 48 bytes makes BinaryReader throw EndOfStreamException.
			if (BitConverter.IsLittleEndian == true) {
				SessionId = stream.ReadUInt32();		// Session Id
				BaseId = stream.ReadUInt32();		// Base Id
				Offset = stream.ReadUInt64();		// Offset
				TotalSize = stream.ReadUInt64();		// Total Size
				Length = stream.ReadUInt32();		// Length
				OperationCode = stream.ReadUInt32();		// Operation Code
				HistoryMinId = stream.ReadUInt32();		// History Min Id
				HistoryMaxId = stream.ReadUInt32();		// History MAx Id
				Footer = stream.ReadUInt64();		// Footer
			} else {
				SessionId = ReverseBytes(stream.ReadUInt32());		// Session Id
				BaseId = ReverseBytes(stream.ReadUInt32());		// Base Id
				Offset = ReverseBytes(stream.ReadUInt64());		// Offset
				TotalSize = ReverseBytes(stream.ReadUInt64());		// Total Size
				Length = ReverseBytes(stream.ReadUInt32());		// Length
				OperationCode = ReverseBytes(stream.ReadUInt32());		// Operation Code
				HistoryMinId = ReverseBytes(stream.ReadUInt32());		// History Min Id
				HistoryMaxId = ReverseBytes(stream.ReadUInt32());		// History MAx Id
				Footer = ReverseBytes(stream.ReadUInt64());		// Footer
			}

			// Rejects a Length larger than the bytes left after the header, closing the streams
			// first; e.g. 53 bytes of data with Length 10 leave only 5, so this throws. Bytes
			// beyond Length are ignored.
			if (Length > ms.Length - ms.Position) {
				stream.Close();
				ms.Close();
				throw new InvalidDataException("Payload length exceeds message data.");
			}

			Payload = new byte[Length];
			ms.Read(Payload, 0, (int)Length);
			stream.Close();
			ms.Close();
		}
	}

}
