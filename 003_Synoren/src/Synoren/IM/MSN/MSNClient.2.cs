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
        private void DispatchMessage(MsnPacket packet)
        {
            switch (packet.x7a274f60ab25f2b9)
            {
                case "UBX":
                    this.ProcessUbxNotification(packet);
                    return;

                case "590":
                    this.HandleThrottleError(packet);
                    return;

                case "QNG":
                    this.ProcessMessageBody(packet);
                    return;

                case "FLN":
                    this.HandleEndpointRequest(packet);
                    return;

                case "NLN":
                    this.HandleBuddyOffline(packet);
                    return;

                case "ILF":
                    this.HandleChatRequest(packet);
                    return;

                case "ILN":
                    this.HandleBuddyPresence(packet);
                    return;

                case "BLP":
                    this.SendChallengeAnswer(packet);
                    return;

                case "MSG":
                    this.HandleOwnStatusChanged(packet);
                    return;

                case "OUT":
                    this.HandleBuddyStatusUpdate(packet);
                    return;

                case "UUN":
                    this.HandleAuthenticationReply(packet);
                    return;

                case "XFR":
                    this.SendClientVersion(packet);
                    return;

                case "VER":
                    this.SendUserInfo(packet);
                    return;

                case "CVR":
                    this.OpenChatSession(packet);
                    return;

                default:
                    return;
            }
        }

        private void ProcessUbxNotification(MsnPacket packet)
        {
            if (packet.xba0bb791ef863f2f == null)
            {
                return;
            }
            string passport = this.GetTextAfterSeparator((string)packet.x958db78efcc2c191[0]);
            string xmlStr = Encoding.UTF8.GetString(packet.xba0bb791ef863f2f, 0, packet.xba0bb791ef863f2f.Length);
            if (passport == Account)
            {
                this.MPOPList.Clear();
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(xmlStr);
                XmlNode node = document.SelectSingleNode("//PSM");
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

                XmlNodeList list = document.SelectNodes("//PrivateEndpointData");
                foreach (XmlNode node5 in list)
                {
                    MSNMPOP item = new MSNMPOP();
                    item.MachineId = node5.Attributes["Id"].InnerText;
                    XmlNode node6 = node5.SelectSingleNode("EpName");
                    if (node6 != null)
                    {
                        item.MachineName = ProtocolUtilities.UrlDecodeText(node6.InnerText, Encoding.UTF8);
                    }
                    XmlNode node7 = node5.SelectSingleNode("State");
                    if (node7 != null)
                    {
                        item.Status = this.ParseStatusCode(node7.InnerText);
                    }
                    this.MPOPList.Add(item.MachineId, item);
                }
                this.FireOnMPOP(this, new EventArgs());
            }
            else if (BuddyList.ContainsKey(passport) && (packet.xba0bb791ef863f2f != null))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(xmlStr);
                XmlNode node = document.SelectSingleNode("//PSM");
                if (node != null)
                {
                    MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                    buddy.PersonalMessage = ProtocolUtilities.UrlDecodeText(node.InnerText, Encoding.UTF8);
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

        private void HandleThrottleError(MsnPacket packet)
        {
            string sendSoap = System.Text.Encoding.UTF8.GetString(packet.xba0bb791ef863f2f, 0, packet.xba0bb791ef863f2f.Length);
            while (sendSoap.IndexOf("SenderThrottleLimitExceeded") >= 0)
            {
                this.FireOnError(this,
                  "SenderThrottleLimitExceeded: there need wait some minutes to try to send offline message again."
                  );
                break;
            }
        }

        private void HandleBuddyPresence(MsnPacket packet)
        {
            string passport = this.GetTextAfterSeparator((string)packet.x958db78efcc2c191[1]);
            if (passport == Account)
            {
                string nickname = ProtocolUtilities.Utf8ToUnicode((string)packet.x958db78efcc2c191[2]).Replace("]]>", "]]&gt;");
                if (nickname != displayName)
                {
                    displayName = nickname;
                    this.RaiseOnNicknameChanged(this, new EventArgs());
                }
            }
            if (BuddyList.ContainsKey(passport))
            {
                MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                buddy.Nickname = ProtocolUtilities.UrlDecodeText((string)packet.x958db78efcc2c191[2], Encoding.UTF8);
                buddy.Status = this.ParseStatusCode((string)packet.x958db78efcc2c191[0]);
                RaiseOnBuddyStatusChanged(this, buddy.Email);
                if (packet.x958db78efcc2c191.Count < 6) return;

                long l = Convert.ToInt64(packet.x958db78efcc2c191[4]);
                if ((l & 0xf0000000L) != 0L)
                {
                    buddy.MSNObjectStr = ProtocolUtilities.UrlDecodeText((string)packet.x958db78efcc2c191[5], Encoding.UTF8);
                }
            }
        }

        private void HandleBuddyStatusUpdate(MsnPacket packet)
        {
            string passport = this.GetTextAfterSeparator((string)packet.x958db78efcc2c191[1]);
            if (BuddyList.ContainsKey(passport))
            {
                MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                buddy.Nickname = ProtocolUtilities.UrlDecodeText((string)packet.x958db78efcc2c191[3], Encoding.UTF8);
                buddy.Status = this.ParseStatusCode((string)packet.x958db78efcc2c191[1]);
                RaiseOnBuddyStatusChanged(this, buddy.Email);
                if (packet.x958db78efcc2c191.Count < 7) return;

                long l = Convert.ToInt64(packet.x958db78efcc2c191[5]);
                if ((l & 0xf0000000L) != 0L)
                {
                    buddy.MSNObjectStr = ProtocolUtilities.UrlDecodeText((string)packet.x958db78efcc2c191[6], Encoding.UTF8);
                }
            }
        }

        private void HandleBuddyOffline(MsnPacket packet)
        {
            string passport = this.GetTextAfterSeparator((string)packet.x958db78efcc2c191[0]);
            if (BuddyList.ContainsKey(passport))
            {
                MSNBuddy buddy = (MSNBuddy)BuddyList[passport];
                buddy.Status = MSNStatus.msnAppearOffline;
                RaiseOnBuddyStatusChanged(this, buddy.Email);
            }
        }

        private void HandleOwnStatusChanged(MsnPacket packet)
        {
            this.currentStatus = ParseStatusCode((string)packet.x958db78efcc2c191[1]);
            RaiseOnStatusChanged(this, new EventArgs());
        }

        private void SendChallengeAnswer(MsnPacket packet)
        {
            string challengeInfo = imService.CreateChallengeResponse(LicenseUser, LicensePassword, Resources.StringTable._d574bb1a8f3e9cbc("", 1093801252), Resources.StringTable._d574bb1a8f3e9cbc("", 2020812405), (string)packet.x958db78efcc2c191[1]);
            object[] objArray = new object[4];
            objArray[0] = Resources.StringTable._d574bb1a8f3e9cbc("", 309572237);
            objArray[1] = transactionId++;
            objArray[2] = Resources.StringTable._d574bb1a8f3e9cbc("", 806669267);
            objArray[3] = challengeInfo;
            string sendSoap = string.Concat(objArray);
            socket.Send(sendSoap);
        }

        private void HandleAuthenticationReply(MsnPacket packet)
        {
            string passportTicket;
            int num;
            if (packet.x958db78efcc2c191.Count >= 3)
            {
                if (((string)packet.x958db78efcc2c191[1] == Resources.StringTable._d574bb1a8f3e9cbc("", 481329862))
                    && ((string)packet.x958db78efcc2c191[2] == Resources.StringTable._d574bb1a8f3e9cbc("", 1798065701)))
                {
                    passportTicket = (string)packet.x958db78efcc2c191[4];
                    RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 589479261));
                    string[] recvSoap;
                    num = 0;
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
                            if (num >= 5)
                            {
                                throw exception;
                            }
                            num++;
                        }
                    }
                    if (recvSoap[0].IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("", 1321008856)) >= 0)
                    {
                        FireOnError(this, recvSoap[0]);
                        return;
                    }
                    string str3;
                    string str4;
                    int num3;
                    for (num3 = 0; num3 < recvSoap.Length; num3++)
                    {
                        str3 = recvSoap[num3];
                        int index = str3.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("", 568627296));
                        str4 = str3.Substring(0, index);
                        if (str4 == Resources.StringTable._d574bb1a8f3e9cbc("", 2055321852))
                        {
                            socket.Send(string.Concat(new object[] { Resources.StringTable._d574bb1a8f3e9cbc("", 1768710917), this.transactionId++, Resources.StringTable._d574bb1a8f3e9cbc("", 568255928), str3.Substring(index + 1, str3.Length - index - 1), Resources.StringTable._d574bb1a8f3e9cbc("", 1136391029), authCookie, Resources.StringTable._d574bb1a8f3e9cbc("", 1461620566) }));
                        }
                        else if (str4 == Resources.StringTable._d574bb1a8f3e9cbc("", 1985790609))
                        {
                            loginTicket = str3.Substring(index + 1, str3.Length - index - 1);
                        }
                        else if (str4 == Resources.StringTable._d574bb1a8f3e9cbc("", 1054734556))
                        {
                            displayName2 = str3.Substring(index + 1, str3.Length - index - 1);
                        }
                        else if (str4 == Resources.StringTable._d574bb1a8f3e9cbc("", 409811557))
                        {
                            contactsUrl = str3.Substring(index + 1, str3.Length - index - 1);
                        }
                        else if (str4 == Resources.StringTable._d574bb1a8f3e9cbc("", 538416726))
                        {
                            AuthTicket = str3.Substring(index + 1, str3.Length - index - 1);
                        }
                        else if (str4 == "StorageToken")
                        {
                            storageToken = str3.Substring(index + 1, str3.Length - index - 1);
                        }
                    }
                    RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 2098750109));
                    return;
                }
            }
            if (packet.x958db78efcc2c191.Count >= 2)
            {
                if ((string)packet.x958db78efcc2c191[1] == Resources.StringTable._d574bb1a8f3e9cbc("", 806074620))
                {
                    Logined = true;
                    RaiseOnLogin(this, new EventArgs());
                    RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 555871946));
                }
            }
        }

        private void SendClientVersion(MsnPacket packet)
        {
            socket.Send(string.Concat(new object[] { Resources.StringTable._d574bb1a8f3e9cbc("", 1817677146), transactionId++, " 0x0409 winnt 5.1 i386 MSNMSGR 14.0.8089.0726 msmsgs ", Account, Resources.StringTable._d574bb1a8f3e9cbc("", 586013599) }));
            RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 1054993249));
        }

        private void SendUserInfo(MsnPacket packet)
        {
            socket.Send(string.Concat(new object[] { Resources.StringTable._d574bb1a8f3e9cbc("", 58113379), transactionId++, Resources.StringTable._d574bb1a8f3e9cbc("", 99098571), Account, Resources.StringTable._d574bb1a8f3e9cbc("", 1093269052) }));
            RaiseOnLog(this, Resources.StringTable._d574bb1a8f3e9cbc("", 992398136));
        }

        private void HandleChatRequest(MsnPacket packet)
        {
            MSNChatSession chatSession = new MSNChatSession(this);
            chatSession.Session = (string)packet.x958db78efcc2c191[0];
            chatSession.ChatPartner = (string)packet.x958db78efcc2c191[4];
            chatSession.Mode = MSNChatSessionMode.mcsmBuddyRequestYou;
            chatSession.CKI = (string)packet.x958db78efcc2c191[3];
            string sendSoap = (string)packet.x958db78efcc2c191[1];
            {
                int index = sendSoap.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("", 1196263193));
                string startType = sendSoap.Substring(0, index);
                string server = sendSoap.Substring(index + 1, sendSoap.Length - index - 1);
                chatSession.Host = startType;
                chatSession.Port = server;
                chatSession.Start();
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
