/*
 * Drives the notification-server side of login and presence. It sends the SSO handshake, passes
 * the server's policy to an external Passport authenticator and applies the returned fields,
 * sending the token back in a USR command. Each handler receives an NSMessage whose CmdValues hold
 * the command's tokens, and the handlers share the socket, the transactionId counter and
 * endpointId, with each sent command taking the next transactionId. A redirect replaces the socket
 * with a new one wired to the same event handlers. After login, presence is published as XML
 * wrapped in a PUT, and queued buddy requests are offered to a callback.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using Synoren.net;
using Synoren.IMLicense;

namespace Synoren.IM.MSN
{
    public partial class MSNClient : IMBase
    {
        // Called when MSN receives the server reply to the login steps
        private void HandleLoginResponse(NSMessage message)
        {
            // This branch needs at least three tokens; a reply that fails the check still reaches
            // the OK test further down.
            if (message.CmdValues.Count >= 3)
            {
                if ((string)message.CmdValues[1] == "SSO" && (string)message.CmdValues[2] == "S")
                {
                    // The token at index 4 is taken as the policy string handed to the
                    // authenticator.
                    string szPolicy = (string)message.CmdValues[4];
                    RaiseLog(this, "Trying to login to MSN...");
                    string[] cryptResult = null;
                    string error = "";
                    // Any exception from the authenticator is kept as text, so it is reported
                    // through FireOnError instead of leaving the message handler.
                    try
                    {
                        cryptResult = IMLicense.MSNP15.AuthenticatePassport50(LicenseServer, LicenseKey, LicensePassword, Account, Password, szPolicy);
                    }
                    catch (Exception e)
                    {
                        error = e.Message;
                    }
                    if (error != "")
                    {
                        FireOnError(this, "MSN Authentication failed: " + error);
                        return;
                    }
                    // A null or empty result does nothing more, and the session is not marked as
                    // logged in here.
                    if (cryptResult != null && cryptResult.Length > 0)
                    {
                        // If the first entry contains the marker from the decoder, that whole
                        // entry is reported as an error text and no fields are applied.
                        if (cryptResult[0].IndexOf(ResourceStrings.StringDecoder.Decode("", 992398136)) >= 0)
                        {
                            FireOnError(this, cryptResult[0]);
                        }
                        else
                        {
                            // Each entry is split at the first separator into a key and a value;
                            // for an entry of length 10 with the separator at index 3, the key is
                            // characters 0–2 and the value is characters 4–9.
                            foreach (string entry in cryptResult)
                            {
                                int i = entry.IndexOf(ResourceStrings.StringDecoder.Decode("", 1735297135));
                                string key = entry.Substring(0, i);
                                string value = entry.Substring(i + 1, entry.Length - i - 1);
                                if (key == ResourceStrings.StringDecoder.Decode("", 574075600))
                                {
                                    // This key carries the token that finishes SSO, so it is sent
                                    // straight back as USR … SSO S together with the endpoint id,
                                    // using up one transaction number.
                                    socket.Send("USR " + transactionId++ + " SSO S " + value + " " + endpointId + "\r\n");
                                }
                                else if (key == ResourceStrings.StringDecoder.Decode("", 127490266))
                                {
                                    friendlyName = value;
                                }
                                else if (key == ResourceStrings.StringDecoder.Decode("", 289579060))
                                {
                                    personalMessage2 = value;
                                }
                                else if (key == ResourceStrings.StringDecoder.Decode("", 944939577))
                                {
                                    displayName = value;
                                }
                                else if (key == ResourceStrings.StringDecoder.Decode("", 1141910618))
                                {
                                    ticketToken = value;
                                }
                                else if (key == ResourceStrings.StringDecoder.Decode("", 831346352))
                                {
                                    contactEmail = value;
                                }
                            }
                            RaiseLog(this, ResourceStrings.StringDecoder.Decode("", 1196263193));
                        }
                    }
                }
            }
            // This test runs separately from the SSO branch, so any reply whose second token is OK
            // marks the session logged in and raises the login event.
            if (message.CmdValues.Count >= 2 && (string)message.CmdValues[1] == "OK")
            {
                Logined = true;
                RaiseLogin(this, new EventArgs());
                RaiseLog(this, "MSN Login succeeded!");
            }
        }

        // Called when the server asks to start the SSO authentication
        private void SendSsoHandshake(NSMessage message)
        {
            socket.Send("USR " + transactionId++ + " 0x040C winnt 6.0.2 i386 MSNMSGR 15.4.3508.1109 msmsgs " + Account + " VmVyc2lvbjogMQ0KWGZyQ291bnQ6IDINCg==\r\nUSR 3 SSO I " + Account + ResourceStrings.StringDecoder.Decode("", 1339834361));
            RaiseLog(this, "Start authenticating...");
        }

        // Called when a connection to another server is needed
        private void ConnectToServer(NSMessage message)
        {
            int i = message.CmdValues.IndexOf("1");
            if (i < 0)
            {
                return;
            }
            string server, ip;
            string svrstr = (string)message.CmdValues[2];
            i = svrstr.IndexOf(":");
            server = svrstr.Substring(0, i);
            ip = svrstr.Substring(i + 1, svrstr.Length - i - 1);
            // The old connection is dropped before the new one is created, and the new socket gets
            // the same four handlers so that later replies reach the same code.
            if (socket != null)
            {
                socket.Disconnect();
            }
            socket = new SocketClient();
            socket.Connected += new ConnectEventHandler(socketOnConnect);
            socket.Disconnected += new DisconnectEventHandler(socketOnDisconnect);
            socket.ErrorOccurred += new ErrorHandler(socketOnError);
            socket.DataReceived += new DataReceiveEventHandler(socketOnDataReceive);
            IPEndPoint svr;
            IPAddress address;
            // A literal IP address is used as it is; otherwise DNS is queried and only the first
            // returned address is tried.
            if (!IPAddress.TryParse(server, out address)) // resolve the host name
            {
                IPHostEntry entry = Dns.GetHostEntry(server);
                svr = new IPEndPoint(entry.AddressList[0], Convert.ToInt32(ip));
            }
            else
            {
                svr = new IPEndPoint(address, Convert.ToInt32(ip));
            }
            socket.Connect(svr);
            RaiseLog(this, "Connected to SB!");
        }

        // Called when the own presence is confirmed or a buddy asks to add you
        private void HandleContactUpdate(NSMessage message)
        {
            string buddyhandle;
            bool accept;
            // A numeric first token equal to expectedMessageCode means the client's own presence
            // is confirmed, so the full profile is published and the queued requests are handled.
            if (commandValidator.IsNumeric((string)message.CmdValues[0]) && Convert.ToInt32(message.CmdValues[0]) == expectedMessageCode)
            {
                string xmlInfo = "<user><s n=\"PE\"><UserTileLocation></UserTileLocation><FriendlyName>" + Global.XmlEncode(authToken) + "</FriendlyName><PSM>" + Global.XmlEncode(personalMessage) + "</PSM><ColorScheme>-3</ColorScheme></s><s n=\"IM\"><Status>" + MSNStatusToString(Status) + "</Status><CurrentMedia></CurrentMedia></s><sep n=\"PE\"><VER>MSNMSGR:15.4.3508.1109</VER><TYP>1</TYP><Capabilities>100663296:1142538240</Capabilities></sep><sep n=\"PD\"><ClientType>1</ClientType><EpName>" + Global.XmlEncode(clientName) + "</EpName><Idle>false</Idle><State>" + MSNStatusToString(Status) + "</State></sep><sep n=\"IM\"><Capabilities>2952823072:2558662528</Capabilities></sep></user>";
                SendUserPayload(Account, xmlInfo);
                // Each queued handle starts out accepted, and the callback can refuse it by
                // setting accept to false; with no callback, every handle is added. The queue is
                // then cleared so that requests are not replayed.
                foreach (System.Collections.DictionaryEntry BuddyHandleString in pendingBuddies)
                {
                    buddyhandle = (string)BuddyHandleString.Value;
                    accept = true;
                    if (buddyAddYouRequestHandler != null)
                        buddyAddYouRequestHandler(this, buddyhandle, ref accept);
                    if (accept)
                    {
                        AddBuddy(buddyhandle);
                    }
                }
                pendingBuddies.Clear();
                return;
            }
            // Otherwise the message must carry a UTF-8 body that contains UBX; any other body is
            // ignored.
            if (message.InnerBody == null)
            {
                return;
            }
            string body = Encoding.UTF8.GetString(message.InnerBody, 0, message.InnerBody.Length);
            if (body.IndexOf("UBX") < 0)
            {
                return;
            }
            XmlDocument xd = new XmlDocument();
            // With XmlResolver set to null, the parser does not fetch external resources that the
            // body refers to.
            xd.XmlResolver = null;
            xd.LoadXml(body);
            XmlNode xn = xd.SelectSingleNode("user/s");
            // The handle is built from the n, l and via attributes of the first user/s node, so
            // n="1", l="name", via="v" gives "1:name;via=v".
            buddyhandle = xn.Attributes["n"].InnerText + ":" + xn.Attributes["l"].InnerText + ";via=" + xn.Attributes["via"].InnerText;
            // Buddies already in the list are skipped. Unlike the queued path, nothing is added
            // when no callback is set.
            if (BuddyList.ContainsKey(buddyhandle))
            {
                return;
            }
            if (buddyAddYouRequestHandler != null)
            {
                accept = true;
                buddyAddYouRequestHandler(this, buddyhandle, ref accept);
                if (accept)
                {
                    AddBuddy(buddyhandle);
                }
            }
        }

        // Called when a profile notification arrives
        private void HandleProfileMessage(NSMessage message)
        {
            // The body is split into lines on the decoder's separator, and the Uri header selects
            // the action. Only "/user" is handled: it stores Nickname and PSM, with carriage
            // returns removed, and then syncs contacts.
            string msgData = System.Text.Encoding.UTF8.GetString(message.InnerBody, 0, message.InnerBody.Length);

            string[] tmpstr = Global.SplitString(msgData, ResourceStrings.StringDecoder.Decode("", 124745663), true);
            string action = Global.getValueInStringList(tmpstr, "Uri: ");
            switch (action)
            {
                case "/user":
                    authToken = Global.getValueInStringList(tmpstr, "Nickname: ");
                    authToken2 = Global.getValueInStringList(tmpstr, "PSM: ").Replace("\r", "");
                    SyncContacts(ResourceStrings.StringDecoder.Decode("", 1860289215), ResourceStrings.StringDecoder.Decode("", 805667565));
                    break;
            }
        }

        // Converts a status to its protocol code
        public static string MSNStatusToString(MSNStatus status)
        {
            // Any value not listed returns an empty string.
            switch (status)
            {
                case MSNStatus.msnOutLunch:
                    return "BRB";
                case MSNStatus.msnIdle:
                    return "IDL";
                case MSNStatus.msnOnThePhone:
                    return "PHN";
                case MSNStatus.msnAppearOffline:
                    return "HDN";
                case MSNStatus.msnOnline:
                    return "NLN";
                case MSNStatus.msnBusy:
                    return "BSY";
                case MSNStatus.msnBeRightBack:
                    return "BRB";
                case MSNStatus.msnAway:
                    return "AWY";
            }
            return "";
        }

        /// <summary>
        /// Parses a three-letter code into MSNStatus; FLN and any unknown code both map to
        /// msnAppearOffline.
        /// </summary>
        public static MSNStatus StringtoMSNStatus(string str)
        {
            switch (str)
            {
                case "FLN":
                    return MSNStatus.msnAppearOffline;
                case "NLN":
                    return MSNStatus.msnOnline;
                case "BSY":
                    return MSNStatus.msnBusy;
                case "IDL":
                    return MSNStatus.msnIdle;
                case "BRB":
                    return MSNStatus.msnBeRightBack;
                case "PHN":
                    return MSNStatus.msnOnThePhone;
                case "LUN":
                    return MSNStatus.msnOutLunch;
                case "AWY":
                    return MSNStatus.msnAway;
            }
            return MSNStatus.msnAppearOffline;
        }

        // send a PUT to socket
        private void SendUserPayload(string buddyhandle, string info)
        {
            // Content-Length counts UTF-8 bytes, not characters, so names with non-ASCII text
            // still give the correct length; "é" is one character but two bytes.
            int infoLength = Encoding.UTF8.GetBytes(info).Length;
            // The block nests routing, reliability and publication headers, each group ending with
            // a blank line, before the XML itself.
            string header = "Routing: 1.0\r\nTo: 1:" + buddyhandle + "\r\nFrom: 1:" + Account + ";epid=" + endpointId + "\r\n\r\nReliability: 1.0\r\nStream: 1\r\nFlags: ACK\r\n\r\nPublication: 1.0\r\nUri: /user\r\nContent-Type: application/user+xml\r\nContent-Length: " + infoLength + "\r\n\r\n" + info;
            byte[] output = Encoding.UTF8.GetBytes(header);
            // The outer PUT line states the byte length of the whole inner block. That is why the
            // block is encoded once to measure it before the line is added, and encoded again for
            // sending.
            header = "PUT " + transactionId++ + ResourceStrings.StringDecoder.Decode("", 896901175) + output.Length + "\r\n" + header;
            output = Encoding.UTF8.GetBytes(header);
            socket.Send(output);
        }

        // Publishes the current status once logged in
        private void SendStatusUpdate(MSNStatus status)
        {
            // Nothing is sent before login has completed, and this update carries only the IM
            // status and endpoint fields, not the name or PSM.
            if (Logined)
            {
                string xmlInfo = "<user><s n=\"IM\"><Status>" + MSNStatusToString(currentStatus) + "</Status><CurrentMedia></CurrentMedia></s><sep n=\"PD\"><ClientType>1</ClientType><EpName>" + Global.XmlEncode(clientName) + "</EpName><Idle>false</Idle><State>" + MSNStatusToString(currentStatus) + "</State></sep><sep n=\"IM\"><Capabilities>2952823072:2558662528</Capabilities></sep></user>";
                SendUserPayload(Account, xmlInfo);
            }
        }
    }
}
