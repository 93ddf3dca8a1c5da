/*
 * Deletes a contact in two steps: a socket command carrying contact XML, whose character length is
 * written into the command, then an address-book web service request that names the buddy's ID.
 * SendProfileUpdate posts the display name to the same service. Both requests embed AuthTicket.
 */
#region

using System;
using System.Xml;
using System.Text;
using System.Net.Sockets;

using Synoren.IM;

#endregion

namespace Synoren.IM.MSN
{
    public partial class MSNClient : IMBase
    {
        private void DeleteContact(string email)
        {
            char sp = '@';
            // An address without '@' yields one part, so emailParts[1] throws.
            string[] emailParts = email.Split(sp);

            string contactXml =
                Resources.StringTable.GetString("", 455783412) +
                emailParts[1] +
                Resources.StringTable.GetString("", 384553240) +
                emailParts[0] +
                Resources.StringTable.GetString("", 1015043176);

            string command =
                Resources.StringTable.GetString("", 2134277146) +
                (transactionId++) +
                Resources.StringTable.GetString("", 714334174) +
                contactXml.Length +
                Resources.StringTable.GetString("", 618058699) +
                contactXml;

            socket.Send(command);

            string XMLreq =
                Resources.StringTable.GetString("", 494227772) +
                AuthTicket +
                Resources.StringTable.GetString("", 231844715) +
                (BuddyList[email] as MSNBuddy).ID +
                Resources.StringTable.GetString("", 639420201);

            System.Xml.XmlDocument Respon = RequestXml("https://omega.contacts.msn.com/abservice/abservice.asmx", Resources.StringTable.GetString("", 202973837), XMLreq);

            // The event fires before the removal, so handlers still find the buddy in BuddyList.
            if (Respon != null)
            {
                RaiseOnDeleteBuddy(this, email);
                BuddyList.Remove(email);
            }
        }

        private void SendProfileUpdate()
        {
            string XMLreq =
                Resources.StringTable.GetString("", 1845158113) +
                AuthTicket +
                Resources.StringTable.GetString("", 1219180141) +
                ProtocolUtilities.UrlEncodeText(displayName, System.Text.Encoding.UTF8).Replace(Resources.StringTable.GetString("", 1048681469), Resources.StringTable.GetString("", 305888516)) +
                Resources.StringTable.GetString("", 1928447185);

            // The response is discarded, so a failed update goes unreported.
            RequestXml("https://omega.contacts.msn.com/abservice/abservice.asmx", Resources.StringTable.GetString("", 493410258), XMLreq);
        }
    }
}
