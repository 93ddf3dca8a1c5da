/*
 * Handles incoming server commands for the MSN client: switching the connection to another server,
 * pairing switchboard replies with contacts waiting for a chat, answering endpoint requests and
 * reading message bodies. The methods share the socket, the transactionId counter and three
 * collections. chatSessions maps a session id to its MSNChatSession, chatSessionsByBuddy holds
 * contacts whose session has been requested, and outgoingMessages queues TextMessage items.
 * FlushPendingMessages records a contact in chatSessionsByBuddy and sends a request when no
 * session exists for that contact. OpenChatSession takes a waiting contact off chatSessionsByBuddy
 * and registers the new session, and a later FlushPendingMessages pass then delivers through it
 * once it is started.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using System.Xml;
using Synoren.net;

namespace Synoren.IM.MSN
{
    public partial class MSNClient : IMBase
    {
        #region Handler Method

        /// <summary>
        /// Reacts to a server reply that either moves this client to a new server, when the marker
        /// looked up first is present, or hands over a chat session for a contact that is waiting
        /// in chatSessionsByBuddy. Both branches read the address from Parameters[2] as "host:port".
        /// </summary>
        private void OpenChatSession(MsnCommandMessage Message)
        {
            // A non-negative position means the marker is among the parameters, and that selects
            // the server-switch branch below.
            int serverIndex = Message.Parameters.IndexOf(Resources.StringTable.Decode("opgfaaof", 831346352));
            // The "SB" check is separate from the marker check, so a message that carries both
            // runs both branches in order.
            int index = Message.Parameters.IndexOf("SB");

            if (serverIndex >= 0)
            {
                string ServerInfo = (string)Message.Parameters[2];

                int ServerColon = ServerInfo.IndexOf(":");

                string Host, Port;

                Host = ServerInfo.Substring(0, ServerColon);
                Port = ServerInfo.Substring(ServerColon + 1, ServerInfo.Length - ServerColon - 1);

                // The current connection is dropped before the field is replaced, so only one
                // socket stays attached to this client.
                if (this.socket != null)
                    this.socket.Disconnect();

                this.socket = new SocketClient();

                // All four handlers are attached before Connect, so events from the new connection
                // reach this client.
                this.socket.OnConnected += new ConnectHandler(this.socketOnConnect);
                this.socket.OnDisconnected += new CloseHandler(this.socketOnDisconnect);
                this.socket.OnError += new ErrorHandler(this.socketOnError);
                this.socket.OnDataReceived += new DataHandler(this.socketOnDataReceive);

                IPEndPoint EndPoint = null;

                // A literal IP is used as it is; a host name is resolved through DNS and the first
                // address is used.
                IPAddress address;
                if (!IPAddress.TryParse(Host, out address))
                {
                    IPHostEntry hostEnts;

                    hostEnts = System.Net.Dns.GetHostEntry(Host);
                    EndPoint = new IPEndPoint(hostEnts.AddressList[0], Convert.ToInt32(Port));
                }
                else
                {
                    EndPoint = new IPEndPoint(address, Convert.ToInt32(Port));
                }

                this.socket.Connect(EndPoint);

                // Logs a "logging in" progress message.
                this.RaiseOnLog(this, "正在登陆");
            }

            if (index >= 0 && this.chatSessionsByBuddy.Count > 0)
            {
                // The session is built in the mode where this client asked for the chat with the
                // contact.
                MSNChatSession session = new MSNChatSession(this);

                session.Mode = MSNChatSessionMode.mcsmYouRequestBuddy;
                session.CKI = (string)Message.Parameters[4];
                session.Session = (string)Message.Parameters[4];

                string MessageServerInfo = (string)Message.Parameters[2];

                int Colon = MessageServerInfo.IndexOf(":");

                session.Host = MessageServerInfo.Substring(0, Colon);
                session.Port = MessageServerInfo.Substring(Colon + 1, MessageServerInfo.Length - Colon - 1);

                // Start runs before ChatPartner is assigned and before the session is registered
                // in chatSessions.
                session.Start();

                lock (this.chatSessionsByBuddy)
                {
                    // Only the first entry in the dictionary's enumeration order is taken, so that
                    // contact gets this session; the other waiting contacts stay for later
                    // replies.
                    IDictionaryEnumerator buddies = this.chatSessionsByBuddy.GetEnumerator();
                    buddies.Reset();
                    buddies.MoveNext();

                    session.ChatPartner = buddies.Key.ToString();

                    // The entry is removed after its key is read and no further enumeration
                    // follows.
                    this.chatSessionsByBuddy.Remove(buddies.Key);
                }

                lock (this.chatSessions)
                {
                    // The session is keyed by Parameters[4], the same value stored in Session and CKI. A
                    // key already in the table makes Add throw.
                    this.chatSessions.Add(session.Session, session);
                }
            }
        }

        /// <summary>
        /// When Parameters[0] matches LastSyncId, publishes this endpoint's data and status;
        /// otherwise reads an XML body and may accept a contact who is not yet in BuddyList.
        /// </summary>
        private void HandleEndpointRequest(MsnCommandMessage Message)
        {
            // Parameters[0] must pass the validator before Convert.ToInt32, so a non-numeric value falls
            // through to the body handling below instead of throwing.
            if (this.buddyValidator.IsValid((string)Message.Parameters[0]) && Convert.ToInt32(Message.Parameters[0]) == this.LastSyncId)
            {
                // State carries the three-letter code from StatusToCode, which is empty for a
                // status it does not map.
                string body = "<PrivateEndpointData><EpName>" + AdaptersInfo.GetFirstAdapterName() + "</EpName><Idle>false</Idle><ClientType>1</ClientType><State>" + StatusToCode(this.Status) + "</State></PrivateEndpointData>";

                // The length field counts the UTF-8 bytes of body, and the transaction id goes up
                // once per command sent.
                this.socket.Send("UUX " + (this.transactionId++) + " " + Encoding.UTF8.GetByteCount(body) + "\r\n" + body);

                // Profile loading and the status update follow the endpoint publication, and the
                // early return skips the body handling.
                this.LoadProfile();

                this.SendStatusUpdate(this.currentStatus);
                return;
            }

            if (Message.InnerBody == null)
                return;

            string strMsg = Encoding.UTF8.GetString(Message.InnerBody, 0, Message.InnerBody.Length);

            // Only bodies containing "<Data>" are parsed as XML.
            if (strMsg.IndexOf("<Data>") < 0)
                return;

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(strMsg);

            XmlNode xnPUC = xd.SelectSingleNode("//PUID");
            XmlNode xnSF = xd.SelectSingleNode("//sender-info");

            // The contact id joins the sender-info Name and the PUID name with a hyphen; for
            // example, "alice" and "x" give "alice-x". Both nodes must be present for the
            // attribute reads to succeed.
            string sFrom = xnSF.Attributes["Name"].InnerText + '-' + xnPUC.Attributes["name"].InnerText;

            //是否需要发送确认加入信息到好友
            if (!this.BuddyList.ContainsKey(sFrom) && this.buddyAddYouRequestHandler != null)
            {
                // The flag starts as true, so the request is accepted unless the handler sets it
                // to false through the ref argument.
                bool bFlag = true;
                this.buddyAddYouRequestHandler(this, sFrom, ref bFlag);

                if (bFlag)
                {
                    // A message is sent to the contact before AddBuddy runs.
                    this.SendOutgoingMessage(sFrom);
                    AddBuddy(sFrom);
                }
            }
        }

        /// <summary>
        /// Splits the message body into lines, reads its content-type header, and then either
        /// stores a payload and requests the address book or goes on to the message-list handling.
        /// </summary>
        private void ProcessMessageBody(MsnCommandMessage Message)
        {
            // InnerBody is decoded without a null check, so this expects a message that carries a
            // body.
            string Buff = Encoding.UTF8.GetString(Message.InnerBody, 0, Message.InnerBody.Length);

            string[] Lines = ProtocolUtilities.SplitString(Buff, Resources.StringTable.Decode("gnhianoi", 1423607753), true);

            string ContentType = ProtocolUtilities.GetValueAfterPrefix(Lines, Resources.StringTable.Decode("pgflijmlejdmhjkmfibnliinoipneegoignokiepohlpahcacejafcab", 1335080236));

            // A body with no content-type line is ignored.
            if (ContentType == null)
                return;

            if (ContentType == Resources.StringTable.Decode("ijofgifggjmgpidhhekhnibipdiimhpiphgjghnjjhekkglkdhclngjlmgamgghmkfomkffnkfmnafdodckofabpfeipheppndgalenajeebidlbeecckajcpbadlbhdkaodooeegple", 1014390308))
            {
                // The stored payload has one substring replaced before the address book request
                // that follows.
                this.oimPayload = ProtocolUtilities.GetValueAfterPrefix(Lines, Resources.StringTable.Decode("jjacmjhcgjoceifdflmdbldeckkebhbfefif", 1273634892))
                    .Replace(Resources.StringTable.Decode("nncp", 242152119), Resources.StringTable.Decode("fdkcngbdghidghpdodge", 653470223));

                this.SendAddressBookRequest(
                    Resources.StringTable.Decode("jnjdgnaednhebnoekmffkmmfimdgbmkgbmbhplihpnphilgiflnimlejpkljmkckdljkgkaldkhlojolnjfmkjmmhjdnejknbjbooiiolipofigpfinpkieajilamhcbjhjb", 493631913),
                    Resources.StringTable.Decode("oehooeoodefpcempeeda", 299362018));
                return;
            }

            // Content types other than these two are dropped here.
            if (ContentType != Resources.StringTable.Decode("apgionniooejholjpjckfojkhjalenhlhnolomfmbnmmcmdnlmknolboamioilpoamgpclnphkeapklankcbbkjbljaclkhcfjocpjfdnjmdpjdebjkelibfliifcipfnhggningphehcilhohciiejikcajkghjmgojcgfkahmkogdlnfkljgbmpcimeepmaegnpcnndbeolblo", 1045923452)
                && ContentType != Resources.StringTable.Decode("pelindcjnejjgeakopgkeeokgpelddmlgddmnckmadbnbcinkcpndcgokbnolbepjblphbcajbjalaabfahbfaobmpechplchaddjpjdmpaeiphecmoeekffeomfgodgmnkgkobhioihhnphdogijkniolejklljjkcknijkfjal", 83593947))
                return;

            // This part runs only while GetOIMEnable is set.
            if (this.GetOIMEnable)
            {
                string Text = ProtocolUtilities.GetValueAfterPrefix(Lines, "m:");

                if (Text != "")
                {
                    // Any exception while loading or walking the XML is caught and ignored.
                    try
                    {
                        XmlDocument xd = new XmlDocument();
                        xd.LoadXml(Text);

                        XmlNodeList fe = xd.SelectNodes("//Message");
                        foreach (XmlNode xn in fe)
                        {
                            XmlNode MsgContent = xn.SelectSingleNode("//M");
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Maps a status to its three-letter protocol code, the reverse of ParseStatusCode; for
        /// example, msnAway gives "AWY", and "AWY" parses back to msnAway.
        /// </summary>
        private static string StatusToCode(MSNStatus status)
        {
            switch (status)
            {
                case MSNStatus.msnBeRightBack: return "BRB";
                case MSNStatus.msnAway: return "AWY";
                case MSNStatus.msnOnThePhone: return "PHN";
                case MSNStatus.msnOutLunch: return "LUN";
                case MSNStatus.msnIdle: return "IDL";
                case MSNStatus.msnAppearOffline: return "HDN";
                case MSNStatus.msnOnline: return "NLN";
                case MSNStatus.msnBusy: return "BSY";
                default: return "";
            }
        }

        /// <summary>
        /// Any code outside the eight listed, null included, reaches the throw instead of a default
        /// status.
        /// </summary>
        private static MSNStatus ParseStatusCode(string IMVALUE)
        {
            switch (IMVALUE)
            {
                case "HDN": return MSNStatus.msnAppearOffline;
                case "NLN": return MSNStatus.msnOnline;
                case "BSY": return MSNStatus.msnBusy;
                case "BRB": return MSNStatus.msnBeRightBack;
                case "PHN": return MSNStatus.msnOnThePhone;
                case "LUN": return MSNStatus.msnOutLunch;
                case "IDL": return MSNStatus.msnIdle;
                case "AWY": return MSNStatus.msnAway;
            }

            throw new Exception("当前状态未知");
        }

        /// <summary>
        /// Stops and removes sessions flagged as RubbishSession, then delivers, retries or drops
        /// each queued message, but only while Logined.
        /// </summary>
        private void FlushPendingMessages(object state)
        {
            try
            {
                // The three collections are locked in this fixed order for the whole pass, so no
                // other thread changes them in between.
                lock (chatSessions)
                {
                    lock (outgoingMessages)
                    {
                        lock (chatSessionsByBuddy)
                        {
                            if (Logined)
                            {
                                // Keys are collected first and removed after the loop, because
                                // removing entries while enumerating chatSessions would break the
                                // enumeration.
                                ArrayList kList = new ArrayList();

                                foreach (DictionaryEntry de in chatSessions)
                                {
                                    if ((de.Value as MSNChatSession).RubbishSession)
                                    {
                                        (de.Value as MSNChatSession).Stop();

                                        kList.Add(de.Key);
                                    }
                                }

                                foreach (object o in kList)
                                    chatSessions.Remove(o);

                                kList.Clear();

                                // Messages are only marked in kList during this indexed loop and
                                // are removed after it, so the indices stay valid.
                                for (int i = 0; i < outgoingMessages.Count; i++)
                                {
                                    TextMessage xBB = outgoingMessages[i] as TextMessage;

                                    // TryCount goes up once per session request. A message already
                                    // at 3 is dropped on this pass without being sent.
                                    if (xBB.TryCount >= 3)     //判断重试次数
                                    {
                                        kList.Add(xBB);

                                        continue;
                                    }

                                    bool Sended = false;

                                    //发送消息
                                    foreach (DictionaryEntry de in chatSessions)
                                    {
                                        MSNChatSession xC = de.Value as MSNChatSession;

                                        if (xC.ChatPartner != xBB.Buddy)
                                            continue;

                                        // A matching session marks the message as handled even
                                        // when that session has not started; the message then
                                        // stays queued unchanged for a later pass.
                                        Sended = true;

                                        if (xC.Started)
                                        {
                                            kList.Add(xBB);
                                            // Every started session whose partner matches gets the
                                            // message, so two such sessions would both send it.
                                            xC.SendMessage(xBB);
                                        }
                                    }

                                    if (Sended)
                                        continue;

                                    // A contact already waiting for a session is skipped, so only
                                    // one request is outstanding per contact and TryCount does not
                                    // rise while it waits.
                                    if (chatSessionsByBuddy.ContainsKey(xBB.Buddy))     //未标识好友不要发送
                                        continue;

                                    xBB.TryCount++;

                                    // Recording the contact here lets OpenChatSession pair the
                                    // server's reply with this contact.
                                    chatSessionsByBuddy.Add(xBB.Buddy, xBB.Buddy);
                                    this.socket.Send(Resources.StringTable.Decode("ieiaddpamdgbhanb", 980813808) + (this.transactionId++) + Resources.StringTable.Decode("ocmgofdhkekhcbbimaii", 1359375374));
                                }

                                foreach (object o in kList)
                                    outgoingMessages.Remove(o);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Any exception ends the rest of the pass and is reported through FireOnError with
                // its message only, and the lock statements release all three locks.
                this.FireOnError(this, x.Message);
            }
        }
        #endregion Handler Method
    }
}
