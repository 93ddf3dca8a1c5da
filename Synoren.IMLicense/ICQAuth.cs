/*
 * Logs an ICQ account in over HTTPS in two steps after a licence check, and returns either the
 * OSCAR host, port and cookie or an error message in a four-slot string array. A licence failure
 * returns at once. The clientLogin POST yields a token, a host time and a session secret. From
 * these a signed startOSCARSession GET URL is built, and the second reply supplies the result.
 * Nested try blocks turn each request, parse or lookup failure into a message in slot 1, and the
 * request is aborted in a finally block.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;
using System.Security.Cryptography;



namespace Synoren.IMLicense
{
    /// <summary>
    /// Returns four strings. Slot 0 is "0" on success with host, port and cookie in slots 1 to 3.
    /// Otherwise slot 0 is "1" and slot 1 holds a message, or is null for an unrecognised status.
    /// </summary>
    public class ICQAuth
    {
        /// <summary>
        /// ls and lu are stored on LicenseChecker and, together with lp, passed to its licence
        /// request under the name "icqnet". Account and Password are the credentials sent to the
        /// login service.
        /// </summary>
        public static string[] ICQAuth7(string ls,string lu,string lp,string Account, string Password)
        {
            // Both properties are assigned before ValidateLicenseData runs, so the check reads the
            // values passed in to this call.
            LicenseChecker.LicenseCode = ls;
            LicenseChecker.LicenseData = lu;
            
            string[] Result = new string[4];
            // Slot 0 starts as the failure marker "1" and becomes "0" only when the second reply
            // is complete. Every other path leaves it as "1".
            Result[0] = "1";

            // A licence failure returns before any network request, so Req stays null on this
            // path.
            if (LicenseChecker.ValidateLicenseData() == false || LicenseChecker.SendLicenseRequest(ls, lu, lp, "icqnet") == false)
            {
                Result[1] = "Invalid license user/password. Please contact support@vendor.example.";
                return Result;
            }

            HttpWebRequest Req = null;
            HttpWebResponse Resp = null;
            var url = "https://api.login.icq.net/auth/clientLogin";
            // The account is appended without URL encoding, while the password is encoded.
            var parameters = "devId=YOUR_ICQ_DEV_ID&f=xml&pwd=" + LicenseChecker.UrlEncodeText(Password, Encoding.UTF8) + "&s=" + Account;
            // Keeps the most recent reply body so that error messages can quote it. It stays empty
            // if the first request throws before a reply is read.
            string ResultStr = "";
            try
            {
                try
                {
                    Req = (HttpWebRequest)WebRequest.Create(url);
                    Req.ContentType = "text/xml; charset=utf-8";
                    Req.Accept = "text/*";
                    Req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
                    Req.KeepAlive = true;
                    // This overrides the content type set a few lines above, so the body is sent
                    // as a form post.
                    Req.ContentType = "application/x-www-form-urlencoded";

                    // ContentLength must be the UTF-8 byte count of the body. That count exceeds
                    // the character count when the unencoded account holds non-ASCII characters.
                    byte[] bytes = Encoding.UTF8.GetBytes(parameters);
                    Req.ContentLength = bytes.Length;
                    Req.Method = "POST";
                    Req.ProtocolVersion = HttpVersion.Version11;

                    // The stream is closed before GetResponse is called, so the whole body has
                    // been written when the reply is requested.
                    Stream stream = Req.GetRequestStream();
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                    // GetResponse throws a WebException for an HTTP error status. The outer catch
                    // reports it with the full exception text instead of a parsed status.
                    Resp = (HttpWebResponse)Req.GetResponse();
                    StreamReader Sr = new StreamReader(Resp.GetResponseStream(), Encoding.UTF8);
                    ResultStr = Sr.ReadToEnd();
                    Resp.Close();
                    try
                    {
                        XmlDocument XmlDoc = new XmlDocument();
                        // With a null resolver, the parser does not fetch external DTDs or
                        // entities while it loads the reply.
                        XmlDoc.XmlResolver = null;
                        XmlDoc.LoadXml(ResultStr);
                        XmlNamespaceManager XmlNs = new XmlNamespaceManager(XmlDoc.NameTable);
                        // This prefix is bound to a namespace URI that must match the reply's
                        // default namespace exactly; otherwise statusCode is not found.
                        XmlNs.AddNamespace("icq", "https://api.login.aol.com");

                        XmlNode StatusCode = null, StatusDetailCode = null;
                        // The leading // makes the query return the first statusCode element
                        // anywhere in the document, whatever its depth.
                        StatusCode = XmlDoc.SelectSingleNode("//icq:statusCode", XmlNs);


                        if (StatusCode == null) {
                           Result[1] = "ClientLogin could not find \"statusCode\" in XML: " + ResultStr;  
                        }
                        else if (StatusCode.InnerText == "200") {
                            XmlNode Token = null, HostTime = null, AimSid = null;

                           Token = XmlDoc.SelectSingleNode("//icq:a", XmlNs);
                           HostTime = XmlDoc.SelectSingleNode("//icq:hostTime", XmlNs);
                           AimSid = XmlDoc.SelectSingleNode("//icq:sessionSecret", XmlNs);
                           // If any of the three nodes is missing, this branch is skipped and slot
                           // 1 stays null.
                           if (Token != null && HostTime != null && AimSid != null)
                            {
                                // The session key is the base64 HMAC-SHA256 of the session secret,
                                // keyed with the password. That base64 text, not the raw bytes,
                                // becomes the key for the request signature below.
                                System.Security.Cryptography.HMACSHA256 hmacSha256 = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(Password));
                                // HMAC-SHA256 always gives 32 bytes. Their base64 text is 44
                                // characters ending in a single '=', and those 44 characters are
                                // the key used for the signature further down.
                                var sha256 = Convert.ToBase64String(hmacSha256.ComputeHash(Encoding.UTF8.GetBytes(AimSid.InnerText)));

                                // The parameters must be in byte order of their names and
                                // identical in the signed string and the URL, or the signature
                                // will not match.
                                var param = "a=" + LicenseChecker.UrlEncodeText(Token.InnerText, Encoding.UTF8) +
                                    "&distId=YOUR_ICQ_DIST_ID&f=xml&k=" + LicenseChecker.UrlEncodeText("YOUR_ICQ_DEV_ID", Encoding.UTF8) +
                                    "&ts=" + HostTime.InnerText + "&useTLS=0";

                                // The base string joins the method, the encoded URL and the
                                // encoded parameter string with '&'. Encoding param as a whole
                                // also escapes its own '&' and '=' characters, and any percent
                                // escape already in the encoded token is escaped again; for
                                // example, %2B becomes %252B.
                                var baseString = "GET&" + LicenseChecker.UrlEncodeText("https://api.icq.net/aim/startOSCARSession", Encoding.UTF8) + "&" +
                                    LicenseChecker.UrlEncodeText(param, Encoding.UTF8);

                                // Uppercases the percent escapes that HttpUtility emits in
                                // lowercase, for example %3d to %3D, so the signed base string
                                // matches the canonical form. Only these four escapes are
                                // adjusted.
                                baseString = baseString.Replace("%3a", "%3A");
                                baseString = baseString.Replace("%3d", "%3D");
                                baseString = baseString.Replace("%3f", "%3F");
                                baseString = baseString.Replace("%2f", "%2F");

                                // This key is the UTF-8 bytes of the base64 session key text, not
                                // the 32 raw HMAC bytes.
                                hmacSha256 = new HMACSHA256(Encoding.UTF8.GetBytes(sha256));
                                var sigSha256 = Convert.ToBase64String(hmacSha256.ComputeHash(Encoding.UTF8.GetBytes(baseString)));

                                // The query reuses param exactly as it was signed, so the server
                                // rebuilds the same base string. The signature is URL-encoded
                                // because base64 output can contain '+', '/' and '='.
                                url = "https://api.icq.net/aim/startOSCARSession?" + param + "&sig_sha256=" + LicenseChecker.UrlEncodeText(sigSha256, Encoding.UTF8);

                                try
                                {
                                    Req = (HttpWebRequest)WebRequest.Create(url);
                                    Req.Method = "GET";
                                    // This GET sends no body, so no content type or length is set.
                                    // A non-2xx status throws and is caught as a startOSCARSession
                                    // failure.
                                    Resp = (HttpWebResponse)Req.GetResponse();
                                    Sr = new StreamReader(Resp.GetResponseStream(), Encoding.UTF8);
                                    ResultStr = Sr.ReadToEnd();
                                    Resp.Close();
                                    try
                                    {
                                        XmlDoc = new XmlDocument();
                                        XmlDoc.XmlResolver = null;
                                        XmlDoc.LoadXml(ResultStr);
                                        XmlNs = new XmlNamespaceManager(XmlDoc.NameTable);
                                        // The second reply uses a different namespace URI from the
                                        // login reply, so the prefix is rebound here.
                                        XmlNs.AddNamespace("icq", "http://developer.aim.com/xsd/aim.xsd");
                                        XmlNode StatusCodeStart = XmlDoc.SelectSingleNode("//icq:statusCode", XmlNs), StatusDetailCodeStart = null, Host = null,
                           Port = null, Cookie = null;
                                        if (StatusCodeStart == null)
                                        {
                                            Result[1] = "startOSCARSession could not find \"statusCode\" in XML: " + ResultStr;
                                        }
                                        else if (StatusCodeStart.InnerText == "200") {
                                            Host = XmlDoc.SelectSingleNode("//icq:host", XmlNs);
                           Port = XmlDoc.SelectSingleNode("//icq:port", XmlNs);
                           Cookie = XmlDoc.SelectSingleNode("//icq:cookie", XmlNs);

                           // A 200 status with any of host, port or cookie missing leaves slot 0
                           // as "1" and slot 1 null.
                           if (Host != null && Port != null && Cookie != null) {
                                            Result[0] = "0";
                                            Result[1] = Host.InnerText;
                                            Result[2] = Port.InnerText;
                                            Result[3] = Cookie.InnerText;
                           }
                                        }
                                        else {
                                            // A non-200 status without a detail code gets the
                                            // generic message with the raw reply. When a detail
                                            // code is present, only the rate-limit cases set a
                                            // message, and any other code leaves slot 1 null.
                                            StatusDetailCodeStart = XmlDoc.SelectSingleNode("//icq:statusDetailCode", XmlNs);
                                            if (StatusDetailCodeStart == null)
                                            {
                                                Result[1] = "startOSCARSession unknown error: " + ResultStr;
                                            }
                                            else if (StatusCodeStart.InnerText == "607" ||
                                                (StatusCodeStart.InnerText == "401" && StatusDetailCodeStart.InnerText == "1014"))
                                            {
                                                Result[1] = "You have been connecting and disconnecting too frequently. Wait ten minutes and try again. If you continue to try, you will need to wait even longer.";
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        Result[1] = "startOSCARSession could not parse response as XML: " + ResultStr;
                                    }
                                }
                                catch (Exception ex) { Result[1] = "startOSCARSession fail: " + ex.Message; }

                            }
                        }
                        else {
                             // A detail code that matches none of the three pairs below leaves
                             // slot 1 null. For example, status 330 with detail 3011 gives the
                             // incorrect-password text, while 330 with any other detail gives no
                             // message.
                             StatusDetailCode = XmlDoc.SelectSingleNode("//icq:statusDetailCode", XmlNs);

                                 if (StatusDetailCode == null)
                                {
                                      Result[1] = "ClientLogin unknown error: " + ResultStr;
                                }
                                 else if (StatusCode.InnerText == "330" && StatusDetailCode.InnerText == "3011")
                                {
                                      Result[1] = "Incorrect password.";              
                                }
                                else if (StatusCode.InnerText == "330" && StatusDetailCode.InnerText == "3015")
                                {
                                     Result[1] = "Server requested that you fill out a CAPTCHA in order to sign in, but this client does not currently support CAPTCHAs.";
                                }

                                else if (StatusCode.InnerText == "401" && StatusDetailCode.InnerText == "3019")
                                {
                                     Result[1]="AOL does not allow your screen name to authenticate here.";
                                }

                        }
                    }
                    catch
                    {
                        // This catch also receives exceptions from the signing code, which lies
                        // outside the inner request's try block. Such exceptions are reported as a
                        // parse failure together with the first reply.
                        Result[1] = "ClientLogin could not parse response as XML: " + ResultStr;
                    }
                }
                catch (Exception ex) { Result[1] = "Access \"http://api.login.icq.net/auth/clientLogin\" fail: " + ex.ToString(); }
            }
            finally { Req.Abort();  }

            // Callers must check slot 0 before they read slots 2 and 3, because those slots stay
            // null on every failure path.
            return Result;


        }
    }
}
