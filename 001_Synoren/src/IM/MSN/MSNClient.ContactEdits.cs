/*
 * Removes a contact and saves address-book groups for the MSN client by pairing messages on the
 * client's socket with SOAP calls to the MSN address-book web service. RemoveBuddy sends a socket
 * command built from the contact's address, then posts a SOAP request carrying ticketToken and the
 * contact's stored ID. It changes the local BuddyList only when that request returns a document.
 * SaveGroup posts a group-save request built from ticketToken and authToken and ignores the reply.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Synoren.Utility;
using System.Xml;
namespace Synoren.IM.MSN
{
    /// <summary>
    /// MSN
    /// </summary>
    public partial class MSNClient : IMBase
    {
        #region Private Methods

        /// <summary>
        /// ToContact must contain '@' and be a key in BuddyList, because the split's second element
        /// and the BuddyList lookup are used without checks.
        /// </summary>
        private void RemoveBuddy(string ToContact)
        {
            XmlDocument xmlDoc;
            string Post;
            string Payload;
            string Command;
            string[] ToContactAttr = ToContact.Split('@');
            // The payload places the part after '@' and the part before it in separate fields, so
            // a contact written as a@b adds b first and then a.
            Payload = ResourceStrings.StringDecoder.Decode("", 180402461) + ToContactAttr[1] + ResourceStrings.StringDecoder.Decode("", 1453224247) + ToContactAttr[0] + "\" t=\"1\"><s l=\"3\" n=\"IM\" /><s l=\"3\" n=\"PE\" /><s l=\"3\" n=\"PF\"/></c></d></ml>";
            // The transaction counter is post-incremented, so each command takes the current value
            // and leaves the next one for later commands.
            Command = ResourceStrings.StringDecoder.Decode("", 909568169) + (transactionId++) + ResourceStrings.StringDecoder.Decode("", 1375328135) + Payload.Length + ResourceStrings.StringDecoder.Decode("", 1709692297) + Payload;
            socket.Send(Command);
            // The request body is an ABContactUnblock call whose contactId comes from the MSNBuddy
            // stored under ToContact.
            Post = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>00000000-0000-0000-0000-000000000000</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>Timer</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>" + ticketToken + ResourceStrings.StringDecoder.Decode("/</TicketToken></ABAuthHeader></soap:Header><soap:Body><ABContactUnblock xmlns=\"http://www.msn.com/webservices/AddressBook\"><contacts><Contact xmlns=\"http://www.msn.com/webservices/AddressBook\"><contactId>/", 306901342) + ((MSNBuddy)BuddyList[ToContact]).ID + ResourceStrings.StringDecoder.Decode("/</contactId></Contact></contacts></ABContactUnblock></soap:Body></soap:Envelope>", 1812943615);
            xmlDoc = SendXmlRequest("https://omega.contacts.msn.com/abservice/abservice.asmx", ResourceStrings.StringDecoder.Decode("", 2121008771), Post);
            // A null document leaves BuddyList unchanged, even though the socket command has
            // already been sent. The delete event is raised before the entry is removed.
            if (xmlDoc != null)
            {
                RaiseDeleteBuddy(this, ToContact);
                BuddyList.Remove(ToContact);
            }
        }

        private void SaveGroup()
        {
            // authToken is URL-encoded as UTF-8, and one substring is then replaced before the
            // result goes into creatorPassport.
            string Hash = Global.UrlEncode(authToken, System.Text.Encoding.UTF8).Replace(ResourceStrings.StringDecoder.Decode("@%#", 1631018334), ResourceStrings.StringDecoder.Decode("@AC@55E", 858852512));
            string Post = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>00000000-0000-0000-0000-000000000000</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>GroupSave</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>" + ticketToken + ResourceStrings.StringDecoder.Decode("@</TicketToken></ABAuthHeader></soap:Header><soap:Body><ABGroupSaveAll xmlns=\"http://www.msn.com/webservices/AddressBook\"><creatorPassport>", 1390302464) + Hash + @"</creatorPassport></ABGroupSaveAll></soap:Body></soap:Envelope>";
            // The returned document is discarded, so the caller is not told whether the save
            // failed.
            SendXmlRequest("https://omega.contacts.msn.com/abservice/abservice.asmx", "", Post);
        }
        #endregion
    }

}
