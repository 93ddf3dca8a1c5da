/*
 * Builds the base64 SASL payload that an XMPP client sends to authenticate. Before touching any
 * credential, it first stores the license code and data on LicenseChecker and throws unless both
 * the validation and the license request succeed. It then picks a branch by mechanism name.
 * X-GOOGLE-TOKEN posts the credentials to Google's ClientAuth endpoint and wraps the returned
 * token. PLAIN packs the user and password separated by nulls. DIGEST-MD5 computes a digest
 * response from the server's nonce and qop. Any other name throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Security.Cryptography;

namespace Synoren.IMLicense
{
    public class JabberAuth
    {
        // Convert an array of bytes to a string of hex digits
        private static string ByteArrayToHexString(byte[] ba)
        {
            // Each byte becomes exactly two lowercase hex digits, so {0x0A, 0xFF} gives "0aff" and
            // the output is twice the input length.
            StringBuilder hex = new StringBuilder();
            foreach (byte b in ba)
                hex.Append(b.ToString("x2"));

            return hex.ToString();
        }

        /// <summary>
        /// Wraps the value in double quotes for the quoted fields of the digest response; the
        /// content is inserted as is.
        /// </summary>
        private static string Quote(string thingToQuote)
        {
            string strQuote = "\"";
            return strQuote + thingToQuote + strQuote;
        }

        /**
         * build the string to send as an authentication message to Jabber - supports DIGEST-MD5,
         * PLAIN and X-GOOGLE-TOKEN authentication
         */
        public static string JabberAuthString(string ls,string lu,string lp,string at, string a, string p, string m_realm, string nonce, string qop)
        {

            // The serial and user are stored on the checker before ValidateLicenseData is called, so that
            // check sees the values passed in here.
            LicenseChecker.LicenseCode = ls;
            LicenseChecker.LicenseData = lu;
            // The short-circuit || means SendLicenseRequest runs only after ValidateLicenseData
            // returns true; either failure throws before any credential is processed.
            if (LicenseChecker.ValidateLicenseData() == false || LicenseChecker.SendLicenseRequest(ls, lu, lp, "jabbernet") == false)
                throw new Exception("Invalid license user/password. Please contact support@vendor.example.");

            StringBuilder sbuild;
            byte[] ret;

            // Any exception in this block, such as a network failure or an HTTP error status, is
            // swallowed and yields an empty string, the same result as a reply without an Auth=
            // key.
            if (at == "X-GOOGLE-TOKEN")
            {
                try
                {
                    // The @ is sent already encoded as %40 between a and the realm; only the
                    // password passes through UrlEncode.
                    string strPost = "Email=" + a + "%40" + m_realm;
                    strPost = strPost + "&Passwd=" + Global.UrlEncode(p, Encoding.UTF8);
                    strPost += "&PersistentCookie=false";
                    strPost += "&source=googletalk";
                    strPost += "&service=mail";

                    HttpWebRequest Req = (HttpWebRequest)WebRequest.Create("https://www.google.com/accounts/ClientAuth");
                    Req.ContentType = "application/x-www-form-urlencoded";
                    Req.Accept = "text/*";
                    Req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
                    Req.KeepAlive = true;

                    // ContentLength must be the UTF-8 byte count, not the string length, because
                    // non-ASCII characters take several bytes.
                    byte[] bytes = Encoding.UTF8.GetBytes(strPost);
                    Req.ContentLength = bytes.Length;
                    Req.Method = "POST";
                    Req.ProtocolVersion = HttpVersion.Version11;

                    Stream stream = Req.GetRequestStream();
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                    HttpWebResponse Resp = (HttpWebResponse)Req.GetResponse();
                    StreamReader Sr = new StreamReader(Resp.GetResponseStream(), Encoding.UTF8);
                    string strResp = Sr.ReadToEnd();
                    Resp.Close();

                    // The rest of the key's line, without its line break, becomes the token.
                    int index = strResp.IndexOf("Auth=");
                    if (index >= 0)
                    {
                        // For example, the body "SID=x\nAuth=abc\n" leaves "abc\n" after the key,
                        // and splitting on CR/LF keeps "abc".
                        string strAuth = strResp.Substring(index + "Auth=".Length, strResp.Length - index - "Auth=".Length).Split('\r', '\n')[0];
                        sbuild = new StringBuilder();
                        // The payload is a null, the full address a@realm, a null, then the token,
                        // all base64-encoded.
                        sbuild.Append('\0');
                        sbuild.Append(a + "@" + m_realm);
                        sbuild.Append('\0');
                        sbuild.Append(strAuth);
                        ret = Encoding.UTF8.GetBytes(sbuild.ToString());
                        return Convert.ToBase64String(ret, 0, ret.Length);
                    }
                }
                catch
                {
                }
                return "";
            }

            if (at == "PLAIN")
            {
                // No authorization identity precedes the first null. For example, a "u" and p "p"
                // give bytes 00 75 00 70, which encode to "AHUAcA==".
                sbuild = new StringBuilder();
                sbuild.Append('\0');
                sbuild.Append(a);
                sbuild.Append('\0');
                sbuild.Append(p);
                ret = Encoding.UTF8.GetBytes(sbuild.ToString());
                return Convert.ToBase64String(ret, 0, ret.Length);
            }

            // Mechanism names are compared case-sensitively, so "plain" reaches this throw.
            if (at != "DIGEST-MD5")
                throw new Exception("\"" + at + "\" do not implemement.");

            // create the client nonce
            byte[] cnonceBytes = new byte[32];
            // Thirty-two random bytes give a 64-character hex client nonce.
            using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(cnonceBytes);
            }
            string strCNonce = ByteArrayToHexString(cnonceBytes).ToLower();

            // One MD5 instance is reused for every hash below.
            MD5 md5 = new MD5CryptoServiceProvider();

            // A1 = MD5(user:realm:password):nonce:cnonce
            sbuild = new StringBuilder();
            sbuild.Append(a);
            sbuild.Append(":");
            sbuild.Append(m_realm);
            sbuild.Append(":");
            sbuild.Append(p);
            // The inner hash stays as 16 raw bytes, not hex, because A1 starts with the binary
            // digest.
            byte[] token1 = md5.ComputeHash(Encoding.UTF8.GetBytes(sbuild.ToString()));

            sbuild.Remove(0, sbuild.Length);
            sbuild.Append(":");
            sbuild.Append(nonce);
            sbuild.Append(":");
            sbuild.Append(strCNonce);
            // The ":nonce:cnonce" text is appended as ASCII after the 16 raw bytes, and hashing
            // the combined array gives H(A1), stored back into token1.
            byte[] token2 = Encoding.ASCII.GetBytes(sbuild.ToString());

            byte[] a1 = new byte[token1.Length + token2.Length];
            Array.Copy(token1, 0, a1, 0, token1.Length);
            Array.Copy(token2, 0, a1, token1.Length, token2.Length);
            token1 = md5.ComputeHash(a1);

            // A2 = AUTHENTICATE:digest-uri
            sbuild.Remove(0, sbuild.Length);
            sbuild.Append("AUTHENTICATE:");
            // This digest-uri must match the digest-uri field written at the end of the response,
            // since both enter the server's check.
            sbuild.Append("xmpp/" + m_realm);
            byte[] token3 = md5.ComputeHash(Encoding.ASCII.GetBytes(sbuild.ToString()));

            string strA1 = ByteArrayToHexString(token1).ToLower();
            string strA2 = ByteArrayToHexString(token3).ToLower();

            // Builds hex H(A1):nonce:nc:cnonce:qop:hex H(A2). The nc value "00000001" must equal
            // the nc field sent below, and MD5 of this string is the response value.
            sbuild.Remove(0, sbuild.Length);
            sbuild.Append(strA1);
            sbuild.Append(":");
            sbuild.Append(nonce);
            sbuild.Append(":");
            sbuild.Append("00000001");
            sbuild.Append(":");
            sbuild.Append(strCNonce);
            sbuild.Append(":");
            sbuild.Append(qop);
            sbuild.Append(":");
            sbuild.Append(strA2);
            string strDigValue = sbuild.ToString();

            // create the response hash
            string strToken2 = ByteArrayToHexString(md5.ComputeHash(Encoding.ASCII.GetBytes(strDigValue))).ToLower();

            // The fields are comma-separated; nc, qop, charset and response go unquoted, while the
            // others pass through Quote. Response is 32 lowercase hex digits.
            sbuild = new StringBuilder();
            sbuild.Append("username=");
            sbuild.Append(Quote(a));
            sbuild.Append(",");
            sbuild.Append("realm=");
            sbuild.Append(Quote(m_realm));
            sbuild.Append(",");
            sbuild.Append("nonce=");
            sbuild.Append(Quote(nonce));
            sbuild.Append(",");
            sbuild.Append("cnonce=");
            sbuild.Append(Quote(strCNonce));
            sbuild.Append(",");
            sbuild.Append("nc=");
            sbuild.Append("00000001");
            sbuild.Append(",");
            sbuild.Append("qop=");
            sbuild.Append(qop);
            sbuild.Append(",");
            sbuild.Append("digest-uri=");
            sbuild.Append(Quote("xmpp/" + m_realm));
            sbuild.Append(",");
            sbuild.Append("charset=utf-8");
            sbuild.Append(",");
            sbuild.Append("response=");
            sbuild.Append(strToken2);

            // The finished directive string is base64-encoded, as in the other branches.
            ret = Encoding.UTF8.GetBytes(sbuild.ToString());
            return Convert.ToBase64String(ret, 0, ret.Length);

        }
    }
}
