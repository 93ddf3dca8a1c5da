/*
 * Changes a contact's block state and adds contacts for the MSN client. UpdateBlockStatus sends
 * two length-prefixed commands over the socket. It then updates the cached buddy and raises a
 * status event. Finally it posts to the sharing web service and, if that returns a response, sends
 * a follow-up sharing request. AddContact posts to the address book service and, on a response,
 * sends an address book request.
 */
using System;
using System.Xml;

namespace Synoren.IM.MSN
{
	public partial class MSNClient : IMBase
	{
		#region "Private members"

		private void UpdateBlockStatus(string Username, string Blocked)
		{
			// For "user@host", Temp[0] is "user" and Temp[1] is "host"; a name with no '@' throws
			// IndexOutOfRangeException at Temp[1].
			string[] Temp = Username.Split('@');
			string Command;
			string Msg;
			if (Blocked == Resources.StringTable._d574bb1a8f3e9cbc("", 1159854586))
			{
				Msg = Resources.StringTable._d574bb1a8f3e9cbc("", 209547952) + Temp[1] + Resources.StringTable._d574bb1a8f3e9cbc("", 265018627) + Temp[0] + Resources.StringTable._d574bb1a8f3e9cbc("", 711612119);
				// The post-increment gives each command its own transaction id; the payload length
				// is inserted before the payload itself.
				Command = Resources.StringTable._d574bb1a8f3e9cbc("", 1805713596) + transactionId++ + Resources.StringTable._d574bb1a8f3e9cbc("", 1265974724) + Msg.Length + Resources.StringTable._d574bb1a8f3e9cbc("", 1757064101) + Msg;
				socket.Send(Command);

				Msg = Resources.StringTable._d574bb1a8f3e9cbc("", 2064047436) + Temp[1] + Resources.StringTable._d574bb1a8f3e9cbc("", 1184404786) + Temp[0] + Resources.StringTable._d574bb1a8f3e9cbc("", 1948847275);
				Command = Resources.StringTable._d574bb1a8f3e9cbc("", 740483986) + transactionId++ + Resources.StringTable._d574bb1a8f3e9cbc("", 2004625094) + Msg.Length + Resources.StringTable._d574bb1a8f3e9cbc("", 1603601721) + Msg;
				socket.Send(Command);

				// Only buddies already in BuddyList get the flag set and the event raised; unknown
				// names are still sent to the server.
				if (BuddyList.ContainsKey(Username))
				{
					((MSNBuddy)BuddyList[Username]).Blocked = true;
					RaiseOnBuddyStatusChanged(this, Username);
				}
			}
			// The two checks are independent; a Blocked value matching neither sends no socket
			// commands, but the web request below still runs.
			if (Blocked == Resources.StringTable._d574bb1a8f3e9cbc("", 1235204848))
			{
				Msg = Resources.StringTable._d574bb1a8f3e9cbc("", 1627598513) + Temp[1] + Resources.StringTable._d574bb1a8f3e9cbc("", 2115269149) + Temp[0] + Resources.StringTable._d574bb1a8f3e9cbc("", 101829685);
				Command = Resources.StringTable._d574bb1a8f3e9cbc("", 2031181332) + transactionId++ + Resources.StringTable._d574bb1a8f3e9cbc("", 1404027642) + Msg.Length + Resources.StringTable._d574bb1a8f3e9cbc("", 1225106428) + Msg;
				socket.Send(Command);

				Msg = Resources.StringTable._d574bb1a8f3e9cbc("", 787455405) + Temp[1] + Resources.StringTable._d574bb1a8f3e9cbc("", 467336483) + Temp[0] + Resources.StringTable._d574bb1a8f3e9cbc("", 1105805888);
				Command = Resources.StringTable._d574bb1a8f3e9cbc("", 1631018334) + transactionId++ + Resources.StringTable._d574bb1a8f3e9cbc("", 858852512) + Msg.Length + Resources.StringTable._d574bb1a8f3e9cbc("", 1390302464) + Msg;
				socket.Send(Command);

				if (BuddyList.ContainsKey(Username))
				{
					((MSNBuddy)BuddyList[Username]).Blocked = false;
					RaiseOnBuddyStatusChanged(this, Username);
				}
			}

			System.Xml.XmlDocument response;
			// AuthTicket, Blocked and Username are concatenated into the body verbatim, with no
			// escaping.
			string Postdata = Resources.StringTable._d574bb1a8f3e9cbc("", 1179200307) + AuthTicket + Resources.StringTable._d574bb1a8f3e9cbc("", 180402461) + Blocked + Resources.StringTable._d574bb1a8f3e9cbc("", 800159548) + Username + Resources.StringTable._d574bb1a8f3e9cbc("", 1587623544);

			response = RequestXml("https://omega.contacts.msn.com/abservice/SharingService.asmx", Resources.StringTable._d574bb1a8f3e9cbc("", 1453224247), Postdata);
			// A null response skips the follow-up sharing request.
			if (response != null)
			{
				if (Blocked == Resources.StringTable._d574bb1a8f3e9cbc("", 909568169))
					SendSharingRequest(Username, Resources.StringTable._d574bb1a8f3e9cbc("", 1709692297));
				if (Blocked == Resources.StringTable._d574bb1a8f3e9cbc("", 1375328135))
					SendSharingRequest(Username, Resources.StringTable._d574bb1a8f3e9cbc("", 306901342));
			}
		}

		private void AddContact(string Username)
		{
			string Msg;
			System.Xml.XmlDocument response;

			Msg = Resources.StringTable._d574bb1a8f3e9cbc("", 1129861882) + AuthTicket + Resources.StringTable._d574bb1a8f3e9cbc("", 583530519) + Username + Resources.StringTable._d574bb1a8f3e9cbc("", 1174116654);

			// The body carries AuthTicket and Username.
			response = RequestXml("https://omega.contacts.msn.com/abservice/abservice.asmx", Resources.StringTable._d574bb1a8f3e9cbc("", 1856637445), Msg);
			if (response != null)
			{
				// After a response, the address book is requested again using SecurityToken.
				SendAddressBookRequest(SecurityToken, Resources.StringTable._d574bb1a8f3e9cbc("", 716779370));
			}
		}

		#endregion
	}
}
