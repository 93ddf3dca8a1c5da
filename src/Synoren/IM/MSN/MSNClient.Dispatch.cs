/*
 * Handles commands that arrive on the notification connection. One switch picks the handler by the
 * command text or numeric code. Each handler updates the client's state: own nickname, personal
 * message and status, entries in BuddyList, MPOPList and chatSessions. It then raises the matching
 * event. Handlers that reply write straight to socket and post-increment transactionId, so every
 * outgoing command carries a new id. Login runs across several handlers: SendClientVersion answers
 * VER, SendUserInfo answers CVR, and HandleAuthenticationReply runs passport authentication and
 * later marks the client logged in.
 */
using System;
using System.Text;
using System.Collections;
using System.Threading;
using System.Xml;
using System.Drawing.Imaging;

using Synoren;
using Synoren.net;

namespace Synoren.IM.MSN
{
	public partial class MSNClient: IMBase
	{
        /// <summary>
        /// Matching is exact and case-sensitive. Each case returns right after its handler, so a
        /// packet reaches at most one handler. Any command not listed falls to default and is
        /// dropped without an event or a log entry.
        /// </summary>
        private void DispatchMessage(MsnCommandMessage packet)
        {
            switch (packet.Command)
            {
                case "UBX":
                    this.ProcessUbxNotification(packet);
                    return;

                case "590":
                    this.HandleThrottleError(packet);
                    return;

                case "MSG":
                    this.ProcessMessageBody(packet);
                    return;

                case "ADL":
                    this.HandleEndpointRequest(packet);
                    return;

                case "FLN":
                    this.HandleBuddyOffline(packet);
                    return;

                case "RNG":
                    this.HandleChatRequest(packet);
                    return;

                case "NLN":
                    this.HandleBuddyPresence(packet);
                    return;

                case "CHL":
                    this.SendChallengeAnswer(packet);
                    return;

                case "CHG":
                    this.HandleOwnStatusChanged(packet);
                    return;

                case "ILN":
                    this.HandleBuddyStatusUpdate(packet);
                    return;

                case "USR":
                    this.HandleAuthenticationReply(packet);
                    return;

                case "VER":
                    this.SendClientVersion(packet);
                    return;

                case "CVR":
                    this.SendUserInfo(packet);
                    return;

                case "XFR":
                    this.OpenChatSession(packet);
                    return;

                default:
                    return;
            }
        }

        /// <summary>
        /// A packet without a body is ignored. The passport in parameter 0 picks one of two paths.
        /// For the own account, the endpoint list is rebuilt and the personal message and friendly
        /// name are refreshed. For a known buddy, its personal message and current media are
        /// updated. A passport that is neither is ignored.
        /// </summary>
        private void ProcessUbxNotification(MsnCommandMessage packet)
        {
            if (packet.InnerBody == null)
            {
                return;
            }
            string passport = this.GetTextAfterSeparator((string)packet.Parameters[0]);
            string xmlStr = Encoding.UTF8.GetString(packet.InnerBody, 0, packet.InnerBody.Length);
            if (passport == Account)
            {
                // The list is emptied before the XML is parsed, so endpoints missing from the new
                // body disappear. If LoadXml throws on a malformed body, the list is left empty.
                this.MPOPList.Clear();
                XmlDocument document = new XmlDocument();
                // With no resolver, external DTDs or entities named in the body are not fetched
                // while loading.
                document.XmlResolver = null;
                document.LoadXml(xmlStr);
                XmlNode node = document.SelectSingleNode("//PSM");
                // The node text is XML-decoded and then converted from UTF-8. The event fires only
                // when the result differs from the stored value, so an unchanged message raises
                // nothing.
                if ((node != null) && (ownPersonalMessage != ProtocolUtilities.Utf8ToUnicode(ProtocolUtilities.XmlDecode(node.InnerText))))
                {
                    ownPersonalMessage = ProtocolUtilities.Utf8ToUnicode(ProtocolUtilities.XmlDecode(node.InnerText));
                    this.FireOnPersonalMessageChanged(this, new EventArgs());
                }
                XmlNode node2 = document.SelectSingleNode("//FriendlyName");
                if ((node2 != null) && (displayName != ProtocolUtilities.Utf8ToUnicode(ProtocolUtilities.XmlDecode(node2.InnerText))))
                {
                    displayName = ProtocolUtilities.Utf8ToUnicode(ProtocolUtilities.XmlDecode(node2.InnerText));
                    this.RaiseOnNicknameChanged(this, new EventArgs());
                }

                // Each PrivateEndpointData element becomes one entry keyed by its Id attribute.
                // EpName and State are optional, and fields stay at their defaults when those
                // children are absent.
                XmlNodeList list = document.SelectNodes("//PrivateEndpointData");
                foreach (XmlNode node5 in list)
                {
                    MSNMPOP item = new MSNMPOP();
                    // The Id attribute is required. Without it the attribute indexer returns null
                    // and reading InnerText throws.
                    item.MachineId = node5.Attributes["Id"].InnerText;
                    XmlNode node6 = node5.SelectSingleNode("EpName");
                    if (node6 != null)
                    {
                        item.MachineName = ProtocolUtilities.UrlDecodeText(node6.InnerText, Encoding.UTF8);
                    }
                    XmlNode node7 = node5.SelectSingleNode("State");
                    if (node7 != null)
                    {
                        item.Status = ParseStatusCode(node7.InnerText);
                    }
                    this.MPOPList.Add(item.MachineId, item);
                }
                // Raised after every rebuild, even when the body listed no endpoints and MPOPList
                // is empty.
                this.FireOnMPOP(this, new EventArgs());
            }
            else if (BuddyList.ContainsKey(passport) && (packet.InnerBody != null))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(xmlStr);
                XmlNode node = document.SelectSingleNode("//PSM");
                if (node != null)
                {
                    MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                    // Buddy text is URL-decoded, unlike the own account's text, which is
                    // XML-decoded and UTF-8 converted.
                    buddy.PersonalMessage = ProtocolUtilities.UrlDecodeText(node.InnerText, Encoding.UTF8);
                    // When both PSM and CurrentMedia are present, the status event fires twice for
                    // the same buddy.
                    RaiseOnBuddyStatusChanged(this, buddy.Email);
                }
                XmlNode node2 = document.SelectSingleNode("//CurrentMedia");
                if (node2 != null)
                {
                    MSNBuddy buddy2 = (MSNBuddy)BuddyList[passport];
                    buddy2.CurrentMedia = ProtocolUtilities.UrlDecodeText(node2.InnerText, Encoding.UTF8);
                    RaiseOnBuddyStatusChanged(this, buddy2.Email);
                }
            }
        }

        /// <summary>
        /// GetString needs a non-null body. The loop body ends in break, so it runs at most once
        /// and reports a single error when the throttle marker appears anywhere in the text.
        /// </summary>
        private void HandleThrottleError(MsnCommandMessage packet)
        {
            string sendSoap = System.Text.Encoding.UTF8.GetString(packet.InnerBody, 0, packet.InnerBody.Length);
            while (sendSoap.IndexOf("SenderThrottleLimitExceeded") >= 0)
            {
                this.FireOnError(this,
                  "SenderThrottleLimitExceeded: there need wait some minutes to try to send offline message again."
                  );
                break;
            }
        }

        /// <summary>
        /// NLN layout as read here: status in parameter 0, passport in 1, nickname in 2, flags in
        /// 4, object in 5. When the own account is also in BuddyList, both blocks run, because the
        /// second is not an else.
        /// </summary>
        private void HandleBuddyPresence(MsnCommandMessage packet)
        {
            string passport = this.GetTextAfterSeparator((string)packet.Parameters[1]);
            if (passport == Account)
            {
                // Any "]]>" becomes "]]&gt;", so the stored name holds no CDATA terminator. The
                // comparison uses this escaped form.
                string nickname = ProtocolUtilities.Utf8ToUnicode((string)packet.Parameters[2]).Replace("]]>", "]]&gt;");
                if (nickname != displayName)
                {
                    displayName = nickname;
                    this.RaiseOnNicknameChanged(this, new EventArgs());
                }
            }
            if (BuddyList.ContainsKey(passport))
            {
                MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                buddy.Nickname = ProtocolUtilities.UrlDecodeText((string)packet.Parameters[2], Encoding.UTF8);
                buddy.Status = ParseStatusCode((string)packet.Parameters[0]);
                RaiseOnBuddyStatusChanged(this, buddy.Email);
                // Parameters 4 and 5 exist only when there are at least six. Shorter packets still
                // update nickname and status.
                if (packet.Parameters.Count < 6) return;

                long l = Convert.ToInt64(packet.Parameters[4]);
                // The mask tests the top four bits of the flags value. Flags 0x50000000 give a
                // nonzero result and the object string is stored. Flags 0x0000002C give zero and
                // the previous MSNObjectStr is kept.
                if ((l & 0xf0000000L) != 0L)
                {
                    buddy.MSNObjectStr = ProtocolUtilities.UrlDecodeText((string)packet.Parameters[5], Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// The same fields as NLN, each one position later: status 1, passport 2, nickname 3, flags
        /// 5, object 6. At least seven parameters are needed for the object. There is no
        /// own-account branch here.
        /// </summary>
        private void HandleBuddyStatusUpdate(MsnCommandMessage packet)
        {
            string passport = this.GetTextAfterSeparator((string)packet.Parameters[2]);
            if (BuddyList.ContainsKey(passport))
            {
                MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                buddy.Nickname = ProtocolUtilities.UrlDecodeText((string)packet.Parameters[3], Encoding.UTF8);
                buddy.Status = ParseStatusCode((string)packet.Parameters[1]);
                RaiseOnBuddyStatusChanged(this, buddy.Email);
                if (packet.Parameters.Count < 7) return;

                long l = Convert.ToInt64(packet.Parameters[5]);
                if ((l & 0xf0000000L) != 0L)
                {
                    buddy.MSNObjectStr = ProtocolUtilities.UrlDecodeText((string)packet.Parameters[6], Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Parameter 0 holds the passport. An unknown passport is ignored, and a known buddy is set
        /// to msnAppearOffline.
        /// </summary>
        private void HandleBuddyOffline(MsnCommandMessage packet)
        {
            string passport = this.GetTextAfterSeparator((string)packet.Parameters[0]);
            if (BuddyList.ContainsKey(passport))
            {
                MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                buddy.Status = MSNStatus.msnAppearOffline;
                RaiseOnBuddyStatusChanged(this, buddy.Email);
            }
        }

        /// <summary>
        /// The status event is raised even when parameter 1 maps to the status already held.
        /// </summary>
        private void HandleOwnStatusChanged(MsnCommandMessage packet)
        {
            this.currentStatus = ParseStatusCode((string)packet.Parameters[1]);
            RaiseOnStatusChanged(this, new EventArgs());
        }

        /// <summary>
        /// The answer combines the license credentials, two fixed string-table values and the
        /// server's challenge from parameter 1. It is sent with the next transaction id.
        /// </summary>
        private void SendChallengeAnswer(MsnCommandMessage packet)
        {
            string challengeInfo = imService.CreateChallengeResponse(LicenseUser, LicensePassword, Resources.StringTable._d574bb1a8f3e9cbc("", 1093801252), Resources.StringTable._d574bb1a8f3e9cbc("", 2020812405), (string)packet.Parameters[1]);
            socket.Send(Resources.StringTable._d574bb1a8f3e9cbc("", 309572237) + transactionId++ + Resources.StringTable._d574bb1a8f3e9cbc("", 806669267) + challengeInfo);
        }

        /// <summary>
        /// USR comes in two shapes. With three or more parameters whose parameters 1 and 2 match
        /// fixed values, passport authentication runs using the ticket in parameter 4. Otherwise,
        /// parameter 1 matching a different fixed value completes login and sets Logined.
        /// </summary>
        private void HandleAuthenticationReply(MsnCommandMessage packet)
        {
            string passportTicket;
            int retries;
            if (packet.Parameters.Count >= 3)
            {
                if (((string)packet.Parameters[1] == Resources.StringTable._d574bb1a8f3e9cbc("", 481329862))
                    && ((string)packet.Parameters[2] == Resources.StringTable._d574bb1a8f3e9cbc("", 1798065701)))
                {
                    passportTicket = (string)packet.Parameters[4];
                    RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 589479261));
                    string[] recvSoap;
                    retries = 0;
                    // Only TrustFailure is retried, and any other WebException is rethrown at
                    // once. retries climbs 0 to 5 across failures, so the sixth failed attempt
                    // finds retries at 5 and throws. That gives at most six calls.
                    while (true)
                    {
                        try
                        {
                            recvSoap = imService.AuthenticatePassport50(LicenseUser, LicensePassword, Account, Password, passportTicket);
                            break;
                        }
                        catch (System.Net.WebException exception)
                        {
                            if (exception.Status != System.Net.WebExceptionStatus.TrustFailure)
                            {
                                throw exception;
                            }
                            if (retries >= 5)
                            {
                                throw exception;
                            }
                            retries++;
                        }
                    }
                    // The first entry is checked for an error marker. If the marker is found, the
                    // entry is reported and no tokens are stored.
                    if (recvSoap[0].IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("", 1321008856)) >= 0)
                    {
                        FireOnError(this, recvSoap[0]);
                        return;
                    }
                    string field;
                    string key;
                    int i;
                    // Each entry is a key, a separator, then a value. The key ends at the first
                    // separator and the value is all that follows, so values may contain the
                    // separator. For a 15-character entry with the separator at index 12, the
                    // value is Substring(13, 2). An entry with no separator makes IndexOf return
                    // -1, and Substring then throws.
                    for (i = 0; i < recvSoap.Length; i++)
                    {
                        field = recvSoap[i];
                        int index = field.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("", 568627296));
                        key = field.Substring(0, index);
                        if (key == Resources.StringTable._d574bb1a8f3e9cbc("", 2055321852))
                        {
                            // Only this key causes an immediate send, carrying its value and
                            // authCookie with the next transaction id. The other keys are only
                            // stored in fields.
                            socket.Send(string.Concat(new object[] { Resources.StringTable._d574bb1a8f3e9cbc("", 1768710917), this.transactionId++, Resources.StringTable._d574bb1a8f3e9cbc("", 568255928), field.Substring(index + 1, field.Length - index - 1), Resources.StringTable._d574bb1a8f3e9cbc("", 1136391029), authCookie, Resources.StringTable._d574bb1a8f3e9cbc("", 1461620566) }));
                        }
                        else if (key == Resources.StringTable._d574bb1a8f3e9cbc("", 1985790609))
                        {
                            loginTicket = field.Substring(index + 1, field.Length - index - 1);
                        }
                        else if (key == Resources.StringTable._d574bb1a8f3e9cbc("", 1054734556))
                        {
                            displayName2 = field.Substring(index + 1, field.Length - index - 1);
                        }
                        else if (key == Resources.StringTable._d574bb1a8f3e9cbc("", 409811557))
                        {
                            contactsUrl = field.Substring(index + 1, field.Length - index - 1);
                        }
                        else if (key == Resources.StringTable._d574bb1a8f3e9cbc("", 538416726))
                        {
                            AuthTicket = field.Substring(index + 1, field.Length - index - 1);
                        }
                        else if (key == "StorageToken")
                        {
                            storageToken = field.Substring(index + 1, field.Length - index - 1);
                        }
                    }
                    RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 2098750109));
                    return;
                }
            }
            // Also reached when three or more parameters did not match the authentication pair.
            if (packet.Parameters.Count >= 2)
            {
                if ((string)packet.Parameters[1] == Resources.StringTable._d574bb1a8f3e9cbc("", 806074620))
                {
                    Logined = true;
                    RaiseOnLogin(this, new EventArgs());
                    RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 555871946));
                }
            }
        }

        private void SendClientVersion(MsnCommandMessage packet)
        {
            // The client identification after the transaction id is a fixed literal, including
            // locale 0x0409, followed by the account.
            socket.Send(string.Concat(new object[] { Resources.StringTable._d574bb1a8f3e9cbc("", 1817677146), transactionId++, " 0x0409 winnt 5.1 i386 MSNMSGR 14.0.8089.0726 msmsgs ", Account, Resources.StringTable._d574bb1a8f3e9cbc("", 586013599) }));
            RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 1054993249));
        }

        private void SendUserInfo(MsnCommandMessage packet)
        {
            socket.Send(string.Concat(new object[] { Resources.StringTable._d574bb1a8f3e9cbc("", 58113379), transactionId++, Resources.StringTable._d574bb1a8f3e9cbc("", 99098571), Account, Resources.StringTable._d574bb1a8f3e9cbc("", 1093269052) }));
            RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 992398136));
        }

        /// <summary>
        /// RNG is an invitation from a buddy. Parameter 0 is the session id, 1 is host and port
        /// joined by a separator, 3 is CKI and 4 is the partner. The session is started before it
        /// is stored.
        /// </summary>
        private void HandleChatRequest(MsnCommandMessage packet)
        {
            MSNChatSession chatSession = new MSNChatSession(this);
            chatSession.Session = (string)packet.Parameters[0];
            chatSession.ChatPartner = (string)packet.Parameters[4];
            chatSession.Mode = MSNChatSessionMode.mcsmBuddyRequestYou;
            chatSession.CKI = (string)packet.Parameters[3];
            string sendSoap = (string)packet.Parameters[1];
            {
                // The split is at the first separator: text before it becomes Host and the rest
                // becomes Port. With no separator, IndexOf returns -1 and Substring throws before
                // Start runs.
                int index = sendSoap.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("", 1196263193));
                string startType = sendSoap.Substring(0, index);
                string server = sendSoap.Substring(index + 1, sendSoap.Length - index - 1);
                chatSession.Host = startType;
                chatSession.Port = server;
                chatSession.Start();
                // The table is locked for the Add, so other code that locks the same table never
                // sees it mid-update. The finally block releases the lock even if Add throws.
                Monitor.Enter((Hashtable)this.chatSessions);
                try
                {
                    this.chatSessions.Add(chatSession.Session, chatSession);
                }
                finally
                {
                    Monitor.Exit((Hashtable)this.chatSessions);
                }
            }
        }
    }
}
