/*
 * Posts a SOAP request as UTF-8 XML and returns the parsed response document, or null on any
 * failure. Each pass of the loop builds a new HttpWebRequest. A 301 redirect or a TLS trust
 * failure starts another pass. SOAP faults are reported through FireOnError. Some sync faults are
 * handled without raising an error: a full-sync-required fault resets the stored sync timestamp. A
 * "ContactAlreadyExists" error body is returned as if it succeeded.
 */
using System;
using System.Text;
using System.Security.Principal;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.Web;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace Synoren.IM.MSN {
	/// <summary>
	/// Core class for running MSN service
	/// </summary>
	public partial class MSNClient : IMBase {
		#region Private Methods
		/// <summary>
		/// Make an HTTP/SOAP Request
		/// </summary>
		/// <param name="sURL">URL to send request to</param>
		/// <param name="sAction">SOAP Action types</param>
		/// <param name="sPostData">Data to send</param>
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'HttpWebRequest' is unsupported on: 'ios', 'maccatalyst', 'tvos'
#pragma warning disable SYSLIB0014 // Type or member is obsolete
		private XmlDocument SendXmlRequest( string sURL, string sAction, string sPostData ) {
			Stream stream;
			XmlDocument xmlDoc;
			XmlNodeList nodeList;
			string sError;
			XmlDocument returnValue;
			// i counts attempts, and only trust failures advance it. Passes with i = 1 to 4 retry,
			// and at i = 5 the error is reported, so there are at most five attempts.
			int i = 1;
			while( true ) {
				HttpWebRequest httpWReq = null;
				HttpWebResponse httpWResp = null;
				try {
					httpWReq = (HttpWebRequest)WebRequest.Create( sURL );
					httpWReq.Accept = "*/*";
					httpWReq.UserAgent = "Synoren IM Client";
					httpWReq.KeepAlive = true;
					httpWReq.Headers.Add( "SOAPAction: " + sAction );
					// authToken2 goes out unchanged as the Cookie header on every pass, including
					// redirected ones.
					httpWReq.Headers.Add( "Cookie: " + authToken2 );
					// ContentLength must be the UTF-8 byte count, not the string length; "é" is
					// one char but two bytes.
					byte[] postData = UTF8Encoding.UTF8.GetBytes( sPostData );
					httpWReq.ContentLength = postData.Length;
					httpWReq.ContentType = "text/xml";
					httpWReq.Method = "POST";
					httpWReq.ProtocolVersion = HttpVersion.Version11;
					stream = httpWReq.GetRequestStream();
					stream.Write( postData, 0, postData.Length );
					stream.Close();
					// With auto redirect off, a 301 reaches the check below, and its Location
					// header replaces sURL for the next pass.
					httpWReq.AllowAutoRedirect = false;
					httpWResp = (HttpWebResponse)httpWReq.GetResponse();
					if( httpWResp.StatusCode == HttpStatusCode.MovedPermanently ) {
						sURL = httpWResp.Headers[ "Location" ];
						continue;
					}
					StreamReader oReader = new StreamReader( httpWResp.GetResponseStream(), Encoding.UTF8 );
					string sResponse = oReader.ReadToEnd();
					xmlDoc = new XmlDocument();
					xmlDoc.LoadXml( sResponse );
					stream.Close();
					httpWResp.Close();
					// A fault in a successful response reports faultstring, or detail if that is
					// empty, and returns null. Nothing is reported when both are empty.
					nodeList = xmlDoc.GetElementsByTagName( MSNErr.fault );
					if( nodeList.Count > 0 ) {
						nodeList = xmlDoc.GetElementsByTagName( MSNErr.faultstring );
						if( nodeList.Count > 0 && nodeList[ 0 ].InnerText != "" ) {
							FireOnError( this, sAction + " Server Returned Error: " + nodeList[ 0 ].InnerText );
						} else {
							nodeList = xmlDoc.GetElementsByTagName( MSNErr.detail );
							if( nodeList.Count > 0 && nodeList[ 0 ].InnerText != "" ) {
								FireOnError( this, sAction + " Server Returned Error: " + nodeList[ 0 ].InnerText );
							}
						}
						returnValue = null;
						break;
					}
					returnValue = xmlDoc;
					break;
				} catch( WebException we ) {
					// Trust failures are retried at once, with no delay.
					if( we.Status == WebExceptionStatus.TrustFailure && i < 5 ) {
						i++;
						continue;
					}
					// Any failure while reading or parsing the error body is swallowed by the
					// empty catch and reported as a generic web exception below.
					if( we.Response != null ) {
						try {
							StreamReader oResReader = new StreamReader( we.Response.GetResponseStream(), Encoding.UTF8 );
							string s = oResReader.ReadToEnd();
							xmlDoc = new XmlDocument();
							xmlDoc.LoadXml( s );
							// The phrase anywhere in the body counts as success, and the parsed
							// fault document goes back to the caller.
							if( s.IndexOf( "ContactAlreadyExists" ) >= 0 ) {
								returnValue = xmlDoc;
								break;
							}
							if( s.IndexOf( MSNSOAP.SOAPFAILMSG_SyncError ) >= 0 ) {
								sError = sAction + " Server Returned Error: ";
								nodeList = xmlDoc.GetElementsByTagName( MSNErr.detail );
								if( nodeList.Count > 0 && nodeList[ 0 ].InnerText != "" ) {
									// These two sync faults return null without firing an error;
									// only full-sync-required also resets the last sync timestamp.
									if( nodeList[ 0 ].InnerText.IndexOf( MSNSOAP.SOAPFAILMSG_FullSyncRequired ) >= 0 ) {
										ResetLastSyncTs();
										returnValue = null;
										break;
									}
									if( nodeList[ 0 ].InnerText.IndexOf( "The sync timestamp passed in is invalid" ) >= 0 ) {
										returnValue = null;
										break;
									}
									sError += nodeList[ 0 ].InnerText;
								}
								FireOnError( this, sError );
								returnValue = null;
								break;
							}
							nodeList = xmlDoc.GetElementsByTagName( MSNErr.fault );
							if( nodeList.Count > 0 ) {
								// For FindContact, a faultstring containing SOAPFAILMSG_Existing
								// also sends an online status before the error is reported.
								if( sAction == MSNSOAP.SOAPACT_FindContact ) {
									nodeList = xmlDoc.GetElementsByTagName( MSNErr.faultstring );
									if( nodeList.Count > 0 && nodeList[ 0 ].InnerText != "" && nodeList[ 0 ].InnerText.IndexOf( MSNSOAP.SOAPFAILMSG_Existing ) >= 0 ) {
										SendStatusUpdate( MSNStatus.msnOnline );
									}
								}
								// Unlike the success path, both faultstring and detail are
								// appended here, each after a space.
								sError = sAction + " Server Returned Error: ";
								nodeList = xmlDoc.GetElementsByTagName( MSNErr.faultstring );
								if( nodeList.Count > 0 && nodeList[ 0 ].InnerText != "" ) {
									sError += " " + nodeList[ 0 ].InnerText;
								}
								nodeList = xmlDoc.GetElementsByTagName( MSNErr.detail );
								if( nodeList.Count > 0 && nodeList[ 0 ].InnerText != "" ) {
									sError += " " + nodeList[ 0 ].InnerText;
								}
								FireOnError( this, sError );
							}
							// A parsed error body that matched nothing above returns null, even if
							// it had no fault element.
							returnValue = null;
							break;
						} catch {}
					}
					FireOnError( this, sAction + " threw Web Exception: " + we.ToString() );
					returnValue = null;
					break;
				} catch( Exception ex ) {
					// XML parse errors on successful responses also land here.
					FireOnError( this, sAction + " threw Exception: " + ex.ToString() );
					returnValue = null;
					break;
				} finally {
					// finally runs even on continue, so each pass's request is aborted before the
					// next pass starts.
					if( httpWReq != null ) {
						httpWReq.Abort();
					}
				}
			}
			// Callers get null for any failure and a document for success.
			return returnValue;
		}
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'HttpWebRequest' is unsupported on: 'ios', 'maccatalyst', 'tvos'
#pragma warning restore SYSLIB0014 // Type or member is obsolete

		#endregion Private Methods
	}
}
