/*
 * Signs a screen name in to the ICQ login service in two HTTP steps and returns where to open the
 * follow-on session. A form POST to clientLogin yields a token, a host time and a session secret.
 * These feed two chained HMAC-SHA256 computations that sign the query of a GET to
 * startOSCARSession, whose reply supplies host, port and cookie. Every outcome comes back in one
 * four-element string array rather than as an exception, with nested try blocks turning network
 * and XML failures into messages. The request variable and the XML objects are reused across both
 * steps.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Synoren.Utility
{
    class IcqAuthenticator
    {
        /// <summary>
        /// Returns a four-element array. On success, element 0 is "INIT" and elements 1 to 3 hold
        /// host, port and cookie. Otherwise element 0 is empty and element 1 holds an error message
        /// or stays null. It stays null for a status code with an unlisted detail code or when an
        /// expected XML node is absent.
        /// </summary>
        public static string[] SignIn( string screenName, string password )
        {
            HttpWebRequest http_request = null;
            HttpWebResponse http_response = null;
            string response_string = "";
            // Only element 0 is initialised, so callers must test it rather than checking the
            // other elements for null.
            string[] rtn_data = new string[4];

            rtn_data[0] = "";

            // 1. clientLogin
            string cL_URL = "https://api.login.icq.net/auth/clientLogin";
            // The password is URL-encoded and the screen name is appended as given; the XPath
            // parsing below relies on the f=xml response format.
            string cL_Params = "devId=YOUR_DEV_ID&f=xml&pwd=" + Global.UrlEncode( password, Encoding.UTF8 ) + "&s=" + screenName;

            try
            {
                http_request = (HttpWebRequest)HttpWebRequest.Create( cL_URL );

                // send POST
                http_request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                http_request.Accept = "text/xml";
                http_request.UserAgent = "";
                http_request.KeepAlive = true;
                // This replaces the earlier ContentType, so the header goes out without a charset
                // parameter while the body is still UTF-8.
                http_request.ContentType = "application/x-www-form-urlencoded";
                byte[] postBytes = Encoding.UTF8.GetBytes( cL_Params );
                // ContentLength is the UTF-8 byte count, not the character count, and must be set
                // before GetRequestStream is called.
                http_request.ContentLength = postBytes.Length;
                http_request.Method = "POST";
                http_request.ProtocolVersion = HttpVersion.Version11;
                Stream requestStream = http_request.GetRequestStream();
                requestStream.Write( postBytes, 0, postBytes.Length );
                requestStream.Close();
                // GetResponse throws WebException for error HTTP statuses, which the outer catch
                // turns into a message, so the XML status handling below sees only successful HTTP
                // replies.
                http_response = (HttpWebResponse)http_request.GetResponse();

                StreamReader reader = new StreamReader( http_response.GetResponseStream(), Encoding.UTF8 );
                response_string = reader.ReadToEnd();

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml( response_string );

                    XmlNamespaceManager nsmgr = new XmlNamespaceManager( doc.NameTable );
                    // The prefix icq is bound to the clientLogin reply's namespace. If the reply's
                    // elements are in another namespace, every lookup returns null and the
                    // missing-statusCode message results.
                    nsmgr.AddNamespace( "icq", "https://api.login.aol.com" );

                    HMACSHA256 hmac2;

                    // The // axis returns the first matching element at any depth.
                    XmlNode statusCode = doc.SelectSingleNode( "//icq:statusCode", nsmgr );
                    XmlNode statusDetailCode = null;
                    if ( statusCode != null )
                    {
                        // 2. startOSCARSession
                        if ( statusCode.InnerText == "200" )
                        {
                            XmlNode ah = doc.SelectSingleNode( "//icq:a", nsmgr );
                            XmlNode hostTime = doc.SelectSingleNode( "//icq:hostTime", nsmgr );
                            XmlNode sessionSecret = doc.SelectSingleNode( "//icq:sessionSecret", nsmgr );

                            // If any of these three nodes is missing, no branch sets element 1, so
                            // the method returns with it null.
                            if ( ah != null && hostTime != null && sessionSecret != null )
                            {
                                // First HMAC: keyed by the password's UTF-8 bytes over the session
                                // secret. Its Base64 output is the session key used for signing
                                // below.
                                hmac2 = new HMACSHA256( Encoding.UTF8.GetBytes( password ) );
                                string sKey = Convert.ToBase64String( hmac2.ComputeHash( Encoding.UTF8.GetBytes( sessionSecret.InnerText ) ) );
                                string a_esc = Global.UrlEncode( ah.InnerText, Encoding.UTF8 );
                                // The parameters are in alphabetical order, and this same string
                                // is both signed and sent, so any change must keep the two in
                                // step. ts echoes the server's hostTime.
                                cL_Params = "a=" + a_esc + "&distId=30011&f=xml&k=" + Global.UrlEncode("YOUR_DEV_ID", Encoding.UTF8) + "&ts=" + hostTime.InnerText + "&useTLS=0";
                                // The text to sign joins the method, the encoded endpoint URL and
                                // the parameter string encoded as one value, separated by '&'.
                                string sData = "GET&" + Global.UrlEncode( "https://api.icq.net/aim/startOSCARSession", Encoding.UTF8 ) + "&" + Global.UrlEncode( cL_Params, Encoding.UTF8 );
                                // Any lowercase escapes for ':', '=', '?' and '/' are raised to
                                // uppercase hex, so the signed text uses uppercase for these four
                                // characters.
                                sData = sData.Replace( "%3a", "%3A" );
                                sData = sData.Replace( "%3d", "%3D" );
                                sData = sData.Replace( "%3f", "%3F" );
                                sData = sData.Replace( "%2f", "%2F" );

                                // The second HMAC is keyed by the UTF-8 bytes of the Base64
                                // session-key text, not by the raw hash bytes.
                                hmac2 = new HMACSHA256( Encoding.UTF8.GetBytes( sKey ) );
                                string sig_sha256 = Convert.ToBase64String( hmac2.ComputeHash( Encoding.UTF8.GetBytes( sData ) ) );

                                // Base64 may contain '+', '/' and '=', so the signature is encoded
                                // before it is appended. The parameters go in unencoded, exactly
                                // as they were signed.
                                cL_URL = "https://api.icq.net/aim/startOSCARSession?" + cL_Params + "&sig_sha256=" + Global.UrlEncode( sig_sha256, Encoding.UTF8 );

                                XmlNode rtn_host = null; XmlNode rtn_port = null; XmlNode rtn_cookie = null;

                                try
                                {
                                    // Reusing http_request means the finally block aborts this
                                    // second request instead of the first. No Accept or UserAgent
                                    // is set on it.
                                    http_request = (HttpWebRequest)HttpWebRequest.Create( cL_URL );

                                    // send GET
                                    http_request.Method = "GET";
                                    http_response = (HttpWebResponse)http_request.GetResponse();

                                    reader = new StreamReader( http_response.GetResponseStream(), Encoding.UTF8 );
                                    response_string = reader.ReadToEnd();

                                    try
                                    {
                                        doc = new XmlDocument();

                                        doc.LoadXml( response_string );
                                        nsmgr = new XmlNamespaceManager( doc.NameTable );
                                        // This reply is parsed under a different namespace URI
                                        // from the clientLogin reply.
                                        nsmgr.AddNamespace( "icq", "http://developer.aim.com/xsd/aim.xsd" );

                                        statusCode = doc.SelectSingleNode( "//icq:statusCode", nsmgr );

                                        if ( statusCode != null )
                                        {
                                            if ( statusCode.InnerText == "200" )
                                            {
                                                rtn_host = doc.SelectSingleNode( "//icq:host", nsmgr );
                                                rtn_port = doc.SelectSingleNode( "//icq:port", nsmgr );
                                                rtn_cookie = doc.SelectSingleNode( "//icq:cookie", nsmgr );
                                            }
                                            else
                                            {
                                                statusDetailCode = doc.SelectSingleNode( "//icq:statusDetailCode", nsmgr );

                                                if ( statusDetailCode != null )
                                                {
                                                    // Status 607 alone, or 401 with detail 1014, gives
                                                    // the rate-limit message, but only when a detail
                                                    // code is present. Other combinations leave element
                                                    // 1 null.
                                                    if ( statusCode.InnerText == "607" || ( statusCode.InnerText == "401" && statusDetailCode.InnerText == "1014" ) )
                                                    {
                                                        rtn_data[1] = "You have been connecting and disconnecting too frequently. Wait ten minutes and try again. If you continue to try, you will need to wait even longer.";
                                                    }
                                                }
                                                else
                                                {
                                                    rtn_data[1] = "startOSCARSession unknown error: " + response_string;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            rtn_data[1] = "startOSCARSession could not find \"statusCode\" in XML: " + response_string;
                                        }
                                    }
                                    catch
                                    {
                                        // This bare catch reports any exception from loading or
                                        // querying this reply as a parse failure and includes the
                                        // raw reply.
                                        rtn_data[1] = "startOSCARSession could not parse response as XML: " + response_string;
                                    }
                                }
                                catch ( Exception ex )
                                {
                                    // Covers request creation, WebException from an error HTTP
                                    // status and reading the reply, and records only the exception
                                    // message.
                                    rtn_data[1] = "startOSCARSession fail: " + ex.Message;
                                }
                                
                                // Success needs all three nodes, which are set only in the status
                                // 200 branch; element 1 is then overwritten with the host.
                                if ( rtn_host != null && rtn_port != null && rtn_cookie != null )
                                {
                                    rtn_data[0] = "INIT";
                                    rtn_data[1] = rtn_host.InnerText;
                                    rtn_data[2] = rtn_port.InnerText;
                                    rtn_data[3] = rtn_cookie.InnerText;
                                }
                            }
                        }
                        else
                        {
                            // Only three status and detail pairs map to messages; any other pair
                            // with a detail code leaves element 1 null.
                            statusDetailCode = doc.SelectSingleNode( "//icq:statusDetailCode", nsmgr );

                            if ( statusDetailCode != null )
                            {
                                if ( statusCode.InnerText == "401" && statusDetailCode.InnerText == "3019" )
                                {
                                    rtn_data[1] = "AOL does not allow your screen name to authenticate here.";
                                }
                                else if ( statusCode.InnerText == "330" && statusDetailCode.InnerText == "3011" )
                                {
                                    rtn_data[1] = "Incorrect password.";
                                }
                                else if ( statusCode.InnerText == "330" && statusDetailCode.InnerText == "3015" )
                                {
                                    rtn_data[1] = "Server requested that you fill out a CAPTCHA in order to sign in, but this client does not currently support CAPTCHAs.";
                                }
                            }
                            else
                            {
                                // With no detail code, the whole reply goes into the message.
                                rtn_data[1] = "ClientLogin unknown error: " + response_string;
                            }
                        }
                    }
                    else
                    {
                        rtn_data[1] = "ClientLogin could not find \"statusCode\" in XML: " + response_string;
                    }
                }
                catch
                {
                    // Besides XML errors, this catch also receives exceptions from the HMAC and
                    // signing steps above, because the second phase catches only its own request
                    // and parsing.
                    rtn_data[1] = "ClientLogin could not parse response as XML: " + response_string;
                }
            }
            catch ( Exception ex )
            {
                // Uses ex.ToString(), so the message carries the exception type and stack trace,
                // unlike the Message-only texts elsewhere.
                rtn_data[1] = "Access \"http://api.login.icq.net/auth/clientLogin\" fail: " + ex.ToString();
            }
            finally
            {
                // Runs on every path and aborts whichever request object was assigned last.
                http_request.Abort();
            }

            // Element 0 equal to "INIT" is the only success signal in the returned array.
            return rtn_data;
        }
    }
}
