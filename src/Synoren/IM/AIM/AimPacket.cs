/*
 * Frames one AIM packet. The frame is a marker byte of 42, a code byte, a two-byte sequence, a
 * two-byte body length, and then the body bytes, which PacketBody reads and writes. ToBytes builds
 * the frame from the fields. FromStream reads it back, with multi-byte fields high byte first.
 */
namespace Synoren.IM.AIM
{
	
	using System;
	
	internal class AimPacket
	{
		public int Code;
		
		public int Sequence;
		
		public int PayloadLength;
		
		public PacketBody Body = new PacketBody();
		
		public byte[] ToBytes()
		{
			System.IO.MemoryStream stream = new System.IO.MemoryStream();
			byte[] oneByte = new byte[1];
			byte[] twoBytes = new byte[2];
			
			// Every frame starts with 42; FromStream rejects anything else.
			oneByte[0] = 42;
			stream.Write(oneByte, 0, 1);
			
			oneByte = Synoren.ProtocolUtilities.IntToBytes(Code, 1);
			stream.Write(oneByte, 0, 1);
			
			twoBytes = Synoren.ProtocolUtilities.IntToBytes(Sequence, 2);
			stream.Write(twoBytes, 0, 2);
			
			byte[] bodyBytes = Body.ToBytes();
			// The length is taken from the serialized body, not from PayloadLength.
			twoBytes = Synoren.ProtocolUtilities.IntToBytes(bodyBytes.Length, 2);
			stream.Write(twoBytes, 0, 2);
			stream.Write(bodyBytes, 0, bodyBytes.Length);
			
			return stream.ToArray();
		}
		
		public void FromStream(System.IO.MemoryStream input)
		{
			byte[] marker = new byte[1];
			input.Read(marker, 0, 1);
			
			// A bad marker leaves all fields unchanged, with one byte consumed.
			if (marker[0] != 42)
			{
				return ;
			}
			
			byte[] oneByte = new byte[1];
			byte[] twoBytes = new byte[2];
			
			input.Read(oneByte, 0, 1);
			Code = oneByte[0];
			
			input.Read(twoBytes, 0, 2);
			// Reversing puts the high-byte-first wire order into the order BitConverter reads on
			// little-endian hosts. For example, 00 05 becomes 05 00, which reads as 5. ToInt16 is
			// signed, so sequences above 32767 come out negative.
			System.Array.Reverse(twoBytes);
			Sequence = System.BitConverter.ToInt16(twoBytes, 0);
			
			input.Read(twoBytes, 0, 2);
			System.Array.Reverse(twoBytes);
			PayloadLength = System.BitConverter.ToUInt16(twoBytes, 0);
			
			// A body that has not fully arrived leaves Code, Sequence and PayloadLength set but
			// Body untouched.
			if (PayloadLength > input.Length - input.Position)
			{
				return ;
			}
			
			System.IO.MemoryStream bodyStream = new System.IO.MemoryStream();
			
			try
			{
				byte[] payload = new byte[PayloadLength];
				
				input.Read(payload, 0, PayloadLength);
				bodyStream.Write(payload, 0, PayloadLength);
				
				// The body gets its own stream, rewound to 0, so Body.FromStream sees only its own
				// bytes from the start.
				bodyStream.Position = 0;
				
				Body.FromStream(bodyStream);
			}
			finally
			{
				bodyStream.Close();
			}
		}
	}
}
