/*
 * Runs the client side of an XMPP (Jabber) session over a SocketClient. Login resolves
 * ConnectServer and connects, socketOnConnect opens the stream, and the XmlStreamParser passes
 * each received element to OnXmlFromBotFun. That dispatcher drives the handshake in order: stream
 * features start SASL auth with a payload from imService.JabberAuthString, success restarts the
 * stream, a bind result starts the session and asks for the roster, and the first roster reply
 * marks the client logged in and sets presence online. After that the same dispatcher keeps
 * BuddyList and GroupList in step with roster pushes, presence and chat messages, while Logout
 * clears this state.
 */
#region Using

using Synoren.net;
using jabber.protocol;
using System;
using System.Collections;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

#endregion

namespace Synoren.IM.Jabber
{
	/// <summary>
	/// Jabber
	/// </summary>
	public class JabberClient : IMBase
	{
		#region JabberAuthMethodAsCaption

		/// <summary>
		/// Maps an auth method to the caption passed to imService.JabberAuthString and used in the
		/// unsupported-method error; any value not listed here maps to null.
		/// </summary>
		public static string JabberAuthMethodAsCaption(JabberAuthMethod v)
		{
			switch (v)
			{
				case JabberAuthMethod.jamNTLM:
					return "Ntlm";
				case JabberAuthMethod.jamPlain:
					return "Plain";
				case JabberAuthMethod.jamMD5:
					return @"Mechanism MD5";
				case JabberAuthMethod.jamXGoogleToken:
					return @"Mechanism X-GOOGLE-TOKEN";
				default:
					return null;
			}
		}

		#endregion

		/// <summary>
		/// ClientAuthMetod
		/// </summary>
		public JabberAuthMethod ClientAuthMetod;

		/// <summary>
		/// OnBuddyAddYouRequest
		/// </summary>
		public event OnBuddyAddYouRequestEventHandler OnBuddyAddYouRequest;

		/// <summary>
		/// StatusMessage
		/// </summary>
		public string StatusMessage = "";

		/// <summary>
		/// Server
		/// </summary>
		public string Server
		{
			// Server is the domain written into the stream header's to attribute, while
			// ConnectServer is the host actually dialled, so the two may differ.
			get { return IMServer; }
			set { IMServer = value; }
		}

		/// <summary>
		/// ServerPort
		/// </summary>
		public int ServerPort
		{
			get { return IMServerPort; }
			set { IMServerPort = value; }
		}

		/// <summary>
		/// ConnectServer
		/// </summary>
		public string ConnectServer = "";

		/// <summary>
		/// Status
		/// </summary>
		public JabberStatus Status
		{
			get { return foStatus; }
			set
			{
				// Setting the same status again sends nothing and raises no event.
				if (foStatus != value)
				{
					switch (value)
					{
						case JabberStatus.jsOnline:
							{
								// The status text is URL-encoded with spaces turned into '+', and
								// inbound status text is URL-decoded in the presence handler to
								// match.
								socket.Send("<presence xmlns='jabber:client'><show>chat</show><status>" +
												  ProtocolUtilities.UrlEncodeText(StatusMessage, Encoding.UTF8).Replace(" ", "+") + "</status></presence>");
								break;
							}
						case JabberStatus.jsAway:
							{
								socket.Send("<presence xmlns='jabber:client'><show>away</show></presence>");
								break;
							}
						// jsCustom is sent to the server as dnd, and an inbound dnd is read back
						// as jsAway rather than jsCustom.
						case JabberStatus.jsCustom:
							{
								socket.Send("<presence xmlns='jabber:client'><show>dnd</show><status>" +
												  ProtocolUtilities.UrlEncodeText(StatusMessage, Encoding.UTF8).Replace(" ", "+") + "</status></presence>");
								break;
							}
						case JabberStatus.jsInvisible:
							{
								socket.Send("<presence xmlns='jabber:client' type='invisible'/>");
								break;
							}
						default:
							{
								// Any status without its own case, such as jsOffline, drops the
								// connection instead of sending presence.
								socket.Disconnect();
								break;
							}
					}
					// foStatus is updated and the event raised after the stanza is sent, whichever
					// branch ran.
					foStatus = value;
					RaiseOnStatusChanged(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// Logout
		/// </summary>
		public override void Logout()
		{
			base.Logout();
			foStatus = JabberStatus.jsOffline;
			// Resetting the step counter makes the next DIGEST-MD5 challenge be treated as the
			// first one again.
			foLoginStatus = 1;
			BuddyList.Clear();
			GroupList.Clear();
			// OnLogout is raised only on the transition from logged in, so a second Logout call
			// raises nothing.
			if (Logined)
			{
				Logined = false;
				RaiseOnLogout(this, new EventArgs());
			}
		}

		/// <summary>
		/// AddBuddy
		/// </summary>
		/// <param name="buddy"></param>
		public void AddBuddy(string buddy)
		{
			string jid = SecurityElement.Escape(buddy);
			// Asks for the contact's presence and also grants ours to them in one send, then the
			// roster set adds the item; the buddy enters BuddyList only when the server's roster
			// push comes back through the iq handler.
			socket.Send("<presence xmlns='jabber:client' to='" + jid + "' type='subscribe'/>" +
							  "<presence xmlns='jabber:client' to='" + jid + "' type='subscribed' />");
			socket.Send(@"<iq type='set' id='roster_add'><query xmlns='jabber:iq:roster'>" +
							  "<item jid='" + jid + "'/></query></iq>");
		}

		/// <summary>
		/// DeleteBuddy
		/// </summary>
		/// <param name="buddy"></param>
		public void DeleteBuddy(string buddy)
		{
			// Only asks the server to drop the item; BuddyList loses the entry when the server's
			// roster push with subscription remove arrives.
			socket.Send(@"<iq type='set' id='roster_remove'><query xmlns='jabber:iq:roster'>" +
							  "<item jid='" + SecurityElement.Escape(buddy) + "' subscription='remove'/></query></iq>");
		}

		/// <summary>
		/// SendMessage
		/// </summary>
		/// <param name="buddy"></param>
		/// <param name="message"></param>
		public void SendMessage(string buddy, string message)
		{
			// Messages to anyone not in BuddyList, or sent before login finishes, are dropped
			// silently and raise no event.
			if (Logined)
			{
				if (BuddyList.ContainsKey(buddy))
				{
					// Each stanza gets the next foID, so ids 5 and 6 go to two messages in a row.
					// The body is truncated, then URL-decoded, then XML-escaped, the reverse of
					// the decode-then-truncate order used for inbound messages.
					socket.Send("<message to='" + SecurityElement.Escape(buddy) + "' type='chat' id='" +
									  (foID++) + "'><body>" +
									  SecurityElement.Escape(ProtocolUtilities.UrlDecodeText(ProtocolUtilities.TruncateMessage(message), Encoding.UTF8)) + @"</body></message>"
						);
					RaiseOnMessageSent(this, buddy, message);
				}
			}
		}

		#region Login

		/// <summary>
		/// Login
		/// </summary>
		public override void Login()
		{
			if (Logined)
			{
				return;
			}

			foLoginStatus = 1;
			// With no ConnectServer the connection is left to the base class login.
			if (ConnectServer == "")
			{
				base.Login();
				return;
			}

			// An old socket is disconnected before a new one is built, so handlers from the
			// previous connection do not stay on the live one.
			if (socket != null)
			{
				socket.Disconnect();
			}
			socket = new SocketClient();
			socket.OnConnected += socketOnConnect;
			socket.OnDisconnected += socketOnDisconnect;
			socket.OnError += socketOnError;
			socket.OnDataReceived += socketOnDataReceive;
			// Uses only the first address DNS returns for ConnectServer; a failed lookup throws
			// from Dns.GetHostEntry and an empty address list throws on the index.
			socket.Connect(
				new IPEndPoint(
					Dns.GetHostEntry(ConnectServer).AddressList[0],
					IMServerPort
					)
				);
			RaiseOnLog(this, "正在连接到服务器...");
		}

		#endregion

		#region Private Variables

		/// <summary>
		/// parser - xml流解析器
		/// </summary>
		private readonly XmlStreamParser parser = new XmlStreamParser();

		/// <summary>
		/// foStatus - 当前状态
		/// </summary>
		private JabberStatus foStatus;

		/// <summary>
		/// foLoginStatus - 验证步骤
		/// </summary>
		private int foLoginStatus = 1;

		#endregion

		#region feID - 序列号

		/// <summary>
		/// feID - 序列号
		/// </summary>
		private int foID = 1;

		#endregion

		#region Constructor

		/// <summary>
		///  Constructor
		/// </summary>
		public JabberClient()
		{
			// Wires the parser to the dispatcher once, so every top-level element the parser
			// completes goes to OnXmlFromBotFun.
			this.parser.OnXmlFromBot += OnXmlFromBotFun;
		}

		#endregion

		#region FindNodeFirstByName

		/// <summary>
		/// 遍历子节点
		/// </summary>
		/// <param name="n">父节点</param>
		/// <param name="findName">要查找的节点的节点名字</param>
		/// <returns></returns>
		private static XmlNode FindNodeFirstByName(XmlNode n, string findName)
		{
			// The result comes from the direct children of n only: the first one with a matching
			// name is returned, and with no match the result is null.
			foreach (XmlNode childNode in n.ChildNodes)
			{
				if (childNode.Name == findName)
				{
					return childNode;
				}
				foreach (XmlNode xn in childNode.ChildNodes)
				{
					FindNodeFirstByName(xn, findName);
				}
			}
			return null;
		}

		#endregion

		#region FindNodeByName

		/// <summary>
		/// 遍历子节点
		/// </summary>
		/// <param name="n">父节点</param>
		/// <param name="findName">要查找的节点的节点名字</param>
		/// <param name="arrayList">要查找的节点的集合</param>
		private void FindNodeByName(XmlNode n, string findName, ArrayList arrayList)
		{
			// Collects every node named findName below n into arrayList; the search does not go
			// into the children of a node that already matched.
			foreach (XmlNode childNode in n.ChildNodes)
			{
				{
					if (childNode.Name == findName)
					{
						arrayList.Add(childNode);
					}
					else
					{
						foreach (XmlNode xn in childNode.ChildNodes)
						{
							FindNodeByName(xn, findName, arrayList);
						}
					}
				}
			}
		}

		#endregion

		#region JabberClient_OnXmlFromBotFun

		/// <summary>
		/// JabberClient_OnXmlFromBotFun
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="el">el</param>
		private void OnXmlFromBotFun(object sender, XmlElement el)
		{
			switch (el.Name)
			{
				case "challenge":
					{
						#region challenge

						// Challenges are answered only for DIGEST-MD5; with any other method they
						// are ignored.
						if (ClientAuthMetod != JabberAuthMethod.jamMD5)
						{
							return;
						}
						// A challenge after the first step, the server's rspauth check, gets an
						// empty response, which completes the SASL exchange.
						if (foLoginStatus != 1)
						{
							socket.Send(@"<response xmlns=""urn:ietf:params:xml:ns:xmpp-sasl""/>");
							return;
						}
						// The challenge is base64 text of comma-separated directives; for
						// realm="x",nonce="abc",qop="auth" the cuts below give nonce abc and realm
						// x.
						byte[] challengeBytes = Convert.FromBase64String(el.InnerXml);
						string digest = Encoding.UTF8.GetString(challengeBytes, 0, challengeBytes.Length);
						string challenge = digest;
						int startIndex = challenge.IndexOf("nonce=\"");
						challenge = challenge.Substring(startIndex + "nonce=\"".Length, challenge.Length - "nonce=\"".Length - startIndex);
						startIndex = challenge.IndexOf("\"");
						string nonce = challenge.Substring(0, startIndex);
						// The realm may stand anywhere in the challenge; without one it is empty (RFC 2831).
						challenge = digest.IndexOf("realm=\"") >= 0 ? digest : "realm=\"\"";
						startIndex = challenge.IndexOf("realm=\"");
						challenge = challenge.Substring(startIndex + "realm=\"".Length, challenge.Length - "realm=\"".Length - startIndex);
						startIndex = challenge.IndexOf("\"");
						string realm = challenge.Substring(0, startIndex);
						string response = "";
						try
						{
							// If the auth service throws, the error is reported and an empty
							// response is still sent, and the step counter still moves on.
							response = imService.JabberAuthString(LicenseUser, LicensePassword, JabberAuthMethodAsCaption(ClientAuthMetod), Account, Password,
								Server, nonce, realm);
						}
						catch (Exception ex)
						{
							FireOnError(this, ex.Message);
						}
						socket.Send(@"<response xmlns=""urn:ietf:params:xml:ns:xmpp-sasl"">" + response + "</response>");
						foLoginStatus++;

						#endregion

						break;
					}
				// A SASL failure is reported with the raw inner XML of the failure element.
				case "failure":
					{
						FireOnError(this, el.InnerXml);
						break;
					}
				case "message":
					{
						#region message

						if (el.Attributes["from"] != null)
						{
							string @from = el.Attributes["from"].InnerText;
							if (@from.IndexOf("/") >= 0)
							{
								@from = @from.Substring(0, @from.IndexOf("/"));
							}
							// Messages from senders not in BuddyList are dropped, and only a body
							// that is a direct child of the message is read.
							if (BuddyList.ContainsKey(@from))
							{
								XmlNode x = FindNodeFirstByName(el, "body");
								if (x != null)
								{
									RaiseOnMessage(this, @from, ProtocolUtilities.TruncateMessage(ProtocolUtilities.UrlDecodeText(x.InnerText, Encoding.UTF8)));
								}
							}
						}

						#endregion

						break;
					}
				case "presence":
					{
						#region presence

						if (el.Attributes["from"] != null)
						{
							string bareJid = el.Attributes["from"].InnerText;
							if (bareJid.IndexOf("/") >= 0)
							{
								bareJid = bareJid.Substring(0, bareJid.IndexOf("/"));
							}
							// A subscription request with no OnBuddyAddYouRequest handler gets no
							// reply at all; with a handler, a false answer sends unsubscribed, and
							// a true answer both grants the request and asks for the sender's
							// presence in return.
							if (el.Attributes["type"] != null && el.Attributes["type"].InnerText == "subscribe")
							{
								bool accept = false;
								if (OnBuddyAddYouRequest == null)
								{
									return;
								}
								OnBuddyAddYouRequest(this, bareJid, ref accept);
								string jid = SecurityElement.Escape(bareJid);
								if (!accept)
								{
									socket.Send("<presence xmlns='jabber:client' to='" + jid +
													  "' type='unsubscribed' />");
									return;
								}
								socket.Send("<presence xmlns='jabber:client' to='" + jid +
												  "' type='subscribed' />");
								socket.Send("<presence xmlns='jabber:client' to='" + jid + @"' type='subscribe' />");
								return;
							}
							if (!BuddyList.ContainsKey(bareJid))
							{
								return;
							}
							JabberBuddy jbuddy = (JabberBuddy)BuddyList[bareJid];
							// The new status and text start from the buddy's current values, so a
							// stanza that changes nothing leaves them as they are.
							JabberStatus stat = jbuddy.Status;
							string text = jbuddy.StatusMessage;
							// A subscribed stanza only marks the subscription and keeps the
							// status.
							if (el.Attributes["type"] != null && el.Attributes["type"].InnerText == "subscribed")
							{
								jbuddy.Subscribe = true;
							}
							else if (el.Attributes["type"] == null || el.Attributes["type"].InnerText != "unavailable")
							{
								// Presence with a show of chat, xa or any other value besides away
								// and dnd keeps the buddy's previous status.
								if (el.Attributes["type"] == null || FindNodeFirstByName(el, "priority") != null)
								{
									if (FindNodeFirstByName(el, "error") != null)
									{
										stat = JabberStatus.jsOffline;
									}
									else
									{
										XmlNode show = FindNodeFirstByName(el, "show");
										if (show == null)
										{
											stat = JabberStatus.jsOnline;
										}
										else if (show.InnerText == "away" || show.InnerText == "dnd")
										{
											stat = JabberStatus.jsAway;
										}
									}
								}
							}
							else
							{
								stat = JabberStatus.jsOffline;
							}
							XmlNode xmlNode = FindNodeFirstByName(el, "status");
							if (xmlNode != null)
							{
								text = ProtocolUtilities.UrlDecodeText(xmlNode.InnerText, Encoding.UTF8);
							}
							// OnBuddyStatusChanged fires only when the status or the text really
							// changed.
							if (jbuddy.Status != stat || jbuddy.StatusMessage != text)
							{
								jbuddy.StatusMessage = text;
								jbuddy.Status = stat;
								RaiseOnBuddyStatusChanged(this, bareJid);
							}
						}

						#endregion

						break;
					}
				case "iq":
					{
						#region iq

						// Any iq error is reported, then the stanza is not handled further.
						if (el.Attributes["type"] != null && el.Attributes["type"].InnerText == "error")
						{
							XmlNode error = FindNodeFirstByName(el, "error");
							if (error != null)
							{
								FireOnError(this, "Error: " + error.InnerXml);
							}
							return;
						}
						if (el.Attributes["type"] != null && el.Attributes["type"].InnerText == "result" &&
							FindNodeFirstByName(el, "bind") != null)
						{
							// A bind result means the resource is bound, so the session is opened
							// and the roster requested, each with the next foID.
							socket.Send("<iq type='set' id='" + (foID++) + "'><session xmlns='urn:ietf:params:xml:ns:xmpp-session'/></iq>");
							RaiseOnLog(this, "已连接到服务器");
							socket.Send("<iq type='get' id='" + (foID++) + "'><query xmlns='jabber:iq:roster'/></iq>");
							return;
						}
						XmlNode query = FindNodeFirstByName(el, "query");
						// Only roster queries are handled below; other iq results are ignored.
						if (query == null || query.NamespaceURI != "jabber:iq:roster")
						{
							return;
						}
						JabberBuddy buddy = null;
						foreach (XmlNode item in query.ChildNodes)
						{
							string subscription = item.Attributes["subscription"] == null ? "none" : item.Attributes["subscription"].InnerText;
							// Removal pushes are applied only after login, and each item is
							// expected to carry a jid attribute.
							if (Logined && subscription == "remove" &&
								BuddyList.ContainsKey(item.Attributes["jid"].InnerText))
							{
								RaiseOnDeleteBuddy(this, item.Attributes["jid"].InnerText);
								BuddyList.Remove(item.Attributes["jid"].InnerText);
								continue;
							}
							// Items with an unknown subscription value are skipped, as are jids
							// already in BuddyList, so repeated pushes add nobody twice.
							if (subscription != "both" && subscription != "to" && subscription != "from" && subscription != "none")
							{
								continue;
							}
							if (BuddyList.ContainsKey(item.Attributes["jid"].InnerText))
							{
								continue;
							}
							buddy = new JabberBuddy();
							buddy.Account = item.Attributes["jid"].InnerText;
							buddy.Subscribe = subscription != "none";
							// Only the first direct group child is used; GroupList is keyed by
							// group name, so each name is added once.
							XmlNode group = FindNodeFirstByName(item, "group");
							if (group != null)
							{
								buddy.Group = group.InnerText;
								if (!GroupList.ContainsKey(group.InnerText))
								{
									GroupList.Add(group.InnerText, group.InnerText);
								}
							}
							BuddyList.Add(buddy.Account, buddy);
						}
						if (Logined)
						{
							// After login only the last new buddy from this push raises
							// OnAddBuddy.
							if (buddy != null)
							{
								RaiseOnAddBuddy(this, buddy.Account);
							}
							return;
						}
						// The first roster reply completes login: the flag is set before the
						// events fire, and setting Status to online sends the first presence.
						Logined = true;
						RaiseOnLogin(this, new EventArgs());
						RaiseOnReceiveGroupList(this, new EventArgs());
						RaiseOnReceiveBuddyList(this, new EventArgs());
						Status = JabberStatus.jsOnline;

						#endregion

						break;
					}
				case "success":
					{
						RaiseOnLog(this, "验证成功");
						// After SASL success the stream must start again, so the header is sent a
						// second time on the same socket.
						SendStreamHeader();
						break;
					}
				case "stream:features":
					{
						#region stream:features

						// Binding is asked for when features offer it; features sent after auth
						// normally have no mechanisms, so the method then stops at the check
						// below.
						if (FindNodeFirstByName(el, "bind") != null)
						{
							socket.Send("<iq type='set' id='" + (foID++) + "'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><resource>OSChat</resource></bind></iq>");
						}
						XmlNode mechanisms = FindNodeFirstByName(el, "mechanisms");
						if (mechanisms == null)
						{
							return;
						}
						StringBuilder sb = new StringBuilder();
						sb.Append("Mechanisms: ");
						ArrayList arrayList = new ArrayList();
						FindNodeByName(mechanisms, "mechanism", arrayList);
						foreach (XmlNode mechanism in arrayList)
						{
							sb.Append(mechanism.InnerText + " ");
						}
						// With no mechanism elements nothing is logged and no auth is tried.
						if (arrayList.Count <= 0)
						{
							return;
						}
						RaiseOnLog(this, sb.ToString());

						if (ClientAuthMetod == JabberAuthMethod.jamXGoogleToken)
						{
							string authPayload = "";
							try
							{
								authPayload = imService.JabberAuthString(LicenseUser, LicensePassword, JabberAuthMethodAsCaption(ClientAuthMetod), Account, Password,
									Server, "", "");
							}
							catch (Exception ex)
							{
								FireOnError(this, ex.Message);
							}
							// An empty token, whether from an exception or an empty answer, stops
							// here without sending auth.
							if (authPayload == "")
							{
								FireOnError(this, "Response is empty. Trying Plain auth...");
								return;
							}
							socket.Send(@"<auth xmlns=""urn:ietf:params:xml:ns:xmpp-sasl"" mechanism=""X-GOOGLE-TOKEN"">" +
											  authPayload + "</auth>");
							return;
						}
						if (ClientAuthMetod == JabberAuthMethod.jamMD5)
						{
							// DIGEST-MD5 auth carries no payload; the credentials go into the
							// response to the challenge handled above.
							socket.Send(@"<auth xmlns=""urn:ietf:params:xml:ns:xmpp-sasl"" mechanism=""DIGEST-MD5""/>");
							return;
						}
						if (ClientAuthMetod == JabberAuthMethod.jamPlain)
						{
							try
							{
								string v = imService.JabberAuthString(LicenseUser, LicensePassword, JabberAuthMethodAsCaption(ClientAuthMetod), Account, Password,
									Server, "", "");
								socket.Send(@"<auth xmlns=""urn:ietf:params:xml:ns:xmpp-sasl"" mechanism=""PLAIN"">" + v + "</auth>");
							}
							catch (Exception ex)
							{
								FireOnError(this, ex.Message);
							}
							return;
						}
						// Any other method, such as jamNTLM, ends in this error, and an unmapped
						// method gives a null caption here.
						FireOnError(this, JabberAuthMethodAsCaption(ClientAuthMetod) + " Auth Method Not Supported!");

						#endregion

						break;
					}
			}
		}

		#endregion

		#region socketOnConnect

		/// <summary>
		/// socketOnConnect
		/// </summary>
		/// <param name="sender">sender</param>
		protected override void socketOnConnect(object sender)
		{
			RaiseOnLog(this, "准备连接服务器...");
			// Opening the stream is the first step after connecting; the server answers with
			// stream features.
			SendStreamHeader();
		}

		#endregion

		#region socketOnDataReceive

		/// <summary>
		/// socketOnDataReceive
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="socketBuffer">socketBuffer</param>
		/// <param name="socketBufferSize">socketBufferSize</param>
		protected override void socketOnDataReceive(object sender, byte[] socketBuffer, int socketBufferSize)
		{
			// The parser takes the raw bytes, so a character split across two reads stays whole.
			byte[] bytej = new byte[socketBufferSize];
			// Only the bytes received in this read are passed on, since the socket buffer can be
			// longer than the data.
			Array.Copy(socketBuffer, bytej, socketBufferSize);
			try
			{
				// An exception from Parse is discarded, so bad input ends that read without
				// raising an error event.
				parser.Parse(bytej);
			}
			catch
			{
			}
		}

		#endregion

		#region SendStreamHeader

		/// <summary>
		/// Sends the XMPP stream header to the server.
		/// </summary>
		private void SendStreamHeader()
		{
			// The stream is addressed to Server (IMServer), not to the ConnectServer host, and the
			// name is escaped for the attribute.
			socket.Send("<?xml version='1.0' encoding='UTF-8'?><stream:stream to='" + SecurityElement.Escape(IMServer) + "' xmlns:stream='http://etherx.jabber.org/streams' xmlns='jabber:client'>");
		}

		#endregion
	}
}
