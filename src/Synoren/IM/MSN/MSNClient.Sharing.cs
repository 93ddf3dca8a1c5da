/*
 * Sends address-book and sharing SOAP requests for the signed-in account through RequestXml, each
 * with AuthTicket in an ABAuthHeader. OpenAddressBook registers the account's Messenger dynamic
 * item and then announces an online status, while the two sharing methods each send a ShareProfile
 * invitation for one member. Every XML body is built by string concatenation, so each call relies
 * on AuthTicket and the arguments already holding their values.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Security.Cryptography;

namespace Synoren.IM.MSN
{
	/// <summary>
	/// MSN Instant Messenger Client
	/// </summary>
	public partial class MSNClient : IMBase
	{
		/// <summary>
		/// Updates the Messenger dynamic item whose display name is Account, then reports the
		/// client as online.
		/// </summary>
		private void OpenAddressBook()
		{
			RequestXml("https://omega.contacts.msn.com/abservice/abservice.asmx", "UpdateDynamicItem", "<ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><TicketToken>" + AuthTicket + "</TicketToken></ABAuthHeader>" +
				"<UpdateDynamicItem xmlns=\"http://www.msn.com/webservices/AddressBook\" >" +
				"<abHandle><ABId>00000000-0000-0000-0000-000000000000</ABId><Type>Initial</Type></abHandle>" +
				"<updateDynamicItems><DynamicItemChange>" +
				"<Type>Messenger</Type>	" +
				"<DisplayName>" + Account + "</DisplayName>" +
				"</DynamicItemChange></updateDynamicItems>" +
				"</UpdateDynamicItem>");

			// The online status is sent only after the RequestXml call for the dynamic item has
			// been made.
			SendStatusUpdate(MSNStatus.msnOnline);
		}

		/// <summary>
		/// Invites the member identified as Membership/inviterGUID with inviterMail, giving the
		/// invitation the state WaitingResponse.
		/// </summary>
		private void SendSharingRequest(string inviterMail,string inviterGUID)
		{
			RequestXml("https://omega.contacts.msn.com/abservice/SharingService.asmx","ShareProfile", "<ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><TicketToken>" + AuthTicket + "</TicketToken></ABAuthHeader>" +
				"<ShareProfile xmlns=\"http://www.msn.com/webservices/AddressBook\" >" +
				"<abHandle><ABId>00000000-0000-0000-0000-000000000000</ABId><Type>Initial</Type></abHandle>" +
				"<invitation><User><UserTypeAndId>Membership/" + inviterGUID + "</UserTypeAndId><Email>" + inviterMail + "</Email><CID>0</CID>" +
				"<MembershipId>0</MembershipId><Type>Invited</Type><State>WaitingResponse</State><SecureToken>dummyst</SecureToken></User></invitation>" +
				"</ShareProfile>");
		}

		/// <summary>
		/// Builds the same ShareProfile invitation body as SendSharingRequest from inviterMail and
		/// inviterGUID.
		/// </summary>
		private void SendSharingUpdate(string inviterMail,string inviterGUID)
		{
			RequestXml("https://omega.contacts.msn.com/abservice/SharingService.asmx", "ShareProfile", "<ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><TicketToken>" + AuthTicket + "</TicketToken></ABAuthHeader>" +
				"<ShareProfile xmlns=\"http://www.msn.com/webservices/AddressBook\" >" +
				"<abHandle><ABId>00000000-0000-0000-0000-000000000000</ABId><Type>Initial</Type></abHandle>" +
				"<invitation><User><UserTypeAndId>Membership/" + inviterGUID + "</UserTypeAndId><Email>" + inviterMail + "</Email><CID>0</CID>" +
				"<MembershipId>0</MembershipId><Type>Invited</Type><State>WaitingResponse</State><SecureToken>dummyst</SecureToken></User></invitation>" +
				"</ShareProfile>");
		}
	}
}
