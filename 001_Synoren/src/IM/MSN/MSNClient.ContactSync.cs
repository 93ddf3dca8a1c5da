/*
 * Fetches the address book with a SOAP request and merges its groups and contacts into GroupList
 * and BuddyList. SyncContacts builds one of two envelopes depending on reason, sends it through
 * SendXmlRequest, and returns quietly if no document comes back. It then adds groups not yet keyed
 * by ID, adds or updates contacts keyed by lowercased email, and adds entries whose ContactType is
 * 32 and whose first Email address passes a check. Afterwards it fires the group, buddy-list and
 * added-buddy events depending on reason, and one reason value leads on to SendFindMembership.
 */
using System;
using System.Text;
using Synoren.Log;
using Synoren.SML;
using System.Net.Sockets;
using System.Xml;
using System.Security.Cryptography;
using System.Web;
using Synoren.License;
namespace Synoren.IM.MSN
{
	public partial class MSNClient : IMBase
	{
		/// <summary>
		/// The reason argument picks the envelope, decides whether a newly seen contact is reported
		/// as added, and decides which events and follow-up request run; lastChange only matters in
		/// the non-ContactSave branch.
		/// </summary>
		private void SyncContacts(string lastChange, string reason)
		{
			// These two are reused by every node of the second stage and reset at its start, so no
			// value carries over from one node to the next.
			string userEmail = "";
			bool foundEmail = false;
			RaiseLog(this, string.Intern(ResourceStrings.StringDecoder.Decode("", 501305821)));

			string requestBody = "";
			// In this branch the envelope holds only the ticket token and a closing fragment, so
			// lastChange is ignored.
			if (reason == string.Intern(ResourceStrings.StringDecoder.Decode("", 1769615596)))
			{
				requestBody = string.Concat("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR_APPLICATION_ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>ContactSave</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>", this.ticketToken, string.Intern(ResourceStrings.StringDecoder.Decode("", 1208137392)));
			}
			else
			{
				// Starts with one flag value and switches to the other whenever lastChange differs
				// from a fixed resource string; the chosen value goes into parts[3].
				string deltasOnly = string.Intern(ResourceStrings.StringDecoder.Decode("", 977502125));
				if (lastChange != string.Intern(ResourceStrings.StringDecoder.Decode("", 951459086)))
				{
					deltasOnly = string.Intern(ResourceStrings.StringDecoder.Decode("", 1947478524));
				}
				// The seven fragments are joined in order: header, ticket token, fragment, deltas
				// flag, fragment, lastChange, closing fragment.
				string[] parts = new string[7];
				parts[0] = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>YOUR_APPLICATION_ID</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>Initial</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>";
				parts[1] = this.ticketToken;
				parts[2] = string.Intern(ResourceStrings.StringDecoder.Decode("", 142564321));
				parts[3] = deltasOnly;
				parts[4] = string.Intern(ResourceStrings.StringDecoder.Decode("", 1490639320));
				parts[5] = lastChange;
				parts[6] = string.Intern(ResourceStrings.StringDecoder.Decode("", 1419452829));
				requestBody = string.Concat(parts);
			}

			XmlDocument doc = SendXmlRequest(string.Intern(ResourceStrings.StringDecoder.Decode("", 1762085686)), string.Intern(ResourceStrings.StringDecoder.Decode("", 1149416279)), requestBody);
			// With no response the method ends before any list, event or closing log entry is
			// touched.
			if (doc == null)
			{
				return;
			}
			// Every XPath below, the literal ml: paths included, resolves its prefix through this
			// manager.
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace(string.Intern(ResourceStrings.StringDecoder.Decode("", 23395075)), string.Intern(ResourceStrings.StringDecoder.Decode("", 1345930730)));

			bool groupsAdded = false;
			XmlNodeList groupNodes = doc.SelectNodes(string.Intern(ResourceStrings.StringDecoder.Decode("", 192789061)), ns);
			foreach (XmlNode groupNode in groupNodes)
			{
				if (this.GroupList.ContainsKey(groupNode.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 30794842)), ns).InnerText))
				{
					continue;
				}
				MSNGroup group = new MSNGroup();
				group.GroupID = groupNode.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1416436863)), ns).InnerText;
				group.GroupName = groupNode.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1380318059)), ns).InnerText;
				this.GroupList.Add(group.GroupID, group);
				groupsAdded = true;
			}
			// groupsAdded can only be true if the loop ran, so the event fires exactly when at
			// least one new group was added.
			if (groupsAdded && groupNodes.Count > 0)
			{
				RaiseReceiveGroupList(this, new EventArgs());
			}

			XmlNodeList nodes = doc.SelectNodes(string.Intern(ResourceStrings.StringDecoder.Decode("", 1952121052)), ns);
			// buddy is reused across nodes; addedBuddy keeps only the last new contact created in
			// the first block, so at most one add event is raised however many are new.
			MSNBuddy buddy = null;
			MSNBuddy addedBuddy = null;
			foreach (XmlNode aliasList in nodes)
			{
				// Nodes lacking this child are skipped by both stages below.
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1987036753)), ns) == null)
				{
					continue;
				}
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 796164497)), ns) != null
					&& aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 522170769)), ns).InnerText == string.Intern(ResourceStrings.StringDecoder.Decode("", 837405601))
					&& aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 360004855)), ns) != null)
				{
					// Each node that passes the checks overwrites applicationId, so the last such
					// node in document order wins.
					this.applicationId = aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 684741001)), ns).InnerText;
				}
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1130447343)), ns) != null
					&& aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1861961312)), ns).InnerText == string.Intern(ResourceStrings.StringDecoder.Decode("", 1034617035))
					&& aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1517816811)), ns) != null)
				{
					// A known contact is updated in place; a new one is only stored at the end of
					// this block if its lowercased email is not already a key.
					if (this.BuddyList.ContainsKey(aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1396734939)), ns).InnerText))
					{
						buddy = (MSNBuddy)this.BuddyList[aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1476598292)), ns).InnerText];
					}
					else
					{
						buddy = new MSNBuddy();
						if (reason == string.Intern(ResourceStrings.StringDecoder.Decode("", 384384450)))
						{
							addedBuddy = buddy;
						}
					}
					buddy.Email = aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1843415975)), ns).InnerText.ToLower();
					buddy.ID = aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 329546425)), ns).InnerText;
					// Nicknames arrive URL-encoded and are decoded as UTF-8 before storing.
					buddy.Nickname = Global.UrlDecode(aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 2095521974)), ns).InnerText, Encoding.UTF8);
					if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 2139049206)), ns) != null)
					{
						buddy.GroupID = aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 2076522179)), ns).InnerText;
					}
					if (!this.BuddyList.ContainsKey(buddy.Email))
					{
						this.BuddyList.Add(buddy.Email, buddy);
					}
				}

				// Second stage on the same node: it continues only if the node has ContactType 32
				// and three further children are present, otherwise the next node is taken.
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 792753961)), ns) == null)
				{
					continue;
				}
				if (aliasList.SelectSingleNode("ml:c[@n='ContactType']", ns).InnerText != "32")
				{
					continue;
				}
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1182078774)), ns) == null)
				{
					continue;
				}
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 860989409)), ns) == null)
				{
					continue;
				}
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 417347518)), ns) == null)
				{
					continue;
				}
				userEmail = "";
				foundEmail = false;
				// The loop breaks at the first Address whose AddressType is Email, whether or not
				// it passes the check. If that first Email address fails, foundEmail stays false
				// and the node is skipped even if a later address would pass.
				foreach (XmlNode aliasList2 in aliasList.SelectNodes("ml:c[@n='Address']", ns))
				{
					if (aliasList2.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 1216269229)), ns) == null)
					{
						continue;
					}
					if (aliasList2.SelectSingleNode("ml:c[@n='AddressType']", ns).InnerText != "Email")
					{
						continue;
					}
					if (aliasList2.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 31722756)), ns) != null)
					{
						foundEmail = aliasList2.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 369309165)), ns).InnerText == string.Intern(ResourceStrings.StringDecoder.Decode("", 215820008));
					}
					if (foundEmail)
					{
						userEmail = aliasList2.SelectSingleNode("ml:c[@n='Address']", ns).InnerText.ToLower();
					}
					break;
				}
				if (!foundEmail)
				{
					continue;
				}
				// Contacts already in BuddyList are left untouched here, and contacts created in
				// this stage never set addedBuddy, so they raise no add event.
				if (this.BuddyList.ContainsKey(userEmail))
				{
					continue;
				}
				buddy = new MSNBuddy();
				buddy.Email = userEmail;
				buddy.ID = aliasList.SelectSingleNode("ml:c[@n='MembershipId']", ns).InnerText;
				// Like the first stage, the name is URL-decoded as UTF-8; GroupID stays unset if
				// GroupIds is absent.
				buddy.Nickname = Global.UrlDecode(aliasList.SelectSingleNode("ml:c[@n='Name']", ns).InnerText, Encoding.UTF8);
				if (aliasList.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 492606398)), ns) != null)
				{
					buddy.GroupID = aliasList.SelectSingleNode("ml:c[@n='GroupIds']", ns).InnerText;
				}
				if (!this.BuddyList.ContainsKey(buddy.Email))
				{
					this.BuddyList.Add(buddy.Email, buddy);
				}
			}

			// Fires for this reason value whether or not any contact was actually added or
			// changed.
			if (reason == string.Intern(ResourceStrings.StringDecoder.Decode("", 587219075)))
			{
				RaiseReceiveBuddyList(this, new EventArgs());
			}
			// addedBuddy can only be non-null if nodes had entries, so the count checks add
			// nothing beyond the reason and addedBuddy tests.
			if (reason == string.Intern(ResourceStrings.StringDecoder.Decode("", 1143612044)) && nodes != null && nodes.Count > 0 && addedBuddy != null)
			{
				RaiseAddBuddy(this, addedBuddy.Email);
			}

			// LoginEmail is replaced only when the response carries this node; otherwise the
			// earlier value stays.
			XmlNode emailNode = doc.SelectSingleNode(string.Intern(ResourceStrings.StringDecoder.Decode("", 804210723)), ns);
			if (emailNode != null)
			{
				this.LoginEmail = emailNode.InnerText;
			}
			RaiseLog(this, string.Intern(ResourceStrings.StringDecoder.Decode("", 1625484910)));

			// The follow-up request starts only after all lists and events above have been
			// handled, and is passed an empty string.
			if (reason == string.Intern(ResourceStrings.StringDecoder.Decode("", 1068026078)))
			{
				SendFindMembership("");
			}
		}
	}
}
