/*
 * Fetches the address book over SOAP, merges its groups and contacts into GroupList and BuddyList,
 * and raises list events. The action argument selects the request body and which follow-up steps
 * run: a buddy-list event, two socket commands for a newly seen contact, or a call to
 * SyncContacts. It reads and updates AuthTicket, aliasName, transactionId and SecurityToken, which
 * other parts of MSNClient share. If no XML response comes back, nothing is changed.
 */
using System;
using System.Text;
using System.Xml;

namespace Synoren.IM.MSN
{
	public partial class MSNClient : IMBase
	{
		#region Address book methods

		/// <summary>
		/// pAction is compared against several string-table entries. One entry selects a fixed
		/// ABFindAll envelope. Any other value sends an envelope built from table fragments around
		/// pContact. Later steps run only when pAction matches their own entry.
		/// </summary>
		private void SendAddressBookRequest(string pContact, string pAction)
		{
			RaiseOnLog(this, Resources.StringTable.GetString("", 333563466));

			string strBody = "";

			// Build the request body
			if (pAction == Resources.StringTable.GetString("", 1700085687))
			{
				strBody = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>APPLICATION-ID-PLACEHOLDER</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>ContactSave</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>" +
					AuthTicket +
					"</TicketToken></ABAuthHeader></soap:Header><soap:Body><ABFindAll xmlns=\"http://www.msn.com/webservices/AddressBook\"><abId> 00000000-0000-0000-0000-000000000000</abId><abView>Full</abView><deltasOnly>false</deltasOnly><dynamicItemView>Gleam</dynamicItemView></ABFindAll></soap:Body></soap:Envelope>";
			}
			else
			{
				// The default contact type is used only when pContact equals the entry compared
				// below; any other pContact gets the second type.
				string strContactType = Resources.StringTable.GetString("", 1769615596);
				if (pContact != Resources.StringTable.GetString("", 1429134379))
				{
					strContactType = Resources.StringTable.GetString("", 1208137392);
				}

				strBody = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>APPLICATION-ID-PLACEHOLDER</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>Initial</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>" +
					AuthTicket +
					Resources.StringTable.GetString("", 977502125) +
					strContactType +
					Resources.StringTable.GetString("", 951459086) +
					pContact +
					Resources.StringTable.GetString("", 1947478524);
			}

			// Get an Xml doc with the response
			XmlDocument oXmlDoc = RequestXml("https://omega.contacts.msn.com/abservice/abservice.asmx", Resources.StringTable.GetString("", 142564321), strBody);
			// With no response document, the groups, buddies, events and security token all stay
			// as they were.
			if (oXmlDoc == null)
			{
				return;
			}

			// The XPath queries below use a prefix that must be registered here; an unregistered
			// prefix makes SelectNodes throw.
			XmlNamespaceManager xnsMgr = new XmlNamespaceManager(oXmlDoc.NameTable);
			xnsMgr.AddNamespace(Resources.StringTable.GetString("", 1762085686), Resources.StringTable.GetString("", 1149416279));

			#region groups
			bool bGroupsRetreived = false;
			XmlNodeList oXmlGroupList = oXmlDoc.SelectNodes(Resources.StringTable.GetString("", 23395075), xnsMgr);

			foreach (XmlNode tempNode in oXmlGroupList)
			{
				// Groups already in GroupList are skipped, so a repeated call neither duplicates
				// them nor counts them as new.
				if (GroupList.ContainsKey(tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1345930730), xnsMgr).InnerText)) continue;

				MSNGroup oMSNGroup = new MSNGroup();
				oMSNGroup.GroupID = tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1419452829), xnsMgr).InnerText;
				oMSNGroup.GroupName = tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1490639320), xnsMgr).InnerText;
				this.GroupList.Add(oMSNGroup.GroupID, oMSNGroup);
				bGroupsRetreived = true;
			}

			// The group-list event fires only when at least one previously unknown group was
			// added.
			if (bGroupsRetreived && oXmlGroupList.Count > 0)
			{
				RaiseOnReceiveGroupList(this, new EventArgs());
			}
			#endregion

			#region buddiez
			XmlNodeList oXmlContactList = oXmlDoc.SelectNodes(Resources.StringTable.GetString("", 1380318059), xnsMgr);
			MSNBuddy oAddedBuddy = null;

			foreach (XmlNode tempNode in oXmlContactList)
			{
				// Contacts that lack either of these two nodes are ignored entirely.
				if (tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1416436863), xnsMgr) == null) continue;
				if (tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1396734939), xnsMgr) == null) continue;

				// A contact whose type text matches this entry does not become a buddy. Its CID,
				// if present, is stored in aliasName instead.
				if (tempNode.SelectSingleNode(Resources.StringTable.GetString("", 684741001), xnsMgr).InnerText == Resources.StringTable.GetString("", 1952121052))
				{
					if (tempNode.SelectSingleNode("AddressBook:contactInfo/AddressBook:CID", xnsMgr) != null)
						this.aliasName = tempNode.SelectSingleNode("AddressBook:contactInfo/AddressBook:CID", xnsMgr).InnerText;
					continue;
				}

				// Only contacts whose text equals this entry go on to be merged as buddies.
				if (tempNode.SelectSingleNode(Resources.StringTable.GetString("", 384384450), xnsMgr).InnerText != Resources.StringTable.GetString("", 1476598292)) continue;

				MSNBuddy oMSNBuddy;
				if (BuddyList.ContainsKey(tempNode.SelectSingleNode(Resources.StringTable.GetString("", 192789061), xnsMgr).InnerText))
				{
					// The existing buddy object is reused, so the assignments below update it in
					// place.
					oMSNBuddy = (MSNBuddy)this.BuddyList[tempNode.SelectSingleNode(Resources.StringTable.GetString("", 30794842), xnsMgr).InnerText];
				}
				else
				{
					oMSNBuddy = new MSNBuddy();
					// Only a buddy not already in BuddyList counts as added. If several are new,
					// the last one wins.
					if (pAction == Resources.StringTable.GetString("", 360004855))
					{
						oAddedBuddy = oMSNBuddy;
					}
				}

				oMSNBuddy.Email		= tempNode.SelectSingleNode(Resources.StringTable.GetString("", 796164497), xnsMgr).InnerText;
				oMSNBuddy.ID			= tempNode.SelectSingleNode(Resources.StringTable.GetString("", 522170769), xnsMgr).InnerText;
				// The nickname arrives URL-encoded and is decoded as UTF-8.
				oMSNBuddy.Nickname		= ProtocolUtilities.UrlDecodeText(tempNode.SelectSingleNode(Resources.StringTable.GetString("", 837405601), xnsMgr).InnerText, Encoding.UTF8);

				// GroupID is assigned only when the node exists. Otherwise an existing buddy keeps
				// its earlier group.
				if (tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1517816811), xnsMgr) != null)
				{
					oMSNBuddy.GroupID = tempNode.SelectSingleNode(Resources.StringTable.GetString("", 1130447343), xnsMgr).InnerText;
				}

				// New buddies are keyed by email. A reused buddy is already present and is not
				// added again.
				if (!BuddyList.ContainsKey(oMSNBuddy.Email))
				{
					BuddyList.Add(oMSNBuddy.Email, oMSNBuddy);
				}
			}
			#endregion

			// The event fires for this action even if no contact was added or changed.
			if (pAction == Resources.StringTable.GetString("", 2076522179))
			{
				RaiseOnReceiveBuddyList(this, new EventArgs());
			}

			#region added buddy
			if (pAction == Resources.StringTable.GetString("", 1216269229) && oXmlContactList != null && oXmlContactList.Count > 0 && oAddedBuddy != null)
			{
				string[] strParts = oAddedBuddy.Email.Split('@');

				string strPayload = Resources.StringTable.GetString("", 1843415975) + strParts[1] + Resources.StringTable.GetString("", 329546425) + strParts[0] + Resources.StringTable.GetString("", 2095521974);
				// The post-increment gives each command its own id. Starting at 5, the two
				// commands use 5 and 6, and transactionId ends at 7. The length field is the
				// payload string's Length.
				string strCommand = Resources.StringTable.GetString("", 1034617035) + transactionId++ + Resources.StringTable.GetString("", 2139049206) + strPayload.Length + Resources.StringTable.GetString("", 1861961312) + strPayload;
				socket.Send(strCommand);

				strPayload = Resources.StringTable.GetString("", 417347518) + strParts[1] + Resources.StringTable.GetString("", 1182078774) + strParts[0] + Resources.StringTable.GetString("", 1697330382);
				strCommand = Resources.StringTable.GetString("", 1268031201) + transactionId++ + Resources.StringTable.GetString("", 369309165) + strPayload.Length + Resources.StringTable.GetString("", 215820008) + strPayload;
				socket.Send(strCommand);

				RaiseOnAddBuddy(this, oAddedBuddy.Email);
			}
			#endregion

			#region security token
			XmlNode oTokenNode = oXmlDoc.SelectSingleNode(Resources.StringTable.GetString("", 262664372), xnsMgr);
			if (oTokenNode != null)
			{
				// When the response has no token node, the previous SecurityToken is kept.
				SecurityToken = oTokenNode.InnerText;
			}
			#endregion

			RaiseOnLog(this, Resources.StringTable.GetString("", 31722756));

			// SyncContacts runs last, after the groups, buddies and token have been updated.
			if (pAction == Resources.StringTable.GetString("", 874137582))
			{
				SyncContacts();
			}
		}
		#endregion
	}
}
