/*
 * Tests the two Triple DES helpers and the challenge hash. They check that each helper round-trips
 * text and that the two read each other's output. They also check that a wrong key throws, that a
 * null key falls back to each class's own default key, and that ComputeAuthHash matches an MD5
 * built here from the same parts.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Synoren.IM;
using Xunit;

namespace Synoren.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void TripleDesRoundTripsAndRejectsWrongKey()
        {
            string cipherText = TripleDesCipher.EncryptToBase64("message 1234", "right key");
            Assert.NotEqual("message 1234", cipherText);
            Assert.Equal("message 1234", TripleDesCipher.DecryptBase64ToString(cipherText, "right key"));
            // TripleDesCrypto decrypts text that TripleDesCipher encrypted, so the two share a
            // format when given the same key.
            Assert.Equal("message 1234", TripleDesCrypto.DecryptToString(cipherText, "right key"));
            Assert.ThrowsAny<CryptographicException>(() => TripleDesCipher.DecryptBase64ToString(cipherText, "wrong key"));
        }

        [Fact]
        public void NullKeyUsesEachClassDefault()
        {
            // TripleDesCrypto treats a null key as ProtocolUtilities.AuthKey, while
            // TripleDesCipher below treats null as DefaultPassphrase.
            string cipherText = TripleDesCrypto.EncryptToBase64("limit", null);
            Assert.Equal("limit", TripleDesCrypto.DecryptToString(cipherText, ProtocolUtilities.AuthKey));
            Assert.Equal("limit", TripleDesCipher.DecryptBase64ToString(
                TripleDesCipher.EncryptToBase64("limit", TripleDesCipher.DefaultPassphrase), null));
        }

        [Fact]
        public void ChallengeAuthHashesPassportWithTicketDigest()
        {
            MD5 md5 = MD5.Create();
            byte[] ticketHash = md5.ComputeHash(Encoding.UTF8.GetBytes("ticket"));
            byte[] passport = Encoding.UTF8.GetBytes("user@example.org");
            byte[] suffix = Encoding.UTF8.GetBytes("Y\x0001M!231YAHOO.COM.VAR");
            // The expected input is passport bytes, then the 16-byte MD5 of the ticket, then the
            // fixed suffix. The expected result is the Base64 of that buffer's MD5.
            byte[] all = new byte[passport.Length + ticketHash.Length + suffix.Length];
            passport.CopyTo(all, 0);
            ticketHash.CopyTo(all, passport.Length);
            suffix.CopyTo(all, passport.Length + ticketHash.Length);

            Assert.Equal(Convert.ToBase64String(md5.ComputeHash(all)),
                ChallengeAuth.ComputeAuthHash("user@example.org", "ticket"));
        }
    }
}
