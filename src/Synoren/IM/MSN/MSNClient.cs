/*
 * Implements part of an MSN Messenger client on top of IMBase: public events with fire helpers,
 * the nickname, personal-message and status properties, login and logout, and handling of the
 * socket's connect and data callbacks. The constructor sets the server and port, creates the
 * session and message collections, and starts a one-second timer. Login checks the credentials
 * before calling the base login. On connect the client sends VER, and incoming bytes are framed by
 * the packet reader and passed one packet at a time to DispatchMessage. The socket, the Logined
 * flag and transactionId are shared by every method that sends a command.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Synoren.IM.MSN
{
    public partial class MSNClient : IMBase
    {
        private System.EventHandler mpopHandler;

        /// <summary>
        /// The add and remove accessors are Synchronized, so they lock on this client instance
        /// while combining delegates; every event in this class follows the same pattern.
        /// </summary>
        public event System.EventHandler OnMPOP
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mpopHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mpopHandler -= value; }
        }

        /// <summary>
        /// Invokes every subscriber with the given sender and arguments, and does nothing when
        /// there are none; each Fire helper below works the same way.
        /// </summary>
        private void FireOnMPOP(object sender, System.EventArgs e)
        {
            if (mpopHandler != null)
            {
                mpopHandler(sender, e);
            }
        }

        private System.EventHandler personalMessageChangedHandler;

        public event System.EventHandler OnPersonalMessageChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { personalMessageChangedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { personalMessageChangedHandler -= value; }
        }

        private void FireOnPersonalMessageChanged(object sender, System.EventArgs e)
        {
            if (personalMessageChangedHandler != null)
            {
                personalMessageChangedHandler(sender, e);
            }
        }

        private const string ContactsServiceUrl = "https://omega.contacts.msn.com";

        private const string MinimumDateText = "0001-01-01T00:00:00.0000000-08:00";

        private const string LogFileName = "msn.log";

        private const string PrimaryServiceGuid = "{B4D010D1-8433-41E9-9179-F575AA1BCE2F}";

        private const string SecondaryServiceGuid = "{2B1B2CCA-294F-4B98-BACA-7DE35E0191DD}";

        private const int MaxPersonalMessageLength = 130;

        /// <summary>
        /// Public field that defaults to true; nothing in this part of the class reads it.
        /// </summary>
        public bool GetOIMEnable = true;

        /// <summary>
        /// Filled with a new GUID string in the constructor and exposed as MachineId, so each
        /// client instance gets its own value.
        /// </summary>
        private string authCookie = "";

        private bool samePersonalMessageEverywhere = true;

        /// <summary>
        /// Cleared at the start of each Login attempt that gets past the credential checks.
        /// </summary>
        public System.Collections.Hashtable MPOPList = new System.Collections.Hashtable();

        private OnTextMessageEventHandler textMessageReceivedHandler;

        public event OnTextMessageEventHandler OnTextMessageReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { textMessageReceivedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { textMessageReceivedHandler -= value; }
        }

        public void FireOnTextMessageReceived(object sender, MSNChatSession chatSession, TextMessage message)
        {
            if (textMessageReceivedHandler != null)
            {
                textMessageReceivedHandler(sender, chatSession, message);
            }
        }

        private OnTextMessageEventHandler textMessageSentHandler;

        public event OnTextMessageEventHandler OnTextMessageSent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { textMessageSentHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { textMessageSentHandler -= value; }
        }

        public void FireOnTextMessageSent(object sender, MSNChatSession chatSession, TextMessage message)
        {
            if (textMessageSentHandler != null)
            {
                textMessageSentHandler(sender, chatSession, message);
            }
        }

        private OnOfflineMessageEventHandler offlineMessageHandler;

        public event OnOfflineMessageEventHandler OnOfflineMessageReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { offlineMessageHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { offlineMessageHandler -= value; }
        }

        private OnBuddyAddYouRequestEventHandler buddyAddYouRequestHandler;

        public event OnBuddyAddYouRequestEventHandler OnBuddyAddYouRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { buddyAddYouRequestHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { buddyAddYouRequestHandler -= value; }
        }

        private OnChatSessionEventHandle chatSessionStartHandler;

        public event OnChatSessionEventHandle OnChatSessionStart
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { chatSessionStartHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { chatSessionStartHandler -= value; }
        }

        public void FireOnChatSessionStart(object sender, MSNChatSession chatSession)
        {
            if (chatSessionStartHandler != null)
            {
                chatSessionStartHandler(sender, chatSession);
            }
        }

        private OnChatSessionEventHandle chatSessionStopHandler;

        public event OnChatSessionEventHandle OnChatSessionStop
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { chatSessionStopHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { chatSessionStopHandler -= value; }
        }

        public void FireOnChatSessionStop(object sender, MSNChatSession chatSession)
        {
            if (chatSessionStopHandler != null)
            {
                chatSessionStopHandler(sender, chatSession);
            }
        }

        private OnChatSessionBuddyEventHandle chatSessionBuddyEnterHandler;

        public event OnChatSessionBuddyEventHandle OnChatSessionBuddyEnter
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { chatSessionBuddyEnterHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { chatSessionBuddyEnterHandler -= value; }
        }

        public void FireOnChatSessionBuddyEnter(object sender, MSNChatSession chatSession, string buddy)
        {
            if (chatSessionBuddyEnterHandler != null)
            {
                chatSessionBuddyEnterHandler(sender, chatSession, buddy);
            }
        }

        private OnChatSessionBuddyEventHandle chatSessionBuddyLeaveHandler;

        public event OnChatSessionBuddyEventHandle OnChatSessionBuddyLeave
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { chatSessionBuddyLeaveHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { chatSessionBuddyLeaveHandler -= value; }
        }

        public void FireOnChatSessionBuddyLeave(object sender, MSNChatSession chatSession, string buddy)
        {
            if (chatSessionBuddyLeaveHandler != null)
            {
                chatSessionBuddyLeaveHandler(sender, chatSession, buddy);
            }
        }

        private OnChatSessionBuddyEventHandle chatSessionBuddyTypingHandler;

        public event OnChatSessionBuddyEventHandle OnChatSessionBuddyTyping
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { chatSessionBuddyTypingHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { chatSessionBuddyTypingHandler -= value; }
        }

        public void FireOnChatSessionBuddyTyping(object sender, MSNChatSession chatSession, string buddy)
        {
            if (chatSessionBuddyTypingHandler != null)
            {
                chatSessionBuddyTypingHandler(sender, chatSession, buddy);
            }
        }

        private System.Uri serverUri = new System.Uri("https://nexus.passport.com/RST.srf");

        /// <summary>
        /// Sequence number for outgoing commands; each send uses the current value and then
        /// increments it. The VER sent on connect takes 1, so the next command sends 2.
        /// </summary>
        private int transactionId = 1;

        private string oimPayload = "";

        private string contactsUrl = "";

        public string MachineId
        {
            get { return authCookie; }
        }

        /// <summary>
        /// Starts as a fixed command string and is replaced in Login when the base login does not
        /// leave the client logged in.
        /// </summary>
        private string SecurityToken = "XFR SB CKI SBP/2.0";

        public bool SamePersonalMessageEverywhere
        {
            get { return samePersonalMessageEverywhere; }

            set { samePersonalMessageEverywhere = value; }
        }

        public System.Collections.Hashtable ChatSessions
        {
            get { return chatSessions; }
        }

        private string displayName2 = "";

        private string loginTicket = "";

        private string storageToken = "";

        private string resourceId = "";

        private string sessionTicket = "https://tkrdr.storage.msn.com/storageservice/SchematizedStore.asmx";

        private BuddyValidator buddyValidator = new BuddyValidator();

        private IPacketReader packetReader = new DefaultPacketReader();

        private string displayName = "";

        public string Nickname
        {
            get { return displayName; }

            set {
                // The comparison is made against the stored text, which already carries the
                // appended suffix.
                if (displayName != value)
                {
                    displayName = value;
                    // A fixed notice text is appended to every nickname before the length check,
                    // so it takes up part of the allowed length.
                    displayName = displayName + "(Synoren IM SDK For .NET Framework(Unregistered Version). Please visit http://www.vendor.example/ if you want to order.)";
                    // Text longer than MaxPersonalMessageLength (130) is cut to its first 129
                    // characters; a 140-character result becomes 129.
                    if (displayName.Length > MaxPersonalMessageLength)
                    {
                        displayName = displayName.Substring(0, 129);
                    }
                    // When logged out, the new name is only stored; nothing is sent and no event
                    // is raised.
                    if (Logined)
                    {
                        // The name is converted to UTF-8 text and its spaces are replaced with
                        // %20, so the name does not break the space-separated fields of the PRP
                        // MFN command.
                        this.socket.Send("PRP MFN " + (this.transactionId++) + " " + ProtocolUtilities.UnicodeToUtf8(this.displayName).Replace(" ", "%20") + "\r\n");
                        RaiseOnNicknameChanged(this, new System.EventArgs());

                        // The profile is published only when a resource id is known and the
                        // same-message-everywhere option is on.
                        if (this.resourceId != "" && this.samePersonalMessageEverywhere)
                        {
                            this.PublishProfile();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When this is not empty, socketOnDataReceive appends it after the newly decoded text.
        /// </summary>
        private string pendingInput = "";

        private string aliasName = "";

        private string AuthTicket;

        private int LastSyncId;

        private string ownPersonalMessage = "";

        public string PersonalMessage
        {
            get { return ownPersonalMessage; }

            set {
                if (ownPersonalMessage != value)
                {
                    ownPersonalMessage = value;
                    // The same fixed notice is appended here as in Nickname, and the 129-character
                    // cut below applies to the combined text.
                    ownPersonalMessage = ownPersonalMessage + "(Synoren IM SDK For .NET Framework(Unregistered Version). Please visit http://www.vendor.example/ if you want to order.)";

                if (ownPersonalMessage.Length > MaxPersonalMessageLength)
                {
                    ownPersonalMessage = ownPersonalMessage.Substring(0, 129);
                }

                // A value set while logged out is kept, but it is not sent to the server.
                if (!Logined)
                {
                    return;
                }

                // Both the personal message and the current nickname are XML-encoded, so
                // characters such as < and & cannot break the Data element.
                string payload = "<Data><PSM>" + ProtocolUtilities.XmlEncode(ownPersonalMessage) + "</PSM><FriendlyName>" + ProtocolUtilities.XmlEncode(displayName) + "</FriendlyName></Data>";
                byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(payload);
                // The length in the UUX header is the UTF-8 byte count of the payload, not its
                // character count. For example, a payload with one é counts two bytes for that
                // character, so a string length would undercount it.
                string strMsg = "UUX " + (transactionId++) + " " + payloadBytes.Length + "\r\n" + payload;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(strMsg);
                
                this.socket.Send(data);
                this.FireOnPersonalMessageChanged(this, new System.EventArgs());

                if (resourceId != "" && samePersonalMessageEverywhere)
                {
                    this.PublishProfile();
                }
                }
            }
        }

        private MSNStatus currentStatus;

        public MSNStatus Status
        {
            get { return currentStatus; }

            set {
                // The value is stored even when logged out, but SendStatusUpdate sends only while
                // logged in.
                currentStatus = value;
                this.SendStatusUpdate(value);
            }
        }

        private System.Collections.Hashtable chatSessions;

        /// <summary>
        /// Cleared at logout together with the other session and message collections.
        /// </summary>
        private System.Collections.Hashtable chatSessionsByBuddy;

        /// <summary>
        /// Queue shared with other threads; SendMessage adds to it under a lock on the list itself.
        /// </summary>
        private System.Collections.ArrayList outgoingMessages;

        private System.Threading.Timer keepAliveTimer;

        /// <summary>
        /// PNG is sent only while logged in; otherwise the call does nothing.
        /// </summary>
        public void SendKeepAlive()
        {
            if (Logined)
            {
                this.socket.Send("PNG\r\n");
            }
        }

        /// <summary>
        /// Always throws, whatever the arguments.
        /// </summary>
        public void SendOfflineMessage(string buddy, string message)
        {
            throw new Exception("SendOfflineMessage is not supported.");
        }

        public void SendMessage(TextMessage message)
        {
            // The message is only queued here, not written to the socket. The lock keeps the list
            // consistent with any other thread that locks the same list.
            lock (outgoingMessages)
            {
                outgoingMessages.Add(message);
            }	
        }

        /// <summary>
        /// Block and Unblock both call UpdateBlockStatus and differ only in the list name, "Block"
        /// or "Allow"; like Add and Delete, they do nothing while logged out.
        /// </summary>
        public void BlockBuddy(string email)
        {
            if (Logined)
            {
                this.UpdateBlockStatus(email, "Block");
            }
        }

        public void UnblockBuddy(string email)
        {
            if (Logined)
            {
                this.UpdateBlockStatus(email, "Allow");
            }
        }

        public void DeleteBuddy(string Email)
        {
            if (Logined)
            {
                this.DeleteContact(Email);
            }
        }

        public void AddBuddy(string Email)
        {
            if (Logined)
            {
                this.AddContact(Email);
            }
        }

        public override void Login()
        {
            if (Account != null)
            {
                // The account must be non-null and contain "@"; a null account and one without "@"
                // raise the same exception.
                if (Account.IndexOf("@") < 0)
                {
                    throw new Exception("Please enter your Windows Live ID in this format: yourname@example.com");
                }
                
                // A null or empty password raises an exception before any network work is done.
                if (Password != null)
                {
                    if (Password == "")
                    {
                        throw new Exception("Please enter your psssword.");
                    }
                    else
                    {
                        MPOPList.Clear();
                        
                        base.Login();
                        // If the base login leaves the client logged in, the method returns
                        // without changing SecurityToken.
                        if (Logined)
                        {
                            return;
                        }
                        this.SecurityToken = "USR 3 TWN S t=S:67445301:E6F489B1F8CA4CA69B0067963C2CFE1C,p=NC_IgLW_cQmfqESbBG2zcg";
                    }
                }
                else
                {
                    throw new Exception("Please enter your psssword.");
                }
            }
            else
            {
                throw new Exception("Please enter your Windows Live ID in this format: yourname@example.com");
            }
        }

        public void LogoutOtherMachine(string machineId)
        {
            // Sends UUN naming this account and the given machine id, then logs out this client as
            // well.
            this.socket.Send("UUN " + (this.transactionId++) + " " + this.Account + ";" + machineId + " 4 14\r\ngoawyplzthxbye");
            Logout();
        }
        
        public void LogoutAll()
        {
            this.socket.Send("UUN " + (this.transactionId++) + " " + this.Account + " 8 4\r\ngtfoOUT");
            Logout();
        }
        
        public override void Logout()
        {
            // The base logout runs first. Each chat session is then stopped and removed while
            // ChatSessions is locked, so no thread that takes the same lock sees a half-cleared
            // table.
            base.Logout();

            lock (ChatSessions)
            {
                foreach (System.Collections.DictionaryEntry de in ChatSessions)
                {
                    (de.Value as MSNChatSession).Stop();
                }
                ChatSessions.Clear();
            }
            
            this.BuddyList.Clear();
            this.GroupList.Clear();

            this.chatSessionsByBuddy.Clear();
            this.outgoingMessages.Clear();
            // Logined is reset here, so a second Logout call does not raise OnLogout again.
            if (Logined)
            {
                Logined = false;
                RaiseOnLogout(this, new System.EventArgs());
            }
        }

        public MSNClient()
        {
            // Fixed server and port used for the notification connection; Login relies on them
            // being set here.
            IMServer = "messenger.hotmail.com";
            IMServerPort = 1863;

            authCookie = System.Guid.NewGuid().ToString();

            outgoingMessages = new System.Collections.ArrayList();
            chatSessions = new System.Collections.Hashtable();
            chatSessionsByBuddy = new System.Collections.Hashtable();
            // FlushPendingMessages is called every 1000 ms, first after 1000 ms, for the whole
            // life of the instance, whether or not the client is logged in.
            keepAliveTimer = new System.Threading.Timer(new System.Threading.TimerCallback(FlushPendingMessages), new System.Threading.AutoResetEvent(false), 1000, 1000);
        }

        private string GetTextAfterSeparator(string originalString)
        {
            // A handle is "network:passport", for example "1:bob@example.com".
            int atCharacterPos = originalString.IndexOf (":");
            if (atCharacterPos >= 0)
            {
                return originalString.Substring(atCharacterPos + 1, originalString.Length - atCharacterPos - 1);
            }
            else
            {
                return originalString;
            }
        }

        protected override void socketOnConnect(object sender)
        {
            // VER is the first command sent on a new connection, using the current transaction id.
            this.socket.Send("VER " + this.transactionId++ + " MSNP18 CVR0\r\n");
        }

        protected override void socketOnDataReceive(object sender, byte[] socketBuffer, int socketBufferSize)
        {
            string responseStr = System.Text.Encoding.UTF8.GetString(socketBuffer, 0, socketBufferSize);
            // Trailing and leading NUL characters left in the buffer are trimmed before the header
            // check.
            responseStr = responseStr.Trim('\0');
            if (pendingInput != "")
            {
                responseStr = responseStr + pendingInput;
            }
            // The header is at most the first three characters, so a shorter input yields a
            // shorter header instead of throwing.
            string responseHeaderStr = responseStr.Substring(0, Math.Min(3, responseStr.Length));
            // When the header passes the validator and the text contains no CRLF, the whole text
            // is reported through FireOnError, and the bytes are not passed to the packet reader.
            if (buddyValidator.Validate(responseHeaderStr) && responseStr.IndexOf("\r\n") < 0)
            {
                FireOnError(this, responseStr);
                return;
            }
            // The packet reader receives the raw received bytes, not the decoded string, so
            // multi-byte UTF-8 lengths stay exact.
            using (BinaryReader br = new BinaryReader(new MemoryStream(socketBuffer, 0, socketBufferSize)))
            {
                packetReader.Read(br);
            }
            // Drains every complete packet the reader holds. Each one is parsed into an
            // MsnCommandMessage and dispatched in the order it arrived, so one receive can
            // dispatch zero, one or several commands.
            while (packetReader.HasPacket)
            {
                byte [] restPacket = packetReader.ReadPacket();
                MsnCommandMessage packet = new MsnCommandMessage();
                packet.ParseBytes(restPacket);
                DispatchMessage(packet);
            }
        }

        private void SendStatusUpdate(MSNStatus status)
        {
            if (Logined)
            {
                // CHG sends the status code from StatusToCode followed by a fixed numeric
                // capability value.
                this.socket.Send("CHG " + (this.transactionId++) + " " + StatusToCode(status) + " " + 2147483680u + "\r\n");
            }
        }
    }
}
