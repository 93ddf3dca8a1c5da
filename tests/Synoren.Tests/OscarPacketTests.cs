using System.IO;
using Synoren.IM.ICQ;
using Xunit;

namespace Synoren.Tests
{
    public class OscarPacketTests
    {
        static byte[] BuildPacket()
        {
            FlapPacket flap = new FlapPacket();
            flap.Channel = 2;
            flap.Sequence = 0x1234;
            flap.Snac.Family = 0x17;
            flap.Snac.Subtype = 0x06;
            flap.Snac.RequestId = 0x01020304;
            TlvMessage tlv = new TlvMessage();
            tlv.Type = 0x01;
            tlv.Data = new byte[] { 0x61, 0x62, 0x63 };
            flap.Snac.WriteTlv(tlv);
            return flap.ToBytes();
        }

        [Fact]
        public void FlapSnacTlvWrittenThenParsedBack()
        {
            FlapPacket parsed = new FlapPacket();
            Assert.True(parsed.TryParse(new MemoryStream(BuildPacket())));

            Assert.Equal(2, parsed.Channel);
            Assert.Equal(0x1234, parsed.Sequence);
            Assert.Equal(0x17, parsed.Snac.Family);
            Assert.Equal(0x06, parsed.Snac.Subtype);
            Assert.Equal(0x01020304, parsed.Snac.RequestId);
            parsed.Snac.Payload.Position = 0;
            TlvMessage tlv = parsed.Snac.ReadTlv();
            Assert.Equal(1, tlv.Type);
            Assert.Equal(new byte[] { 0x61, 0x62, 0x63 }, tlv.Data);
            Assert.Null(parsed.Snac.ReadTlv());
        }

        [Fact]
        public void IncompleteFlapRewindsToItsHeader()
        {
            byte[] whole = BuildPacket();
            MemoryStream partial = new MemoryStream(whole, 0, whole.Length - 2);
            Assert.False(new FlapPacket().TryParse(partial));
            Assert.Equal(0, partial.Position);
        }

        [Fact]
        public void BufferWithoutFlapMarkerIsNotAPacket()
        {
            byte[] whole = BuildPacket();
            whole[0] = 0x41;
            Assert.False(new FlapPacket().TryParse(new MemoryStream(whole)));
        }

        [Fact]
        public void TlvLongerThanPayloadIsNotRead()
        {
            SnacPacket snac = new SnacPacket();
            snac.Payload.Write(new byte[] { 0x00, 0x05, 0x00, 0x09, 0x41 }, 0, 5);
            snac.Payload.Position = 0;
            Assert.Null(snac.ReadTlv());
        }
    }
}
