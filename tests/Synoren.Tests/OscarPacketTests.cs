/*
 * Round-trips the OSCAR framing layers: a FLAP packet whose SNAC payload holds one TLV is written
 * to bytes and parsed back. Truncated, unmarked and overlong input is refused. The last test signs
 * in to ICQ through a local HTTP peer routed in for both login hosts. It checks the addresses and
 * cookie returned and the encoding of the signature on the session request.
 */
using System.IO;
using System.Web;
using Synoren.IM.ICQ;
using Synoren.Utility;
using Xunit;

namespace Synoren.Tests
{
    public class OscarPacketTests
    {
        /// <summary>
        /// Distinct values in every header field let the round trip show that each field is read
        /// from the right offset; the TLV data is the three bytes 0x61 0x62 0x63.
        /// </summary>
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
            // Reading starts at the payload's current position, so it is set back to 0. A second
            // ReadTlv then finds no bytes left and returns null.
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
            // Two bytes short of the stated length, TryParse fails and puts the stream back at 0,
            // so the caller can try again once more bytes arrive.
            MemoryStream partial = new MemoryStream(whole, 0, whole.Length - 2);
            Assert.False(new FlapPacket().TryParse(partial));
            Assert.Equal(0, partial.Position);
        }

        [Fact]
        public void BufferWithoutFlapMarkerIsNotAPacket()
        {
            byte[] whole = BuildPacket();
            // Only the FLAP start marker may open a packet; any other first byte, 0x41 here, is
            // rejected.
            whole[0] = 0x41;
            Assert.False(new FlapPacket().TryParse(new MemoryStream(whole)));
        }

        [Fact]
        public void TlvLongerThanPayloadIsNotRead()
        {
            SnacPacket snac = new SnacPacket();
            // Type 5 states a length of 9 but only one data byte follows, so ReadTlv returns null
            // instead of reading past the payload.
            snac.Payload.Write(new byte[] { 0x00, 0x05, 0x00, 0x09, 0x41 }, 0, 5);
            snac.Payload.Position = 0;
            Assert.Null(snac.ReadTlv());
        }

        [Fact]
        public void IcqSignInSendsItsSignatureUrlEncoded()
        {
            string sessionQuery = null;
            using (HttpPeer icq = new HttpPeer((context, body) =>
            {
                // The login call returns a token and session secret; any other path counts as the
                // session start, whose raw query is kept.
                if (context.Request.Url.AbsolutePath == "/auth/clientLogin")
                    return "<response xmlns='https://api.login.aol.com'><statusCode>200</statusCode><data><token><a>token+1</a></token>" +
                           "<hostTime>1300000000</hostTime><sessionSecret>secret/2</sessionSecret></data></response>";
                sessionQuery = context.Request.RawUrl;
                return "<response xmlns='http://developer.aim.com/xsd/aim.xsd'><statusCode>200</statusCode><data>" +
                       "<host>127.0.0.1</host><port>5190</port><cookie>c00kie</cookie></data></response>";
            }))
            {
                icq.Route("https://api.login.icq.net");
                icq.Route("https://api.icq.net");
                string[] result = IcqAuthenticator.SignIn("123456", "pass");
                Assert.Equal(new[] { "INIT", "127.0.0.1", "5190", "c00kie" }, result);
                // A SHA-256 signature is 44 base64 characters and ends in '='.
                string signature = sessionQuery.Substring(sessionQuery.IndexOf("&sig_sha256=") + 12);
                // The '=' padding must appear URL-encoded; decoding and base64-decoding it gives
                // the 32 bytes of a SHA-256 digest.
                Assert.DoesNotContain("=", signature);
                Assert.Equal(32, System.Convert.FromBase64String(HttpUtility.UrlDecode(signature)).Length);
            }
        }
    }
}
