/*
 * Builds SOAP envelopes for the address book web service by joining fixed XML fragments around the
 * ticket token, the account and contact values, and posts them through SendXmlRequest. AddContact
 * chains two requests, passing the contact id from the first response into the second. It then
 * records the new buddy in BuddyList, raises the add event and sends a command line over socket.
 * The methods share ticketToken, Account, LoginEmail, BuddyList, socket and the transactionId
 * counter, so ticketToken must be set before any of them runs.
 */
using System.Security;
using System.Text;
using System.Xml;

namespace Synoren.IM.MSN
{
	public partial class MSNClient : IMBase
	{
		/// <summary>
		/// Sends the account request built from ticketToken and Account, then sets presence to
		/// online. SendXmlRequest's result is not checked, so the status update follows whether or
		/// not the request succeeded.
		/// </summary>
		private void SendAccountUpdate()
		{
			string[] parts = new string[5];
			parts[0] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 395498920));
			parts[1] = ticketToken;
			parts[2] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 2107524681));
			parts[3] = Account;
			parts[4] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1526223457));
			string body = string.Concat(parts);
			SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 702787458)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1621503690)), body);
			SendStatusUpdate(MSNStatus.msnOnline);
		}

		/// <summary>
		/// Removes the address from the given role list. Both values pass through
		/// SecurityElement.Escape, so characters such as &amp; or &lt; in an address cannot break
		/// the envelope. The response is discarded.
		/// </summary>
		private void DeleteMember(string email, string memberRole)
		{
			string[] parts = new string[5];
			parts[0] = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\">\t<soap:Header>\t\t<ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"> \t\t\t<ApplicationId>YOUR-MESSENGER-APP-ID</ApplicationId>\t\t\t<IsMigration>false</IsMigration>\t\t\t<PartnerScenario>BlockUnblock</PartnerScenario> \t\t</ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\">\t<ManagedGroupRequest>false</ManagedGroupRequest></ABAuthHeader>\t</soap:Header><soap:Body><DeleteMember xmlns=\"http://www.msn.com/webservices/AddressBook\">\t<serviceHandle>\t\t<Id>0</Id>\t\t<Type>Messenger</Type>\t\t<ForeignId/>\t</serviceHandle>\t<memberships>\t\t<Membership>\t\t\t<MemberRole>";
			parts[1] = SecurityElement.Escape(memberRole);
			parts[2] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 50870231));
			parts[3] = SecurityElement.Escape(email);
			parts[4] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1319496612));
			string body = string.Concat(parts);
			SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1688506819)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 685137243)), body);
		}

		/// <summary>
		/// Runs CreateContact, then ManageWLConnection with the returned contact id, then adds the
		/// buddy locally and announces the contact with an SDG command. Each later step depends on
		/// the earlier response being present.
		/// </summary>
		private void AddContact(string email)
		{
			string[] createRequest = new string[5];
			createRequest[0] = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR-CONTACTSAVE-APP-ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>ContactSave</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>";
			createRequest[1] = ticketToken;
			createRequest[2] = "</TicketToken></ABAuthHeader></soap:Header><soap:Body><CreateContact xmlns=\"http://www.msn.com/webservices/AddressBook\"><contactHandle><Email>";
			createRequest[3] = SecurityElement.Escape(email);
			createRequest[4] = "</Email><Puid>0</Puid><Cid>0</Cid><CircleId>00000000-0000-0000-0000-000000000000</CircleId></contactHandle></CreateContact></soap:Body></soap:Envelope>";
			string body = string.Concat(createRequest);
			XmlDocument response = SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 845646011)), "http://www.msn.com/webservices/AddressBook/CreateContact", body);
			// A null response ends the method here, so the SDG command at the end is sent only
			// when the first request returned a document.
			if (response == null)
			{
				return;
			}
			// The manager binds the prefix used in the XPath queries and is built on the
			// response's own NameTable, as XPath evaluation against that document expects.
			XmlNamespaceManager nsManager = new XmlNamespaceManager(response.NameTable);
			nsManager.AddNamespace(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1820140062)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1802498581)));
			XmlNodeList createResults = response.SelectNodes("//AddressBook:CreateContactResult", nsManager);
			// When no CreateContactResult exists, the connection step is skipped, but execution
			// still falls through to the SDG command below.
			if (createResults.Count > 0)
			{
				XmlNode createResult = createResults[0];
				XmlNode contactIdNode = createResult.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 101593386)), nsManager);
				if (contactIdNode != null)
				{
					string[] connectionRequest = new string[5];
					connectionRequest[0] = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR-CONTACTSAVE-APP-ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>ContactSave</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>";
					connectionRequest[1] = ticketToken;
					connectionRequest[2] = "</TicketToken></ABAuthHeader></soap:Header><soap:Body><ManageWLConnection xmlns=\"http://www.msn.com/webservices/AddressBook\"><contactId>";
					// The contact id read from the first response is escaped before being embedded
					// in the second envelope.
					connectionRequest[3] = SecurityElement.Escape(contactIdNode.InnerText);
					connectionRequest[4] = "</contactId><connection>true</connection><presence>true</presence><action>1</action><relationshipType>3</relationshipType><relationshipRole>0</relationshipRole></ManageWLConnection></soap:Body></soap:Envelope>";
					body = string.Concat(connectionRequest);
					response = SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 79560098)), "http://www.msn.com/webservices/AddressBook/ManageWLConnection", body);
					if (response != null)
					{
						// A new manager is created because the second response has its own
						// NameTable.
						nsManager = new XmlNamespaceManager(response.NameTable);
						nsManager.AddNamespace(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1411045022)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1884530236)));
						XmlNodeList connectionResults = response.SelectNodes("//AddressBook:ManageWLConnectionResult", nsManager);
						if (connectionResults.Count > 0)
						{
							XmlNode connectionResult = connectionResults[0];
							MSNBuddy buddy = new MSNBuddy();
							// Email and MembershipId are lower-cased, so BuddyList keys match
							// whatever case the service returns. Nickname is URL-decoded as UTF-8.
							// All three child elements are expected under the result node.
							buddy.Email = connectionResult.SelectSingleNode("AddressBook:Email", nsManager).InnerText.ToLower();
							buddy.ID = connectionResult.SelectSingleNode("AddressBook:MembershipId", nsManager).InnerText.ToLower();
							buddy.Nickname = Global.UrlDecode(connectionResult.SelectSingleNode("AddressBook:Nickname", nsManager).InnerText, Encoding.UTF8);
							// An email already in BuddyList is left unchanged and no event is
							// raised, so adding a known contact again does not duplicate it.
							if (!BuddyList.ContainsKey(buddy.Email))
							{
								BuddyList.Add(buddy.Email, buddy);
								RaiseAddBuddy(this, buddy.Email);
							}
						}
					}
				}
			}
			string[] address = email.Split(new char[1] { '@' });
			string[] payloadParts = new string[5];
			payloadParts[0] = "<ml><d n=\"";
			payloadParts[1] = SecurityElement.Escape(address[1]);
			payloadParts[2] = "\"><c n=\"";
			payloadParts[3] = SecurityElement.Escape(address[0]);
			payloadParts[4] = "\" t=\"1\"><s l=\"3\" n=\"IM\" /><s l=\"3\" n=\"PE\" /><s l=\"3\" n=\"PF\"/></c></d></ml>";
			string payload = string.Concat(payloadParts);
			object[] messageParts = new object[6];
			messageParts[0] = "SDG ";
			// The post-increment sends the current transactionId and advances it for the next
			// command; if it is 7, the line starts "SDG 7 " and the counter becomes 8.
			messageParts[1] = transactionId++;
			messageParts[2] = " ";
			// The header carries payload.Length, then CRLF, then the payload itself, so the
			// receiver reads exactly that many characters after the header line.
			messageParts[3] = payload.Length;
			messageParts[4] = "\r\n";
			messageParts[5] = payload;
			string message = string.Concat(messageParts);
			socket.Send(message);
		}

		/// <summary>
		/// Adds the email as an address book contact through ABContactAdd. On a non-null response
		/// it calls SyncContacts for LoginEmail so the local list picks up the change. On a null
		/// response it does nothing further.
		/// </summary>
		public void SendAddressBookABContactAdd(string email)
		{
			string[] parts = new string[5];
			parts[0] = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR-MESSENGER-APP-ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>ContactMsgrAPI</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>";
			parts[1] = ticketToken;
			parts[2] = "</TicketToken></ABAuthHeader></soap:Header><soap:Body><ABContactAdd xmlns=\"http://www.msn.com/webservices/AddressBook\"><abId>00000000-0000-0000-0000-000000000000</abId><contacts><Contact xmlns=\"http://www.msn.com/webservices/AddressBook\"><contactInfo><passportName>";
			parts[3] = SecurityElement.Escape(email);
			parts[4] = string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 923119895));
			string body = string.Concat(parts);
			XmlDocument response = SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1609659668)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 932379154)), body);
			if (response != null)
			{
				SyncContacts(LoginEmail, string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1709916158)));
			}
		}
	}
}
