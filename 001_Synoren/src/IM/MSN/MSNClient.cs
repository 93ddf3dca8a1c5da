/*
 * Extends IMBase with the account operations of an MSN-protocol client: login checks, adding,
 * blocking, unblocking and deleting buddies, text messaging, keep-alive pings and profile fields.
 * Most commands go to the server over the shared socket as SDG frames. Each frame takes the next
 * value of transactionId and carries its payload length. Contact changes that need the address
 * book service are first posted as SOAP envelopes carrying ticketToken. The socket frame and the
 * local BuddyList update follow only if a reply document comes back. Profile setters push changes
 * only while Logined is true and then raise the matching event, and the private Raise helpers
 * invoke handlers only when some are attached.
 */
namespace Synoren.IM.MSN
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Xml;

    public partial class MSNClient : IMBase
    {
        private const string ContactsServiceUrl = "https://omega.contacts.msn.com";
        private const string MinDateWithOffsetText = "0001-01-01T00:00:00.0000000-08:00";
        private const string MinDateText = "0001-01-01T00:00:00.0000000";
        private const string LogFileName = "msn.log";
        private const string ClientIdentifierOne = "{B4D010D1-8433-41E9-9179-F575AA1BCE2F}";
        private const string ClientIdentifierTwo = "{2B1B2CCA-294F-4B98-BACA-7DE35E0191DD}";
        private const string ClientVersion = "15.4.3508.1109";
        private const string ProductIdentifierOne = "2952823072:2558662528";
        private const string ProductIdentifierTwo = "100663296:1142538240";
        /// <summary>
        /// Upper bound for nickname and personal message text. The setters cut longer text to its
        /// first 0x81 (129) characters.
        /// </summary>
        private const int MaxPersonalTextLength = 130;
        public bool ShowBuddyAvatar = false;
        private EventHandler mpopHandlers;
        private OnOfflineMessageEventHandlerEx offlineMessageHandlers;
        private EventHandler personalMessageChangedHandlers;
        private OnBuddyAddYouRequestEventHandler buddyAddYouRequestHandler;
        /// <summary>
        /// Last status assigned through Status. The getter returns this without asking the server.
        /// </summary>
        private MSNStatus currentStatus;
        private Hashtable pendingBuddies;
        private ArrayList cachedEntries;
        /// <summary>
        /// Placed in the TicketToken header of the address book SOAP envelopes built by BlockBuddy
        /// and UnblockBuddy.
        /// </summary>
        private string ticketToken;
        private int expectedMessageCode;

        /// <summary>
        /// Shares endpointId with MachineId, and SendMessage puts this value after epid= in the
        /// From header. Changing it changes the sender endpoint of later frames.
        /// </summary>
        public string MachineName
        {
            get
            {
                return this.endpointId;
            }
            set
            {
                this.endpointId = value;
            }
        }

        /// <summary>
        /// Setting a different name stores it and resends the current Status so the change goes
        /// out. Assigning the same name sends nothing.
        /// </summary>
        public string DisplayImageFilename
        {
            get
            {
                return this.displayImageFile;
            }
            set
            {
                if (this.displayImageFile != value)
                {
                    this.displayImageFile = value;
                    this.SendStatusUpdate(this.Status);
                }
            }
        }

        public string MachineId
        {
            get
            {
                return this.endpointId;
            }
        }

        /// <summary>
        /// The synchronized accessors lock on this instance, so concurrent subscribe and
        /// unsubscribe calls do not interleave on the handler field.
        /// </summary>
        public event EventHandler OnMPOP
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.mpopHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.mpopHandlers -= value;
            }
        }

        public event OnBuddyAddYouRequestEventHandler OnBuddyAddYouRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.buddyAddYouRequestHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.buddyAddYouRequestHandler -= value;
            }
        }

        public event OnOfflineMessageEventHandlerEx OnOfflineMessage
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.offlineMessageHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.offlineMessageHandlers -= value;
            }
        }

        public event EventHandler OnPersonalMessageChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.personalMessageChangedHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.personalMessageChangedHandlers -= value;
            }
        }

        /// <summary>
        /// With no subscribers attached, the call does nothing.
        /// </summary>
        private void RaisePersonalMessageChanged(object ax, EventArgs by)
        {
            if (this.personalMessageChangedHandlers != null)
            {
                this.personalMessageChangedHandlers(ax, by);
            }
        }

        /// <summary>
        /// Passes the sender and the three strings to OnOfflineMessage subscribers unchanged and in
        /// the given order.
        /// </summary>
        private void RaiseOfflineMessage(object ax, string cx, string dx, string ex)
        {
            if (this.offlineMessageHandlers != null)
            {
                this.offlineMessageHandlers(ax, cx, dx, ex);
            }
        }

        private void RaiseMpop(object ax, EventArgs by)
        {
            if (this.mpopHandlers != null)
            {
                this.mpopHandlers(ax, by);
            }
        }

        public void AddBuddy(string Email)
        {
            if (this.Logined)
            {
                string[] emailParts = Email.Split(new char[] { '@' });
                string value = "<ml><d n=\"" + emailParts[1] + "\"><c n=\"" + emailParts[0] + "\" t=\"1\"><s l=\"3\" n=\"IM\" /><s l=\"3\" n=\"PE\" /><s l=\"3\" n=\"PF\"/></c></d></ml>";
                // The length field counts the characters of the payload string. For this
                // ASCII-only list that equals the byte count. transactionId is read, then
                // incremented, so each frame gets a fresh id.
                string command = "SDG " + this.transactionId++ + " " + value.Length + "\r\n" + value;
                this.socket.SendData(command);
                // After the socket frame goes out, the contact is also added to the address book.
                this.SendAddressBookABContactAdd(Email);
            }
        }

        /// <summary>
        /// Blocking takes two steps. First an AddMember request puts the address in the Hide role.
        /// Then, only when a reply document arrives, an SDG list frame is sent and the local
        /// Blocked flag is set.
        /// </summary>
        public void BlockBuddy(string email)
        {
            if (this.Logined)
            {
                string[] emailParts = email.Split(new char[] { '@' });
                string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soap:Header><ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ApplicationId>00000000-0000-0000-0000-000000000000</ApplicationId><IsMigration>false</IsMigration><PartnerScenario>BlockUnblock</PartnerScenario></ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"><ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>" + this.ticketToken + "</TicketToken></ABAuthHeader></soap:Header><soap:Body><AddMember xmlns=\"http://www.msn.com/webservices/AddressBook\">\t<serviceHandle>\t\t<Id>0</Id>\t\t<Type>IMAvailability</Type>\t\t<ForeignId/>\t</serviceHandle>\t<memberships>\t\t<Membership>\t\t\t<MemberRole>Hide</MemberRole>\t\t\t<Members>\t\t\t\t<Member xsi:type=\"PassportMember\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\t\t\t\t\t<Type>Passport</Type>\t\t\t\t\t<State>Accepted</State>\t\t\t\t\t<PassportName>" + email + "</PassportName>\t\t\t\t\t<LookedupByCID>false</LookedupByCID>\t\t\t\t\t<Notifications>\t\t\t\t\t\t<Notification>\t\t\t\t\t\t\t<Changes>&lt;NotificationData xmlns=&quot;http://schemas.microsoft.com/msn/2004/12/insitu&quot;&gt;&lt;AllAddresses&gt;&lt;PassportAddress&gt;&lt;CID&gt;12066978232812698624&lt;/CID&gt;&lt;StateAnnotations&gt;&lt;StateAnnotation&gt;&lt;Status&gt;NonTargeted&lt;/Status&gt;&lt;/StateAnnotation&gt;&lt;/StateAnnotations&gt;&lt;/PassportAddress&gt;&lt;/AllAddresses&gt;&lt;PubAddressChanges&gt;&lt;PassportAddress added=&quot;1&quot;&gt;&lt;CID&gt;12066978232812698624&lt;/CID&gt;&lt;StateAnnotations&gt;&lt;StateAnnotation&gt;&lt;Status&gt;NonTargeted&lt;/Status&gt;&lt;/StateAnnotation&gt;&lt;/StateAnnotations&gt;&lt;/PassportAddress&gt;&lt;/PubAddressChanges&gt;&lt;/NotificationData&gt;</Changes>\t\t\t\t\t\t\t<Schema>2004/12/insitu</Schema>\t\t\t\t\t\t</Notification>\t\t\t\t\t</Notifications>\t\t\t\t</Member>\t\t\t</Members>\t\t</Membership>\t</memberships></AddMember></soap:Body></soap:Envelope>";
                // When this returns null the method stops: no frame is sent and the local entry
                // keeps its flag.
                XmlDocument document = this.SendXmlRequest("https://omega.contacts.msn.com/abservice/SharingService.asmx", "http://www.msn.com/webservices/AddressBook/AddMember", envelope);
                if (document != null)
                {
                    string listPayload = "<ml><d n=\"" + emailParts[1] + "\"><c n=\"" + emailParts[0] + "\" t=\"1\"><s l=\"64\" n=\"IM\" /></c></d></ml>";
                    string command = "SDG " + this.transactionId++ + " " + listPayload.Length + "\r\n" + listPayload;
                    this.socket.SendData(command);
                    // An address missing from BuddyList is still sent to the service and the
                    // socket, but no local flag is set and no status event fires.
                    if (this.BuddyList.ContainsKey(email))
                    {
                        ((MSNBuddy) this.BuddyList[email]).Blocked = true;
                        this.RaiseBuddyStatusChanged(this, email);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing outside a logged-in session. Otherwise the work is left to RemoveBuddy.
        /// </summary>
        public void DeleteBuddy(string Email)
        {
            if (this.Logined)
            {
                this.RemoveBuddy(Email);
            }
        }

        /// <summary>
        /// Validation runs before any state changes. An account without '@', or a null or empty
        /// password, throws and leaves loginTime and MPOPList untouched.
        /// </summary>
        public override void Login()
        {
            if ((this.Account == null) || (this.Account.IndexOf("@") < 0))
            {
                throw new Exception("The account is illegal");
            }
            if ((this.Password == null) || (this.Password == ""))
            {
                throw new Exception("You must have the account and Password");
            }
            this.loginTime = DateTime.Now;
            // Clearing MPOPList before base.Login means the session starts with an empty list.
            this.MPOPList.Clear();
            base.Login();
            // If base.Login did not leave the client logged in, LoginEmail is set to the fixed
            // value alertme.
            if (!this.Logined)
            {
                this.LoginEmail = "alertme";
            }
        }

        /// <summary>
        /// Sends a bare PNG line with no transaction id. It is skipped while logged out.
        /// </summary>
        public void SendKeepAlive()
        {
            if (this.Logined)
            {
                this.socket.SendData("PNG\r\n");
            }
        }

        /// <summary>
        /// Unlike the other senders, this does not check Logined. The text first passes through
        /// Global.MessageCheckRegister. Content-Length is the UTF-8 byte count of that result: 2
        /// for Hi, but 3 for a single € because it encodes to three bytes.
        /// </summary>
        public void SendMessage(string buddy, string message)
        {
            string body;
            string content = Global.MessageCheckRegister(message);
            int length = Encoding.UTF8.GetBytes(content).Length;
            // Addresses containing '@', and any id that is neither an address nor numeric, get the
            // same 1: routing. Ids that Global.IsInteger accepts get the 13: prefix and a
            // via=14:fb parameter.
            if (buddy.IndexOf("@") >= 0)
            {
                body = "Routing: 1.0\r\nTo: 1:" + buddy + "\r\nFrom: 1:" + this.Account + ";epid=" + this.endpointId + "\r\n\r\nReliability: 1.0\r\n\r\nMessaging: 2.0\r\nMessage-Type: Text\r\nContent-Length: " + length + "\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=Segoe%20UI; EF=; CO=0; CS=1; PF=0\r\n\r\n" + content;
            }
            else if (Global.IsInteger(buddy))
            {
                body = "Routing: 1.0\r\nTo: 13:" + buddy + ";via=14:fb\r\nFrom: 1:" + this.Account + ";epid=" + this.endpointId + "\r\n\r\nReliability: 1.0\r\n\r\nMessaging: 2.0\r\nMessage-Type: Text\r\nContent-Length: " + length + "\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=Segoe%20UI; EF=; CO=0; CS=1; PF=0\r\n\r\n" + content;
            }
            else
            {
                body = "Routing: 1.0\r\nTo: 1:" + buddy + "\r\nFrom: 1:" + this.Account + ";epid=" + this.endpointId + "\r\n\r\nReliability: 1.0\r\n\r\nMessaging: 2.0\r\nMessage-Type: Text\r\nContent-Length: " + length + "\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=Segoe%20UI; EF=; CO=0; CS=1; PF=0\r\n\r\n" + content;
            }
            // The frame length is the byte count of the whole routed body, headers included. The
            // packet is sent as UTF-8 bytes so that this count matches what goes on the wire.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string packet = "SDG " + this.transactionId++ + " " + bytes.Length + "\r\n" + body;
            this.socket.SendData(Encoding.UTF8.GetBytes(packet));
            // Subscribers get the message as passed in, not the checked content that was sent.
            this.RaiseMessageSent(this, buddy, message);
        }

        /// <summary>
        /// Always throws, whatever the arguments.
        /// </summary>
        public void SendOfflineMessage(string buddy, string message)
        {
            throw new Exception("The feature is forbidden before you order.");
        }

        /// <summary>
        /// Reverses BlockBuddy. A DeleteMember request removes the address from the Hide role. When
        /// a reply arrives, the same SDG list frame is sent and the local Blocked flag is cleared.
        /// </summary>
        public void UnblockBuddy(string email)
        {
            if (this.Logined)
            {
                string[] emailParts = email.Split(new char[] { '@' });
                string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\">\t<soap:Header>\t\t<ABApplicationHeader xmlns=\"http://www.msn.com/webservices/AddressBook\"> \t\t\t<ApplicationId>00000000-0000-0000-0000-000000000000</ApplicationId>\t\t\t<IsMigration>false</IsMigration>\t\t\t<PartnerScenario>BlockUnblock</PartnerScenario> \t\t</ABApplicationHeader><ABAuthHeader xmlns=\"http://www.msn.com/webservices/AddressBook\">\t<ManagedGroupRequest>false</ManagedGroupRequest><TicketToken>" + this.ticketToken + "</TicketToken></ABAuthHeader>\t</soap:Header><soap:Body><DeleteMember xmlns=\"http://www.msn.com/webservices/AddressBook\">\t<serviceHandle>\t\t<Id>0</Id>\t\t<Type>IMAvailability</Type>\t\t<ForeignId/>\t</serviceHandle>\t<memberships>\t\t<Membership>\t\t\t<MemberRole>Hide</MemberRole>\t\t\t<Members>\t\t\t\t<Member xsi:type=\"PassportMember\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\t\t\t\t\t<Type>Passport</Type>\t\t\t\t\t<State>Accepted</State>\t\t\t\t\t<PassportName>" + email + "</PassportName></Member></Members></Membership></memberships></DeleteMember></soap:Body></soap:Envelope>";
                // If no document comes back, nothing more is sent and BuddyList is left as it was.
                XmlDocument document = this.SendXmlRequest(string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1805541449)), string.Intern(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("", 1370384625)), envelope);
                if (document != null)
                {
                    string listPayload = "<ml><d n=\"" + emailParts[1] + "\"><c n=\"" + emailParts[0] + "\" t=\"1\"><s l=\"64\" n=\"IM\" /></c></d></ml>";
                    string command = "SDG " + this.transactionId++ + " " + listPayload.Length + "\r\n" + listPayload;
                    this.socket.SendData(command);
                    if (this.BuddyList.ContainsKey(email))
                    {
                        ((MSNBuddy) this.BuddyList[email]).Blocked = false;
                        this.RaiseBuddyStatusChanged(this, email);
                    }
                }
            }
        }

        /// <summary>
        /// Backed by authToken. The setter appends a fixed notice to the given text and cuts
        /// anything over 130 characters. When logged in, it then sends the text XML-escaped and
        /// UTF-8 converted as FriendlyName in a PE user payload, and raises NicknameChanged.
        /// </summary>
        public string Nickname
        {
            get
            {
                return this.authToken;
            }
            set
            {
                // The comparison is against the stored text, which already carries the notice. So
                // assigning the same nickname again still passes the check and resends it.
                if (this.authToken != value)
                {
                    this.authToken = value;
                    this.authToken = this.authToken + "(Synoren IM SDK For .NET Framework(Unregistered Version). Please visit http://www.sdkvendor.example/ if you want to order.)";
                    if (this.authToken.Length > MaxPersonalTextLength)
                    {
                        // If the given text plus the notice comes to, say, 140 characters, it
                        // becomes 129 and the end of the notice is lost. A given text of 129
                        // characters or more keeps none of the notice.
                        this.authToken = this.authToken.Substring(0, 0x81);
                    }
                    if (this.Logined)
                    {
                        string key = "<user><s n=\"PE\"><FriendlyName>" + Global.UnicodeToUtf8(Global.XmlEncode(this.authToken)) + "</FriendlyName></s></user>";
                        this.SendUserPayload(this.Account, key);
                        this.RaiseNicknameChanged(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same steps as Nickname, but stores the result in personalMessage and sends
        /// it as PSM. While logged out the text is still stored, but nothing is sent and no event
        /// fires.
        /// </summary>
        public string PersonalMessage
        {
            get
            {
                return this.personalMessage;
            }
            set
            {
                if (this.personalMessage != value)
                {
                    this.personalMessage = value;
                    this.personalMessage = this.personalMessage + "(Synoren IM SDK For .NET Framework(Unregistered Version). Please visit http://www.sdkvendor.example/ if you want to order.)";
                    if (this.personalMessage.Length > MaxPersonalTextLength)
                    {
                        this.personalMessage = this.personalMessage.Substring(0, 0x81);
                    }
                    if (this.Logined)
                    {
                        string key = "<user><s n=\"PE\"><PSM>" + Global.UnicodeToUtf8(Global.XmlEncode(this.personalMessage)) + "</PSM></s></user>";
                        this.SendUserPayload(this.Account, key);
                        this.RaisePersonalMessageChanged(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Every assignment, even of the current value, stores it and calls SendStatusUpdate.
        /// DisplayImageFilename also reuses this value when the image changes.
        /// </summary>
        public MSNStatus Status
        {
            get
            {
                return this.currentStatus;
            }
            set
            {
                this.currentStatus = value;
                this.SendStatusUpdate(value);
            }
        }
    }
}
