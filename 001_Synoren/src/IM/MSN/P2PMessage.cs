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
			lines[0] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 293973225)), xe89735733ff6ae8c.ToString(culture), xe89735733ff6ae8c);
			lines[1] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1114629289)), x1dd2250c6e384ef7.ToString(culture), x1dd2250c6e384ef7);
			lines[2] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 2002718278)), xf1d9b91c9700c401.ToString(culture), xf1d9b91c9700c401);
			lines[3] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 24392496)), x9564bf0e75449167.ToString(culture), x9564bf0e75449167);
			lines[4] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 2035232886)), xd83b4917ac9101cb.ToString(culture), xd83b4917ac9101cb);
			lines[5] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1590120807)), x586b7652ac7cefe0.ToString(culture), x586b7652ac7cefe0);
			lines[6] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 2084820710)), xd6e473d47241d15e.ToString(culture), xd6e473d47241d15e);
			lines[7] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1155460079)), x913f9258391228e5.ToString(culture), x913f9258391228e5);
			lines[8] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 1822904568)), xf62549493f8c54d8.ToString(culture), xf62549493f8c54d8);
			lines[9] = string.Format(culture, string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 852879347)), x1d7b771e95a9abb5.ToString(culture), x1d7b771e95a9abb5);
			return string.Intern(StringTable.StringLookup._d574bb1a8f3e9cbc("", 211524136)) + string.Concat(lines);
		}
		public P2PMessage() : base() {}
		public P2PMessage(MessageData message)
			: base() {
			xe89735733ff6ae8c = message.xe89735733ff6ae8c;		// Session Id
			x1dd2250c6e384ef7 = message.x1dd2250c6e384ef7;		// Base Id
			xf1d9b91c9700c401 = message.xf1d9b91c9700c401;		// Offset
			x9564bf0e75449167 = message.x9564bf0e75449167;		// Total Size
			xd83b4917ac9101cb = message.xd83b4917ac9101cb;		// Length
			x586b7652ac7cefe0 = message.x586b7652ac7cefe0;		// Operation Code
			xd6e473d47241d15e = message.xd6e473d47241d15e;		// History Min Id
			x913f9258391228e5 = message.x913f9258391228e5;		// History MAx Id
			xf62549493f8c54d8 = message.xf62549493f8c54d8;		// Footer?

			xf233987fc1762a24 = message.xf233987fc1762a24;		// Previous Length
			xba0bb791ef863f2f = message.xba0bb791ef863f2f;		// Payload
		}

		/// <summary>
		/// Prepares payload
		/// </summary>
		public override byte[] Serialize() {
			byte[] payload = null;
			payload = x46d71cf9a8e8ea87();		// Payload
			if (payload == null) {
				payload = new byte[0];
			}

			// Set length
			xd83b4917ac9101cb = (uint)payload.Length;
			if (x9564bf0e75449167 == 0) {
				x9564bf0e75449167 = xd83b4917ac9101cb;
			}

			byte[] buffer = new byte[52 + xd83b4917ac9101cb];
			MemoryStream ms = new MemoryStream(buffer, true);
			BinaryWriter stream = new BinaryWriter(ms);
			if (BitConverter.IsLittleEndian == true) {
				// Header length
				stream.Write((uint)(48 + xd83b4917ac9101cb));
				stream.Write(xe89735733ff6ae8c);
				stream.Write(x1dd2250c6e384ef7);
				stream.Write(xf1d9b91c9700c401);
				stream.Write(x9564bf0e75449167);
				stream.Write(xd83b4917ac9101cb);
				stream.Write(x586b7652ac7cefe0);
				stream.Write(xd6e473d47241d15e);
				stream.Write(x913f9258391228e5);
				stream.Write(xf62549493f8c54d8);
			} else {
				// Header length
				stream.Write(xf7686365f734f2aa((uint)(48 + xd83b4917ac9101cb)));
				stream.Write(xf7686365f734f2aa(xe89735733ff6ae8c));
				stream.Write(xf7686365f734f2aa(x1dd2250c6e384ef7));
				stream.Write(xf7686365f734f2aa(xf1d9b91c9700c401));
				stream.Write(xf7686365f734f2aa(x9564bf0e75449167));
				stream.Write(xf7686365f734f2aa(xd83b4917ac9101cb));
				stream.Write(xf7686365f734f2aa(x586b7652ac7cefe0));
				stream.Write(xf7686365f734f2aa(xd6e473d47241d15e));
				stream.Write(xf7686365f734f2aa(x913f9258391228e5));
				stream.Write(xf7686365f734f2aa(xf62549493f8c54d8));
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
			if (BitConverter.IsLittleEndian == true) {
				xe89735733ff6ae8c = stream.ReadUInt32();		// Session Id
				x1dd2250c6e384ef7 = stream.ReadUInt32();		// Base Id
				xf1d9b91c9700c401 = stream.ReadUInt64();		// Offset
				x9564bf0e75449167 = stream.ReadUInt64();		// Total Size
				xd83b4917ac9101cb = stream.ReadUInt32();		// Length
				x586b7652ac7cefe0 = stream.ReadUInt32();		// Operation Code
				xd6e473d47241d15e = stream.ReadUInt32();		// History Min Id
				x913f9258391228e5 = stream.ReadUInt32();		// History MAx Id
				xf62549493f8c54d8 = stream.ReadUInt64();		// Footer
			} else {
				xe89735733ff6ae8c = xf7686365f734f2aa(stream.ReadUInt32());		// Session Id
				x1dd2250c6e384ef7 = xf7686365f734f2aa(stream.ReadUInt32());		// Base Id
				xf1d9b91c9700c401 = xf7686365f734f2aa(stream.ReadUInt64());		// Offset
				x9564bf0e75449167 = xf7686365f734f2aa(stream.ReadUInt64());		// Total Size
				xd83b4917ac9101cb = xf7686365f734f2aa(stream.ReadUInt32());		// Length
				x586b7652ac7cefe0 = xf7686365f734f2aa(stream.ReadUInt32());		// Operation Code
				xd6e473d47241d15e = xf7686365f734f2aa(stream.ReadUInt32());		// History Min Id
				x913f9258391228e5 = xf7686365f734f2aa(stream.ReadUInt32());		// History MAx Id
				xf62549493f8c54d8 = xf7686365f734f2aa(stream.ReadUInt64());		// Footer
			}

			if (xd83b4917ac9101cb > ms.Length - ms.Position) {
				stream.Close();
				ms.Close();
				throw new InvalidDataException("Payload length exceeds message data.");
			}

			xba0bb791ef863f2f = new byte[xd83b4917ac9101cb];
			ms.Read(xba0bb791ef863f2f, 0, (int)xd83b4917ac9101cb);
			stream.Close();
			ms.Close();
		}
	}

}
