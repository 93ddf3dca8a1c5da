/*
 * Checks how the three protocol authenticators react to licence data they refuse. The OSCAR call
 * returns an "Invalid license" string. The ICQ call returns a "1" code followed by that text. The
 * Jabber call throws the text as an exception message. Data with no separators, or naming a
 * licence server that does not answer, ends in an exception instead of any of these results.
 */
using System;
using System.Net;
using Synoren.IMLicense;
using Xunit;

namespace Synoren.Tests
{
    public class LicenceTests
    {
        // Licence data as the checker splits it: ";"-separated, field 1 the user, field 3 the host.
        const string TrialData = "x;trial;pass;127.0.0.1";

        [Fact]
        public void OscarAuthRefusesTrialLicence()
        {
            string result = OSCARAuth.Auth("code", TrialData, "lp", "challenge", "password");
            Assert.StartsWith("Invalid license", result);
        }

        [Fact]
        public void IcqAuthReportsRefusalInItsResult()
        {
            string[] result = ICQAuth.ICQAuth7("code", TrialData, "lp", "account", "password");
            Assert.Equal("1", result[0]);
            Assert.StartsWith("Invalid license", result[1]);
        }

        [Fact]
        public void JabberAuthThrowsOnRefusal()
        {
            Exception ex = Assert.Throws<Exception>(() =>
                JabberAuth.JabberAuthString("code", TrialData, "lp", "PLAIN", "user", "pw", "realm", "", ""));
            Assert.StartsWith("Invalid license", ex.Message);
        }

        [Fact]
        public void MalformedLicenceDataIsNotAccepted()
        {
            // Without any ";" the split yields a single field, so reading field 1 or 3 runs past
            // the array and the call throws before any licence decision.
            Assert.Throws<IndexOutOfRangeException>(() =>
                OSCARAuth.Auth("code", "no-fields", "lp", "challenge", "password"));
        }

        [Fact]
        public void UnreachableLicenceServerIsNotAccepted()
        {
            // A non-trial user goes on to the licence server named in the data; none listens here.
            Assert.Throws<WebException>(() =>
                OSCARAuth.Auth("code", "x;user;pass;127.0.0.1:1", "lp", "challenge", "password"));
        }
    }
}
