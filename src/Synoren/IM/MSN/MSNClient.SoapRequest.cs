/*
 * Sends SOAP requests as HTTP POSTs and returns the parsed XML reply, or null after raising an
 * error through FireOnError. Both methods run the same loop: build a request with a UTF-8 body and
 * a SOAPAction header, post it, loop again on a 301, parse the reply, and treat any faultcode
 * element as a failure. A WebException with TrustFailure status is retried, and an error body
 * carried by any other WebException is parsed for elements that can lead to OpenAddressBook or
 * SendStatusUpdate before or instead of an error report. RequestXml also sends an AUTHORIZATION
 * header taken from oimPayload, while RequestXmlWithRedirect turns off automatic redirects and
 * passes the Location it follows back through redirectUrl.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Synoren.IM.MSN
{
	public partial class MSNClient : IMBase
	{
        /// <summary>
        /// Posts body to url under the given SOAPAction and returns the reply document only when it
        /// has no faultcode element; every other outcome returns null, usually after FireOnError,
        /// and the command text is put in front of each error message.
        /// </summary>
        private XmlDocument RequestXml(string url, string command, string body)
        {
            // Counts attempts for the TrustFailure retry only: it starts at 1 and is bumped before
            // each retry while below 5, so at most five attempts are made (four retries) before
            // the failure is reported.
            int counter=1;

            byte[] data = null;
            Stream requestStream = null;

            // The loop ends only through a return; each continue goes back to build and send a
            // fresh request.
            while (true)
            {
                HttpWebRequest request = null;
                HttpWebResponse response = null;

                try
                {
                    // Create a new HttpWebRequest object.
                    request = (HttpWebRequest) WebRequest.Create ( url );
                    // Set the properties of the HttpWebRequest.
                    request.Method = "POST";
                    request.ProtocolVersion = HttpVersion.Version11 ;
                    // ContentLength must be the UTF-8 byte count, not the string length: a body of
                    // "é" is one char but two bytes.
                    data = Encoding.UTF8.GetBytes(body);
                    request.ContentLength = data.Length ;
                    request.UserAgent = "MSN Messenger Service 32-bit";
                    request.KeepAlive = true;
                    // The header value is whatever oimPayload holds when the call is made;
                    // RequestXmlWithRedirect sends no such header.
                    request.Headers.Add("AUTHORIZATION: " + oimPayload);
                    request.Headers.Add("SOAPAction: " + command );
                    request.ContentType = "text/xml; charset=\"utf-8\"";
                    request.Accept = "text/*";
                    // ContentLength and all headers are set before the request stream is opened,
                    // because they can no longer be changed once writing has started.
                    requestStream = request.GetRequestStream();
                    requestStream.Write( data , 0,  data.Length );
                    requestStream.Close();

                    // Sends the HttpWebRequest and waits for a response.
                    response = (HttpWebResponse) request.GetResponse ();
                    // A 301 sends control back to the top of the loop with a new url instead of
                    // reading this response.
                    if ( response.StatusCode == HttpStatusCode.MovedPermanently )
                    {
                        url = response.ResponseUri.Host;
                        continue;
                    }

                    StreamReader reader = new StreamReader ( response.GetResponseStream(), Encoding.UTF8);
                    string tmpResult = reader.ReadToEnd();
                    XmlDocument xmlResp = new XmlDocument();
                    // With no resolver, any external DTD or entity the reply refers to is not
                    // fetched while loading.
                    xmlResp.XmlResolver = null;
                    xmlResp.LoadXml(tmpResult);

                    requestStream.Close();
                    response.Close();

                    // Only the presence of a faultcode element is checked here. A reply that has
                    // one is never returned, even when its text is empty.
                    XmlNodeList nodeError = xmlResp.GetElementsByTagName("faultcode");
                    if (nodeError.Count == 0)
                        return xmlResp;

                    // A non-empty faultcode is reported as is. An empty one falls back to the
                    // first errorcode element, and if that is missing or empty too, null is
                    // returned with no error raised.
                    if (nodeError[0].InnerText!="")
                    {
                        FireOnError(this,command + Localization.NoDetails + nodeError[0].InnerText);
                    }
                    else
                    {
                        nodeError = xmlResp.GetElementsByTagName("errorcode");
                        if (nodeError.Count>0 && nodeError[0].InnerText!="")
                        {
                            FireOnError(this,command + Localization.ErrHTTP + nodeError[0].InnerText);
                        }
                    }
                    return null;
                }
                catch (WebException wex)
                {
                    // HttpWebRequest throws WebException for HTTP error statuses as well as
                    // transport failures. Only TrustFailure is retried, and only while counter is
                    // below 5.
                    if (wex.Status == WebExceptionStatus.TrustFailure && counter < 5)
                    {
                        counter++;
                        continue;
                    }
                    // When the server sent an error body, it is read and parsed here. If reading
                    // or parsing throws, the empty catch below drops through to the generic report
                    // after this block.
                    if (wex.Response != null)
                    {
                        try
                        {
                            StreamReader oResponseReader = new StreamReader ( wex.Response.GetResponseStream() , Encoding.UTF8);
                            string sResponseText = oResponseReader.ReadToEnd();
                            XmlDocument oXmlError = new XmlDocument();
                            oXmlError.XmlResolver = null;
                            oXmlError.LoadXml( sResponseText );

                            XmlNodeList oNodErrCode;
                            // The error body is first searched for a marker string from the string
                            // table. If it is found, this branch always returns: either
                            // OpenAddressBook is called with no error raised, or an error carrying
                            // the full exception text is raised.
                            if ( sResponseText.IndexOf( Resources.StringTable.GetString("", 481643253) ) >= 0 )
                            {
                                oNodErrCode = oXmlError.GetElementsByTagName ( Resources.StringTable.GetString("", 1057577243) );
                                if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" && oNodErrCode[0].InnerText.IndexOf( Resources.StringTable.GetString("", 352776655) ) >= 0 )
                                {
                                    OpenAddressBook();
                                    return null;
                                }
                                FireOnError(this,command + Resources.StringTable.GetString("", 793118476) + wex.ToString() );
                                return null;
                            }

                            // Without that marker, a second element decides the outcome. If it is
                            // absent, null is returned with no error raised.
                            oNodErrCode = oXmlError.GetElementsByTagName ( Resources.StringTable.GetString("", 1011221960) );
                            if ( oNodErrCode.Count > 0 )
                            {
                                // Only for one command from the string table, a matching element
                                // text makes the client send an online status update. The error
                                // below is still reported afterwards.
                                if ( command == Resources.StringTable.GetString("", 1892692977) )
                                {
                                    oNodErrCode = oXmlError.GetElementsByTagName ( Resources.StringTable.GetString("", 1148394302) );
                                    if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" && oNodErrCode[0].InnerText.IndexOf( Resources.StringTable.GetString("", 1151283932) ) >= 0 )
                                    {
                                        SendStatusUpdate( MSNStatus.msnOnline );
                                    }
                                }

                                // The message is built up step by step: the command, a fixed part,
                                // then the errorcode text and the faultcode text, each added only
                                // when its element exists and is non-empty.
                                string errorText = command + Resources.StringTable.GetString("", 1075242140);
                                oNodErrCode = oXmlError.GetElementsByTagName ( "errorcode" );
                                if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" )
                                {
                                    errorText = errorText + Resources.StringTable.GetString("", 378863628) + oNodErrCode[0].InnerText;
                                }
                                oNodErrCode = oXmlError.GetElementsByTagName ( "faultcode" );
                                if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" )
                                {
                                    errorText = errorText + Resources.StringTable.GetString("", 1887977250) + oNodErrCode[0].InnerText;
                                }
                                FireOnError(this,errorText);
                            }
                            return null;
                        }
                        catch
                        {
                        }
                    }
                    // Reached when there is no response body, or when reading or parsing that body
                    // threw.
                    FireOnError(this,command + Resources.StringTable.GetString("", 333436288) + wex.ToString() );
                    return null;
                }
                catch (Exception ex)
                {
                    // Catches everything else, including an XmlException when a successful reply
                    // is not well-formed XML.
                    FireOnError(this,command + Localization.NoDetails + ex.ToString() );
                    return null;
                }
                finally
                {
                    // Runs on every return and on every continue, so each attempt's request is
                    // aborted before the next one is built.
                    if (request != null)
                        request.Abort();
                }
            }
        }

		/// <summary>
		/// Same flow as RequestXml, but redirects are handled by hand: each 301 Location becomes
		/// the next url and is written to redirectUrl. When no redirect happens, the caller's
		/// redirectUrl is left unchanged.
		/// </summary>
		private XmlDocument RequestXmlWithRedirect(string url, string command, string body, ref string redirectUrl)
        {
            int counter=1;

            byte[] data = null;
            Stream requestStream = null;

            while ( true )
            {
                HttpWebRequest request = null;
                try
                {
                    // Create a new HttpWebRequest object.
                    request = (HttpWebRequest) WebRequest.Create ( url );
                    // Set the properties of the HttpWebRequest.
                    request.AllowAutoRedirect = false;
                    // Automatic redirects are turned off above, so a 301 comes back as a response
                    // and reaches the check below instead of being followed inside GetResponse.
                    request.Method = "POST";
                    request.ProtocolVersion = HttpVersion.Version11 ;
                    data = Encoding.UTF8.GetBytes(body);
                    // No AUTHORIZATION header is added in this method.
                    request.Headers.Add("SOAPAction: " + command );
                    request.ContentType = "text/xml; charset=\"utf-8\"";
                    request.Accept = "text/*";
                    request.UserAgent = "MSN Messenger Service 32-bit";
                    request.KeepAlive = true;
                    request.ContentLength = data.Length ;
                    requestStream = request.GetRequestStream();
                    requestStream.Write( data , 0,  data.Length );
                    requestStream.Close();
                    // Sends the HttpWebRequest and waits for a response.
                    HttpWebResponse response = (HttpWebResponse) request.GetResponse ();

                    // The new address is taken from the Location header. After several 301s,
                    // redirectUrl holds the last one.
                    if ( response.StatusCode == HttpStatusCode.MovedPermanently )
                    {
                        string location = response.Headers[ "Location" ];
                        url = location;
                        redirectUrl = location;
                        continue;
                    }

                    // Get the stream associated with the response.
                    StreamReader reader = new StreamReader ( response.GetResponseStream(), Encoding.UTF8);
                    string tmpResult = reader.ReadToEnd();
                    XmlDocument xmlResp = new XmlDocument();
                    xmlResp.XmlResolver = null;
                    xmlResp.LoadXml(tmpResult);

                    requestStream.Close();
                    response.Close();

                    // A faultcode element makes the result null, and the same fallback to
                    // errorcode as in RequestXml applies. Only the message prefixes differ.
                    XmlNodeList nodeError = xmlResp.GetElementsByTagName("faultcode");
                    if (nodeError.Count == 0)
                        return xmlResp;

                    if (nodeError[0].InnerText!="")
                    {
                        FireOnError(this,command + " Log: " + nodeError[0].InnerText);
                    }
                    else
                    {
                        nodeError = xmlResp.GetElementsByTagName("errorcode");
                        if (nodeError.Count>0 && nodeError[0].InnerText!="")
                        {
                            FireOnError(this,command + " HTTP Error" + nodeError[0].InnerText);
                        }
                    }
                    return null;
                }
                catch (WebException wex)
                {
                    // Same TrustFailure retry rule as RequestXml: at most five attempts in total.
                    if (wex.Status == WebExceptionStatus.TrustFailure && counter < 5)
                    {
                        counter++;
                        continue;
                    }
                    if (wex.Response != null)
                    {
                        try
                        {
                            StreamReader oResponseReader = new StreamReader ( wex.Response.GetResponseStream() , Encoding.UTF8);
                            string sResponseText = oResponseReader.ReadToEnd();
                            XmlDocument oXmlError = new XmlDocument();
                            oXmlError.XmlResolver = null;
                            oXmlError.LoadXml( sResponseText );

                            XmlNodeList oNodErrCode;
                            // As in RequestXml, finding the marker means either OpenAddressBook is
                            // called with no error raised, or an error with the exception text is
                            // reported. Both paths return null.
                            if ( sResponseText.IndexOf( Resources.StringTable.GetString("", 36410923) ) >= 0 )
                            {
                                oNodErrCode = oXmlError.GetElementsByTagName ( Resources.StringTable.GetString("", 1206249756) );
                                if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" && oNodErrCode[0].InnerText.IndexOf( Resources.StringTable.GetString("", 1446423118) ) >= 0 )
                                {
                                    OpenAddressBook();
                                    return null;
                                }
                                FireOnError(this,command + Resources.StringTable.GetString("", 133260011) + wex.ToString() );
                                return null;
                            }

                            oNodErrCode = oXmlError.GetElementsByTagName ( Resources.StringTable.GetString("", 2021592083) );
                            if ( oNodErrCode.Count > 0 )
                            {
                                // For the "USR TRAN-CLIENT-REQUEST" command, a Fault element whose
                                // text contains "Timestamp" makes the client send an online status
                                // update before the error is still reported.
                                if (command=="USR TRAN-CLIENT-REQUEST")
                                {
                                    oNodErrCode = oXmlError.GetElementsByTagName ( "Fault" );
                                    if (oNodErrCode.Count>0 && oNodErrCode[0].InnerText!="")
                                    {
                                        if (oNodErrCode[0].InnerText.IndexOf("Timestamp")>=0)
                                        {
                                            SendStatusUpdate( MSNStatus.msnOnline );
                                        }
                                    }
                                }

                                string errorText = command + Resources.StringTable.GetString("", 1982745075);
                                oNodErrCode = oXmlError.GetElementsByTagName ( "errorcode" );
                                if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" )
                                {
                                    errorText = errorText + Resources.StringTable.GetString("", 714903715) + oNodErrCode[0].InnerText;
                                }
                                oNodErrCode = oXmlError.GetElementsByTagName ( "faultcode" );
                                if ( oNodErrCode.Count > 0 && oNodErrCode[0].InnerText!="" )
                                {
                                    errorText = errorText + Resources.StringTable.GetString("", 120280268) + oNodErrCode[0].InnerText;
                                }
                                FireOnError(this,errorText);
                            }
                            // Reached whether or not an error was raised, so a parseable error
                            // body without the expected element gives null silently.
                            return null;
                        }
                        catch
                        {
                        }
                    }
                    // Reached when the WebException carried no response, or when reading or
                    // parsing its body threw.
                    FireOnError(this,command + Resources.StringTable.GetString("", 872236384) + wex.ToString() );
                    return null;
                }
                catch (Exception ex)
                {
                    // Unlike RequestXml, this message joins the command and the exception text
                    // with just a space.
                    FireOnError(this,command + " " + ex.ToString() );
                    return null;
                }
                finally
                {
                    // As above, this runs on every return and every continue, so no request is
                    // left open between attempts.
                    if (request != null)
                        request.Abort();
                }
            }
        }
	}

}
