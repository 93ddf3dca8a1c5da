/*
 * Reads and writes the signed-in user's profile through SOAP calls to a storage web service.
 * LoadProfile sends a GetProfile envelope carrying storageToken and aliasName, then copies the
 * returned display name and personal status into Nickname and PersonalMessage and keeps the
 * ResourceID in resourceId. PublishProfile sends an UpdateProfile envelope built from resourceId,
 * displayName and ownPersonalMessage, so it depends on resourceId having been set by an earlier
 * LoadProfile, and then calls LoadProfile to read back the stored values. Both methods post to the
 * address held in sessionTicket and update it when it changes.
 */
using System;
using System.Net.Sockets;
using System.Security;

namespace Synoren.IM.MSN
{
	public partial class MSNClient
	{
		private void LoadProfile()
		{
			//	Describe GetProfile
			//	Get nickname
			string xml = @"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/""><soap:Header><StorageApplicationHeader xmlns=""http://www.msn.com/webservices/storage/2008""><ApplicationID>Messenger Client 9.0</ApplicationID><Scenario>Initial</Scenario></StorageApplicationHeader><StorageUserHeader xmlns=""http://www.msn.com/webservices/storage/2008""><Puid>0</Puid><TicketToken>" + storageToken + @"</TicketToken></StorageUserHeader></soap:Header><soap:Body><GetProfile xmlns=""http://www.msn.com/webservices/storage/2008""><profileHandle><Alias><Name>" + aliasName + @"</Name><NameSpace>MyCidStuff</NameSpace></Alias><RelationshipName>MyProfile</RelationshipName></profileHandle><profileAttributes><ResourceID>true</ResourceID><DateModified>true</DateModified><ExpressionProfileAttributes><ResourceID>true</ResourceID><DateModified>true</DateModified><DisplayName>true</DisplayName><DisplayNameLastModified>true</DisplayNameLastModified><PersonalStatus>true</PersonalStatus><PersonalStatusLastModified>true</PersonalStatusLastModified><StaticUserTilePublicURL>true</StaticUserTilePublicURL><Flags>true</Flags></ExpressionProfileAttributes></profileAttributes></GetProfile></soap:Body></soap:Envelope>";
			string temp_url = null;
			System.Xml.XmlDocument xmlDoc = null;
			
			bool resend;
			// The request is posted to sessionTicket, and RequestXmlWithRedirect may rewrite
			// temp_url. When it does, the new address is stored and the same envelope is sent
			// again, so the loop repeats until a call leaves the address unchanged.
			do
			{
				temp_url = sessionTicket;
				xmlDoc = RequestXmlWithRedirect(sessionTicket, @"http://www.msn.com/webservices/storage/2008/GetProfile", xml, ref temp_url);
				resend = (sessionTicket != temp_url);
				sessionTicket = temp_url;
			} while ( resend );
			
			// A null document leaves Nickname, PersonalMessage and resourceId as they were before
			// the call.
			if ( xmlDoc != null )
			{
				System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
				// The prefix name is arbitrary; it maps the storage namespace so that the XPath
				// queries below match the response's namespaced elements.
				nsmgr.AddNamespace("GetProfileResponse", "http://www.msn.com/webservices/storage/2008");
				
				System.Xml.XmlNode node = xmlDoc.SelectSingleNode("//GetProfileResponse:DisplayName", nsmgr);
				if ( node != null )
				{
					// Decoding runs in the reverse order of PublishProfile's encoding: XML
					// entities are decoded first, then the text is converted from UTF-8 to
					// Unicode.
					Nickname = ProtocolUtilities.Utf8ToUnicode(ProtocolUtilities.XmlDecode(node.InnerText));
				}
				
				node = xmlDoc.SelectSingleNode("//GetProfileResponse:PersonalStatus", nsmgr);
				if ( node != null )
				{
					PersonalMessage = ProtocolUtilities.Utf8ToUnicode(ProtocolUtilities.XmlDecode(node.InnerText));
				}
				
				// The request asks for ResourceID at both the profile and the expression-profile
				// level, and SelectSingleNode returns whichever comes first in document order.
				node = xmlDoc.SelectSingleNode("//GetProfileResponse:ResourceID", nsmgr);
				if ( node != null )
				{
					resourceId = node.InnerText;
				}
			}
		}
		
		
		private void PublishProfile()
		{
			//	Describe UpdateProfile
			string xml = @"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/""><soap:Header><StorageApplicationHeader xmlns=""http://www.msn.com/webservices/storage/2008""><ApplicationID>Messenger Client 9.0</ApplicationID><Scenario>RoamingIdentityChanged</Scenario></StorageApplicationHeader><StorageUserHeader xmlns=""http://www.msn.com/webservices/storage/2008""><Puid>0</Puid><TicketToken>" + storageToken + @"</TicketToken></StorageUserHeader></soap:Header><soap:Body><UpdateProfile xmlns=""http://www.msn.com/webservices/storage/2008""><profile><ResourceID>" + resourceId + @"</ResourceID><ExpressionProfile><FreeText>Update</FreeText><DisplayName>" + ProtocolUtilities.UnicodeToUtf8(ProtocolUtilities.XmlEncode(displayName)) + @"</DisplayName><PersonalStatus>" + ProtocolUtilities.UnicodeToUtf8(ProtocolUtilities.XmlEncode(ownPersonalMessage)) + @"</PersonalStatus><Flags>0</Flags></ExpressionProfile></profile></UpdateProfile></soap:Body></soap:Envelope>";
			string temp_url = null;
			
			bool resend;
			do
			{
				temp_url = sessionTicket;
				// The response document is discarded; the loop only follows changes to the
				// address.
				RequestXmlWithRedirect(sessionTicket, @"http://www.msn.com/webservices/storage/2008/UpdateProfile", xml, ref temp_url);
				resend = (sessionTicket != temp_url);
				sessionTicket = temp_url;
			} while ( resend );
			
			// Reloading refreshes Nickname, PersonalMessage and resourceId from what the service
			// now stores.
			LoadProfile();
		}
	}
}
