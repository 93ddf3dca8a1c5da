/*
 * Implements an XMPP (Jabber) client on top of IMBase. Login resolves the server to an IPv4
 * address and connects a SecureSocket asynchronously, and OnConnect then sends the stream header
 * through SendSessionInit. Every outgoing stanza goes through ClientSendMsg, whose OnSend callback
 * starts the receive loop once per connection, and OnReceive passes incoming bytes to a
 * JabberProtocol parser. The parser raises streamParser_OnStreamElement, which drives
 * authentication, roster loading, messages, typing notices and presence, and sets Logined when the
 * first roster result arrives. Stanzas are built from LanguageHelper fragments around escaped
 * values, ID numbers the stanzas and auth_id counts challenge rounds.
 */
using System;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Security;
using System.Text;

using Org.Mentalis.Security.Ssl;



namespace Synoren.IM.Jabber
{
	/// <summary>
	/// JabberClient Root Class
	/// </summary>
	public class JabberClient : IMBase
	{
		#region Public Fields
		/// <summary>
		/// OnBuddyAddYouRequest Delegate
		/// </summary>
		public delegate void OnBuddyAddYouRequestEventHandler(JabberClient jabberClient, string buddyAccount, ref bool accept);

		/// <summary>
		/// OnBuddy Event Handle Delegate
		/// </summary>
		public delegate void OnBuddyEventHandle(JabberClient jabberClient, string buddyAccount);
		
		/// <summary>
		/// Backing field for Status. Logout writes it directly so that no presence is sent and no
		/// StatusChanged event is raised while the connection is going down.
		/// </summary>
		private JabberStatus m_Status;
		/// <summary>
		/// Auth Method to Use
		/// </summary>
		public JabberAuthMethod ClientAuthMetod;
		/// <summary>
		/// Current Status Message
		/// </summary>
		public string StatusMessage = "";
		/// <summary>
		/// Server to Connect to
		/// </summary>
		public string ConnectServer = "";
		#endregion

		#region Events
		/// <summary>
		/// Raised for an incoming subscription request. The handler sets accept by ref, and if no
		/// handler is attached the request gets no reply at all.
		/// </summary>
		public event OnBuddyAddYouRequestEventHandler OnBuddyAddYouRequest;
		/// <summary>
		/// Raised when a message from a known buddy has no body but carries a composing element,
		/// with or without a prefix.
		/// </summary>
		public event OnBuddyEventHandle OnBuddyTyping;
		public event OnBuddyEventHandle OnBuddyTypingPaused;
		#endregion

		/// <summary>
		/// Creates the client and hooks up the stream parser
		/// </summary>
		public JabberClient()
		{
			// The field initializer that creates streamParser runs before this constructor body,
			// so the parser already exists when the handler is attached.
			this.streamParser.OnStreamElement += new jabber.protocol.XmlElementHandler(this.streamParser_OnStreamElement);
		}

		#region Public Property
		/// <summary>
		/// Server to Connect to
		/// </summary>
		public string Server
		{
			// Backed by IMServer in the base class. SendSessionInit names this host in the stream
			// header even when ConnectServer sends the TCP connection to another host.
			get { return IMServer; }
			set { IMServer = value; }
		}

		/// <summary>
		/// Server Port to Connect to
		/// </summary>
		public int ServerPort
		{
			// The same port is used whether Server or ConnectServer is resolved.
			get { return IMServerPort; }
			set { IMServerPort = value; }
		}

		/// <summary>
		/// Status of Account
		/// </summary>
		public JabberStatus Status
		{
			get
			{ return m_Status; }
			set
			{
				// Only a real change sends anything, so setting the same value twice sends one
				// stanza and raises StatusChanged once.
				if (m_Status != value) 
				{
					switch (value) 
					{
						case JabberStatus.jsAway:   //away
							this.ClientSendMsg(string.Intern(LanguageHelper.l_01170));
							break;
						case JabberStatus.jsCustom:   //custom message
							// StatusMessage is URL-encoded as UTF-8, and one fragment in it is
							// replaced before it goes into the stanza. The presence handler
							// URL-decodes incoming status text, which mirrors this step.
							this.ClientSendMsg(string.Intern(LanguageHelper.l_01171) + Global.UrlEncode(StatusMessage, Encoding.UTF8).Replace(string.Intern(LanguageHelper.l_01172), string.Intern(LanguageHelper.l_01173)) + string.Intern(LanguageHelper.l_01174));
							break;
						case JabberStatus.jsInvisible: //invisible
							this.ClientSendMsg(string.Intern(LanguageHelper.l_01175));
							break;
						case JabberStatus.jsOnline: //online
							this.ClientSendMsg(string.Intern(LanguageHelper.l_01176) + Global.UrlEncode(StatusMessage, Encoding.UTF8).Replace(string.Intern(LanguageHelper.l_01177), string.Intern(LanguageHelper.l_01178)) + string.Intern(LanguageHelper.l_01179));
							break;
						// Any other value, including jsOffline, sends no presence and closes
						// socket, which is a different member from the secureSocket used for every
						// send.
						default:
							//change to offline
							socket.Close();
							break;
					}
					// The stored status is updated only after the stanza has been queued, and
					// listeners are told last.
					m_Status = value;
					this.RaiseStatusChanged(this, new EventArgs());
				}
			}
		}
		#endregion

			#region Public Method
		/// <summary>
		///  convert AuthMethod as Caption string
		/// </summary>
		/// <param name="v">Auth Method</param>
		/// <returns>Caption String</returns>
		public static string JabberAuthMethodAsCaption(JabberAuthMethod v)
		{
			// The caption is passed to JabberAuthString as the method name. An unlisted value
			// returns null, and the stream handler then concatenates that null into its error
			// text.
			switch (v) 
			{
				case JabberAuthMethod.jamNTLM: return string.Intern(LanguageHelper.l_01180);
				case JabberAuthMethod.jamPlain: return string.Intern(LanguageHelper.l_01181);
				case JabberAuthMethod.jamMD5: return string.Intern(LanguageHelper.l_01182);
				case JabberAuthMethod.jamXGoogleToken: return string.Intern(LanguageHelper.l_01183);
				default: return null;
			}
		}

		/// <summary>
		/// Logout IM Server
		/// </summary>
		public override void Logout()
		{
			// The base logout runs first. The TLS socket is then closed only if Login ever created
			// one.
			base.Logout();

			if (secureSocket != null)
			{
				secureSocket.Close();
			}
			
			m_Status = JabberStatus.jsOffline;

			// Resetting the counter makes the next MD5 challenge count as the first round again.
			auth_id = 1;
			
			BuddyList.Clear();
			GroupList.Clear();

			// The Logout event fires only after a completed login, so a second call to Logout does
			// not raise it again.
			if (Logined) 
			{
				Logined = false;
				this.RaiseLogout(this, new EventArgs());
			}
		}

		/// <summary>
		/// add buddy to the group
		/// </summary>
		/// <param name="buddy">buddy</param>
		public void AddBuddy(string buddy)
		{	
			// Escaping keeps XML special characters in the account from breaking the stanza. The
			// escaped value is used twice in the first stanza and once in the second.
			string escapedBuddy = SecurityElement.Escape(buddy);
			// Two stanzas are sent in this order. The buddy enters BuddyList, and the AddBuddy
			// event fires, only when the server later pushes a roster item that the iq handler
			// accepts.
			this.ClientSendMsg(string.Intern(LanguageHelper.l_01184) + escapedBuddy + string.Intern(LanguageHelper.l_01185) + escapedBuddy + string.Intern(LanguageHelper.l_01186));
			
			this.ClientSendMsg(string.Intern(LanguageHelper.l_01187) + escapedBuddy + string.Intern(LanguageHelper.l_01188));
		}

		/// <summary>
		/// delete buddy
		/// </summary>
		/// <param name="buddy">buddy</param>
		public void DeleteBuddy(string buddy)
		{
			// BuddyList is left unchanged here. The entry is removed when the iq handler receives
			// a remove item for a known account.
			this.ClientSendMsg(string.Intern(LanguageHelper.l_01189) + SecurityElement.Escape(buddy) + string.Intern(LanguageHelper.l_01190));
		}

		
		/// <summary>
		/// Send Keep Alive to IM Server
		/// </summary>
		public void SendKeepAlive()
		{
			// ID++ sends the current value and then increments it. For example, with ID at 5 the
			// stanza carries 5 and the next stanza gets 6.
			if (!Logined) return;
			this.ClientSendMsg(string.Intern(LanguageHelper.l_01191) + (ID++) + string.Intern(LanguageHelper.l_01192));
		}

		/// <summary>
		/// Send a Message to a Buddy
		/// </summary>
		/// <param name="buddy">Buddys Account</param>
		/// <param name="message">Message to Send</param>
		public void SendMessage(string buddy, string message)
		{
			if (!Logined) return;
			// BuddyList keys are lowercased when they are added, so a mixed-case account does not
			// match and the message is dropped without an error.
			if (!BuddyList.ContainsKey(buddy)) return;

			// The body goes through MessageCheckRegister, then UnicodeToUtf8, then XML encoding.
			// The receive side applies Utf8ToUnicode and then MessageCheckRegister. MessageSent is
			// raised once the send has started, not when it completes.
			this.ClientSendMsg(string.Intern(LanguageHelper.l_01193) + SecurityElement.Escape(buddy) + string.Intern(LanguageHelper.l_01194) + ID++ + string.Intern(LanguageHelper.l_01195) + Global.XmlEncode(Global.UnicodeToUtf8(Global.MessageCheckRegister(message))) + string.Intern(LanguageHelper.l_01196));
			this.RaiseMessageSent(this, buddy, message);
		}

		/// <summary>
		/// send typing mesage
		/// </summary>
		public void SendTypingMessage(string buddy)
		{
			if (!Logined) return;
			
			if (BuddyList.ContainsKey(buddy)) 
			{
				// The chat-state element is a literal appended after the stanza id. Unknown
				// accounts are skipped without an error.
				this.ClientSendMsg(string.Intern(LanguageHelper.l_01197) + SecurityElement.Escape(buddy) + string.Intern(LanguageHelper.l_01198) + (ID++) + "\"><composing xmlns=\"http://jabber.org/protocol/chatstates\"/></message>");
			}
		}

		/// <summary>
		/// send typing paused mesage
		/// </summary>
		public void SendTypingPausedMessage(string buddy)
		{
			if (!Logined) return;

			if (BuddyList.ContainsKey(buddy)) 
			{
				this.ClientSendMsg(string.Intern(LanguageHelper.l_01199) + SecurityElement.Escape(buddy) + string.Intern(LanguageHelper.l_01200) + (ID++) + "\"><paused xmlns=\"http://jabber.org/protocol/chatstates\"/></message>");
			}
		}
		
		#endregion // end Public Method

		#region Abstract Method Override
		/// <summary>
		/// Login Server
		/// </summary>
		public override void Login()
		{
			// Has no effect while logged in. Each attempt creates a new SecureSocket.
			if (!Logined) 
			{
				secureSocket = new SecureSocket(AddressFamily.InterNetwork,
					SocketType.Stream, ProtocolType.Tcp);
				
				auth_id = 1;
				// A null buffer tells OnSend to start the receive loop after the first send
				// completes on this connection.
				socketBuffer = null;
				
				IPEndPoint ipep;
				// An empty ConnectServer means Server is resolved. If DNS returns no IPv4 address,
				// Array.Find yields null, the IPEndPoint constructor throws, and the exception
				// reaches the caller of Login.
				if (ConnectServer=="") 
				{
					ipep = new IPEndPoint(Array.Find(Dns.GetHostEntry(Server).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), ServerPort);
				}
				else 
				{
					ipep = new IPEndPoint(Array.Find(Dns.GetHostEntry(ConnectServer).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), ServerPort);
				}
				// Returns at once. The connection is finished in OnConnect on a callback thread.
				secureSocket.BeginConnect(ipep,new AsyncCallback(this.OnConnect), null);
			}
		}
		#endregion

		#region Private Method
		/// <summary>
		/// A value of 1 means the next MD5 challenge is the first round. After the digest reply it
		/// becomes 2, and later challenges get the fixed response instead.
		/// </summary>
		private int auth_id = 1;
		/// <summary>
		/// Shared stanza id counter. Neither Login nor Logout resets it.
		/// </summary>
		private int ID = 1;
		private SecureSocket secureSocket;
		/// <summary>
		/// Stays null until the first send completes, and after that the same 4096-byte array is
		/// reused for every read.
		/// </summary>
		private byte[] socketBuffer;

		/// <summary>
		/// If EndConnect fails, the error is reported and the method still continues, so
		/// SendSessionInit is tried anyway and a send failure is reported on its own.
		/// </summary>
		private void OnConnect(IAsyncResult ar)
		{			
			this.RaiseLog(this, "Connecting to Server");

			try 
			{
				//confirm the socket connection
				secureSocket.EndConnect(ar);
			}
			catch
			{
				this.FireOnError(this, "Failed connection to " + Server);
			}
			// Send the Session initial packet that lets the jabber server know who we are.
			try
			{
				SendSessionInit();

			}
			catch
			{
				this.FireOnError(this, "unable to send data");
			}

		}

		private void OnSend(IAsyncResult ar)
		{
			try 
			{
				// Each BeginSend from ClientSendMsg completes here, and a failure is reported
				// without stopping the client.
				secureSocket.EndSend(ar);
			}
			catch 
			{
				this.FireOnError(this, "unable to send data");
			}

			string msg = Encoding.UTF8.GetString(secureSocket.SentBuffer);
			
			try 
			{
				// Enter the receiving loop once, after the first send; OnReceive keeps it going.
				if(socketBuffer == null)
				{
					// An element longer than 4096 bytes arrives over several reads, and each read
					// is passed to the parser as a separate chunk.
					socketBuffer = new Byte[4096];
					secureSocket.BeginReceive(socketBuffer, 0, socketBuffer.Length, 
						SocketFlags.None, new AsyncCallback(this.OnReceive), null);
				}
			}
			catch 
			{
			}
		}
		private void OnReceive(IAsyncResult ar)
		{
			try
			{
				int bytesRead = secureSocket.EndReceive(ar);
				// The decoded text has NUL characters trimmed from both ends. It is used only for
				// the TLS checks below, while the parser receives the raw bytes.
				string xmlLine = Encoding.UTF8.GetString(socketBuffer, 0, bytesRead).Trim(new char[]{'\0'});

				// A zero-byte read means the peer closed the connection. The loop then ends with
				// no further BeginReceive and no error.
				if(bytesRead > 0)
				{
					if(xmlLine.Length > 0)
					{
						// tls negotiation
						if(Server == "chat.facebook.com"
							&& xmlLine.IndexOf("<proceed xmlns=")>=0) 
						{
							// When the server agrees to STARTTLS for that one hard-coded host, the
							// existing socket is switched to TLS 1.0 in place. The stream header
							// must then be sent again over the encrypted channel.
							SecurityOptions options = new SecurityOptions(SecureProtocol.Tls1);
							secureSocket.ChangeSecurityProtocol(options);
							
							this.SendSessionInit();
						}
						else if(Server == "chat.facebook.com"
							&& xmlLine.IndexOf("<starttls xmlns=")>=0) 
						{
							this.ClientSendMsg("");
						}
						else
						{
							try
							{
								// Only the bytes of this read are parsed. Parser exceptions are
								// swallowed so that the receive loop keeps running.
								this.streamParser.Parse(socketBuffer, 0, bytesRead); // process xmlline
							}
							catch
							{
							}
						}
					}
				
					// wait for a response from the server again
					secureSocket.BeginReceive(socketBuffer, 0, socketBuffer.Length,
						SocketFlags.None, new AsyncCallback(this.OnReceive), null);
				}
			}
			catch
			{
				// Any other receive failure is reported and ends the loop, because no new
				// BeginReceive is issued.
				this.FireOnError(this, "OnReceive: unable to receive data");
			}
		}
		
		#region message send via socket
		private void ClientSendMsg(string msg)
		{
			// Each call starts its own asynchronous send, and the calls are not serialized against
			// each other.
			byte[] sendBuffer = Encoding.UTF8.GetBytes(msg);
			this.secureSocket.BeginSend(sendBuffer, 0, sendBuffer.Length, SocketFlags.None, new AsyncCallback(this.OnSend), null);
		}
		#endregion

		/// <summary>
		/// Data arriving through the base class path is decoded and re-encoded as UTF-8 before
		/// parsing. During the round trip, invalid byte sequences become U+FFFD replacement
		/// characters.
		/// </summary>
		protected override void socketOnDataReceive(object sender, byte[] socketBuffer, int socketBufferSize)
		{
			string receivedString = Encoding.UTF8.GetString(socketBuffer, 0, socketBufferSize);
			byte[] convertedBuffer = Encoding.UTF8.GetBytes(receivedString);
			try
			{
				this.streamParser.Parse(convertedBuffer);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Created by a field initializer, so it exists before the constructor attaches the element
		/// handler.
		/// </summary>
		private jabber.protocol.JabberProtocol streamParser = new jabber.protocol.JabberProtocol();

		/// <summary>
		/// Depth-first search that returns the first match, and the top node itself is never
		/// compared. Under each child, the grandchildren and their subtrees are checked before the
		/// child. For example, with r containing x, which contains x id=2, the inner x is returned.
		/// </summary>
		private static XmlNode SearchXmlNode(XmlNode topNode, string sElement)
		{
			foreach(XmlNode node in topNode.ChildNodes)
			{
				foreach(XmlNode childNode in node.ChildNodes)
				{
					XmlNode found = childNode.Name == sElement ? childNode : SearchXmlNode(childNode, sElement);
					if(found != null)
					{
						return found;
					}
				}

				if(node.Name == sElement)
				{
					return node;
				}
			}

			return null;
		}

		/// <summary>
		/// Appends matches to the list in document order. A matching node is added without
		/// searching its subtree, so matches nested inside a match are not collected.
		/// </summary>
		private void SearchXmlNodes(XmlNode topNode, string sElement, ArrayList toArraList)
		{
			foreach(XmlNode node in topNode.ChildNodes)
			{
				if(node.Name == sElement)
				{
					toArraList.Add(node);
					continue;
				}

				foreach(XmlNode childNode in node.ChildNodes)
				{
					SearchXmlNodes(childNode, sElement, toArraList);
				}
			}
		}
		
		private void streamParser_OnStreamElement(object sender, System.Xml.XmlElement e)
		{
			#region stream type logic

			string msgTemp;

			// Dispatches on the element name. Anything unrecognized falls through to the default
			// case.
			switch(e.Name)
			{
				#region stream

				case "stream:stream":
				{
					// If this element is present, an iq carrying the next ID is sent before
					// authentication is considered.
					if(SearchXmlNode(e, string.Intern(LanguageHelper.l_01287)) != null)
					{
						this.ClientSendMsg(string.Intern(LanguageHelper.l_01288) + (ID++) + string.Intern(LanguageHelper.l_01289));
					}

					XmlNode mechanisms = SearchXmlNode(e, string.Intern(LanguageHelper.l_01290));
					if(mechanisms == null)
					{
						// Stream headers without a mechanisms element end here, with no
						// authentication attempt.
						return;
					}

					System.Text.StringBuilder SDbuild = new System.Text.StringBuilder();
					// Builds a log line that lists each offered mechanism followed by a separator
					// fragment.
					SDbuild.Append(string.Intern(LanguageHelper.l_01208));
					
					ArrayList AL = new ArrayList();
					this.SearchXmlNodes(mechanisms, string.Intern(LanguageHelper.l_01209), AL);
					
					foreach (System.Xml.XmlNode nd in AL) 
					{
						SDbuild.Append(nd.InnerText + string.Intern(LanguageHelper.l_01210));
					}

					// With no mechanism entries the method returns without logging and without
					// authenticating.
					if(AL.Count <= 0)
					{
						return;
					}
					this.RaiseLog(this, SDbuild.ToString());

					// The method is chosen by ClientAuthMetod, not by what the server offers. The
					// offered list is only logged.
					if (this.ClientAuthMetod == JabberAuthMethod.jamXGoogleToken) 
					{
						string SDdigest = "";

						try 
						{
							// call remote license server for authentication.
							SDdigest = Synoren.IMLicense.JabberAuth.JabberAuthString(LicenseServer, LicenseKey, LicensePassword,
								JabberAuthMethodAsCaption(this.ClientAuthMetod), this.Account, this.Password, this.Server,
								"", "");
						}
						catch (Exception ex)
						{
							FireOnError(this, ex.Message);
						}

						// An empty digest, either from an exception or from an empty return value,
						// is reported as an error and nothing is sent.
						if (SDdigest != "") 
						{
							this.ClientSendMsg(string.Concat(string.Intern(LanguageHelper.l_01206), SDdigest, "'/>"));
						} 
						else 
						{
							FireOnError(this, string.Intern(LanguageHelper.l_01207));
						}
						return;
					}
					
					if(this.ClientAuthMetod == JabberAuthMethod.jamMD5) 
					{
						// MD5 only starts the exchange with a fixed fragment here. The digest
						// itself is sent from the challenge case.
						this.ClientSendMsg(string.Intern(LanguageHelper.l_03013));
						return;
					}

					// For plain auth the license server builds the credential string. If that call
					// throws, the error is reported and nothing is sent.
					if(this.ClientAuthMetod == JabberAuthMethod.jamPlain)
					{
						try 
						{
							// call remote license server for authentication.
							string SDdigest = Synoren.IMLicense.JabberAuth.JabberAuthString(LicenseServer, LicenseKey, LicensePassword,
								JabberAuthMethodAsCaption(this.ClientAuthMetod), this.Account, this.Password, this.Server,
								"", "");
							this.ClientSendMsg(string.Intern(LanguageHelper.l_01204) + SDdigest + string.Intern(LanguageHelper.l_01205));
						}
						catch (Exception ex)
						{
							FireOnError(this, ex.Message);
						}
					}
					else
					{
						// Every other method, jamNTLM included, ends here with an error built from
						// its caption.
						FireOnError(this, JabberAuthMethodAsCaption(this.ClientAuthMetod) + string.Intern(LanguageHelper.l_01291));
					}
				}
					break;

				case "stream:error":
					// The stream error is passed on as inner XML, and the client does not log out.
					this.FireOnError(this, e.InnerXml);
					return;

				#endregion

				#region core - define the function of Jabber IM entity
				case "iq": 
				{
					XmlNode searchNode;

					if(e.Attributes["type"] != null
						&& e.Attributes["type"].InnerText == "error")
					{
						// Only the first error element is reported, and an error iq without one is
						// ignored.
						searchNode = SearchXmlNode(e, "error");
						if(searchNode != null)
						{
							this.FireOnError(this, string.Intern(LanguageHelper.l_01294) + searchNode.InnerXml);
						}
						return;
					}

					if(e.Attributes["type"] != null
						&& e.Attributes["type"].InnerText == "result"
						&& SearchXmlNode(e, string.Intern(LanguageHelper.l_01295)) != null)
					{
						// Two iqs with consecutive ids are sent. For example, with ID at 7 they
						// carry 7 and 8.
						this.ClientSendMsg(string.Intern(LanguageHelper.l_01296) + (ID++) + string.Intern(LanguageHelper.l_01297));
						this.RaiseLog(this, string.Intern(LanguageHelper.l_01298));
						this.ClientSendMsg(string.Intern(LanguageHelper.l_01201) + (ID++) + string.Intern(LanguageHelper.l_01299));
						return;
					}

					searchNode = SearchXmlNode(e, string.Intern(LanguageHelper.l_01211));
					if(searchNode == null)
					{
						return;
					}
					// Only a query in this one namespace is processed as a roster.
					if(searchNode.NamespaceURI != string.Intern(LanguageHelper.l_01300))
					{
						return;
					}

					JabberBuddy addedBuddy = null;
					foreach(XmlNode nd in searchNode.ChildNodes)
					{
						// Removals are handled only after login, and only for accounts already in
						// BuddyList. Each removal raises DeleteBuddy before the entry is removed.
						if(Logined
							&& nd.Attributes[string.Intern(LanguageHelper.l_01212)].InnerText == "remove"
							&& BuddyList.ContainsKey(nd.Attributes[string.Intern(LanguageHelper.l_01220)].InnerText))
						{
							this.RaiseDeleteBuddy(this, nd.Attributes[string.Intern(LanguageHelper.l_01221)].InnerText);
							BuddyList.Remove(nd.Attributes[string.Intern(LanguageHelper.l_01222)].InnerText);
							continue;
						}

						// An item is kept only if at least one of these four attribute comparisons
						// matches, one of them being subscription both. Every other item is
						// skipped.
						if(nd.Attributes[string.Intern(LanguageHelper.l_01217)].InnerText != string.Intern(LanguageHelper.l_01218)
							&& nd.Attributes[string.Intern(LanguageHelper.l_01219)].InnerText != "both"
							&& nd.Attributes[string.Intern(LanguageHelper.l_01301)].InnerText != string.Intern(LanguageHelper.l_01302)
							&& nd.Attributes[string.Intern(LanguageHelper.l_01303)].InnerText != string.Intern(LanguageHelper.l_01304))
						{
							continue;
						}

						// Accounts are lowercased before lookup, so a repeated item is skipped
						// rather than added twice.
						if(BuddyList.ContainsKey(nd.Attributes[string.Intern(LanguageHelper.l_01213)].InnerText.ToLower())) 
						{
							continue;
						}

						JabberBuddy buddy = new JabberBuddy();
						buddy.Account = nd.Attributes[string.Intern(LanguageHelper.l_01214)].InnerText.ToLower();
						// With no name attribute, the nickname falls back to the account.
						if(nd.Attributes[string.Intern(LanguageHelper.l_01215)] == null)
						{
							buddy.Nickname = buddy.Account;
						}
						else
						{
							buddy.Nickname = nd.Attributes[string.Intern(LanguageHelper.l_01216)].InnerText;
						}
						if(nd.Attributes[string.Intern(LanguageHelper.l_01305)].InnerText == string.Intern(LanguageHelper.l_01306))
						{
							buddy.Subscribe = false;
						}
						else
						{
							buddy.Subscribe = true;
						}
						// Only the first group element is used, so each buddy belongs to at most
						// one group. GroupList uses the group name as both key and value.
						XmlNode fullG = SearchXmlNode(nd, "group");
						if(fullG != null) 
						{
							buddy.Group = fullG.InnerText;
							if(!GroupList.ContainsKey(fullG.InnerText)) 
							{
								GroupList.Add(fullG.InnerText, fullG.InnerText);
							}
						}
						BuddyList.Add(buddy.Account, buddy);
						// Only the last buddy added in this iq is remembered for the AddBuddy
						// event.
						addedBuddy = buddy;
					}

					// The first roster result completes login. It raises Login, then the group
					// list and buddy list events, and then goes online through the Status setter,
					// which sends presence only if the stored status differs.
					if(!Logined)
					{
						this.Logined = true;
						this.RaiseLogin(this, new EventArgs());
						this.RaiseReceiveGroupList(this, new EventArgs());
						this.RaiseReceiveBuddyList(this, new EventArgs());
						this.Status = JabberStatus.jsOnline;
						return;
					}

					if(addedBuddy != null)
					{
						// After login, one AddBuddy event is raised even if the push added several
						// buddies.
						this.RaiseAddBuddy(this, addedBuddy.Account);
					}
					return;
				}
                        
                case "message":                      //<message>
				{
					XmlNode searchNode;

					if(e.Attributes["from"] == null) 
					{
						return;
					}
					// The sender is lowercased and then cut at the first occurrence of a separator
					// fragment, so that it matches the BuddyList keys.
					msgTemp = e.Attributes["from"].InnerText.ToLower();

                    #region Filter User Name from JID
                    if (msgTemp.IndexOf(string.Intern(LanguageHelper.l_01223)) >= 0) 
                    {
                        msgTemp = msgTemp.Substring(0, msgTemp.IndexOf(string.Intern(LanguageHelper.l_01224)));
                    }
                    #endregion

					// Messages from senders not in BuddyList are ignored.
					if(!BuddyList.ContainsKey(msgTemp))
					{
						return;
					}

					searchNode = SearchXmlNode(e, string.Intern(LanguageHelper.l_01228)); //jabber xml <body>
					// A body takes precedence, so a message with both a body and a chat state
					// raises only the message event.
					if(searchNode != null)
					{
						this.RaiseMessage(this, msgTemp, Global.MessageCheckRegister(Global.Utf8ToUnicode(searchNode.InnerText)));
						return;
					}

					if(SearchXmlNode(e, "cha:composing") != null
						|| SearchXmlNode(e, "composing") != null)
					{
						if(OnBuddyTyping != null) 
						{
							OnBuddyTyping(this, msgTemp);
						}
						return;
					}

					#region for paused typing message
					if(SearchXmlNode(e, "paused") != null) 
					{
						if(OnBuddyTypingPaused != null) 
						{
							OnBuddyTypingPaused(this, msgTemp);
						}
					}
					#endregion
				}
					break;
						
				case "challenge":              //<challenge>
				{
					// Challenges are ignored unless MD5 auth is selected.
					if (this.ClientAuthMetod != JabberAuthMethod.jamMD5)
					{
						break;
					}
					// First round: decode the base64 payload, skip past a marker to read the nonce
					// up to the next marker, skip two characters, and read a second value between
					// two further markers. A missing marker makes IndexOf return -1 and shifts
					// every substring.
					if (auth_id == 1) {
						byte[] Decbase64 = Convert.FromBase64String(e.InnerXml);
						string s = Encoding.UTF8.GetString(Decbase64,0,Decbase64.Length);
						int p = s.IndexOf(string.Intern(LanguageHelper.l_01231));
						s = s.Substring(p + string.Intern(LanguageHelper.l_01232).Length,s.Length - (string.Intern(LanguageHelper.l_01233).Length + p));
						p = s.IndexOf(string.Intern(LanguageHelper.l_01234));
						String nonce =s.Substring(0, p);
						s = s.Substring(p + 2, s.Length - 2 - p);
						p = s.IndexOf(string.Intern(LanguageHelper.l_01237));
						s = s.Substring(p + string.Intern(LanguageHelper.l_01238).Length,s.Length - (string.Intern(LanguageHelper.l_01239).Length + p));
						p = s.IndexOf(string.Intern(LanguageHelper.l_01240));
						string rspauth = s.Substring(0, p);
						string SDdigest = "";

						try 
						{
							// call remote license server for authentication.
							SDdigest = Synoren.IMLicense.JabberAuth.JabberAuthString(LicenseServer, LicenseKey, LicensePassword,
								JabberAuthMethodAsCaption(this.ClientAuthMetod), this.Account, this.Password, this.Server, nonce, rspauth);
						}
						catch (Exception ex)
						{
							FireOnError(this, ex.Message);
						}

						// The response is sent even if the license call threw and SDdigest is
						// still empty.
						this.ClientSendMsg(string.Intern(LanguageHelper.l_01241) + SDdigest + string.Intern(LanguageHelper.l_01243));
						auth_id++;
					} else {
						// Later rounds get a fixed response, and auth_id is not incremented again.
						this.ClientSendMsg(string.Intern(LanguageHelper.l_01244));
					}
				}
					break;
						
				case "presence":
				{
					XmlNode t, x;
					string Presences_from;
					JabberBuddy pbuddy;
					JabberStatus pstatus;
					string pstatusmsg;

                    #region split from from
                    // The from attribute is lowercased and cut at a separator, in the same way as
                    // for messages.
                    Presences_from = e.Attributes["from"].InnerText.ToLower();
					if (Presences_from.IndexOf(string.Intern(LanguageHelper.l_01277)) >= 0) 
					{
						Presences_from = Presences_from.Substring(0, Presences_from.IndexOf(string.Intern(LanguageHelper.l_01278)));
					}
                    #endregion

                    #region check subscription request
                    if (e.Attributes["type"] != null
                        && e.Attributes["type"].InnerText == string.Intern(LanguageHelper.l_01246))
                    {
                        bool acceptSubscriptionRequest = false;
                        // With no handler attached, the request is left unanswered.
                        if(this.OnBuddyAddYouRequest == null)
                        {
                            return;
                        }
                        this.OnBuddyAddYouRequest(this, Presences_from, ref acceptSubscriptionRequest);

                        string escapedFrom = SecurityElement.Escape(Presences_from);
                        // Accepting sends two stanzas, and rejecting sends one.
                        if(acceptSubscriptionRequest == true)
                        {
                            this.ClientSendMsg(string.Intern(LanguageHelper.l_01253) + escapedFrom + string.Intern(LanguageHelper.l_01254));
                            this.ClientSendMsg(string.Intern(LanguageHelper.l_01255) + escapedFrom + string.Intern(LanguageHelper.l_01256));
                        }
                        else
                        {
                            this.ClientSendMsg(string.Intern(LanguageHelper.l_01257) + escapedFrom + string.Intern(LanguageHelper.l_01258));
                        }
                        return;
                    }
                    #endregion

                    #region  Presence status details are met
                    // Presence from accounts outside BuddyList is ignored.
                    if (!BuddyList.ContainsKey(Presences_from))
                    {
                        return;
                    }

                    pbuddy = (JabberBuddy)BuddyList[Presences_from];

                    #region define buddy status
                    // Work starts from the stored values, so whatever this presence leaves out
                    // keeps its previous value.
                    pstatus = pbuddy.Status;
                    pstatusmsg = pbuddy.StatusMessage;

                    if (e.Attributes["type"] != null
                        && e.Attributes["type"].InnerText == string.Intern(LanguageHelper.l_01275))
                    {
                        // This type only marks the buddy as subscribed and leaves the status
                        // unchanged.
                        pbuddy.Subscribe = true;
                    }
                    else if (e.Attributes["type"] != null
                        && e.Attributes["type"].InnerText == string.Intern(LanguageHelper.l_01274))
                    {
                        pstatus = JabberStatus.jsOffline;
                    }
                    else
                    {
                        // With this element present, a nested marker means offline, no show
                        // element means online, and either of two show values means away.
                        t = SearchXmlNode(e, string.Intern(LanguageHelper.l_01263));
                        if (t != null)
                        {
                            if (SearchXmlNode(e, string.Intern(LanguageHelper.l_01269)) != null)
                            {
                                pstatus = JabberStatus.jsOffline;
                            }
                            else
                            {
                                x = SearchXmlNode(e, string.Intern(LanguageHelper.l_01264));
                                if (x == null)
                                {
                                    pstatus = JabberStatus.jsOnline;
                                }
                                else if (x.InnerText == string.Intern(LanguageHelper.l_01265)
                                    || x.InnerText == string.Intern(LanguageHelper.l_01270))
                                {
                                    pstatus = JabberStatus.jsAway;
                                }
                            }
                        }
                        else
                        {
                            // Without it, a different element means online, and either of two show
                            // values means away.
                            if (SearchXmlNode(e, string.Intern(LanguageHelper.l_01268)) != null)
                            {
                                pstatus = JabberStatus.jsOnline;
                            }

                            // find show items
                            x = SearchXmlNode(e, string.Intern(LanguageHelper.l_01272));
                            if (x != null
                                && (x.InnerText == string.Intern(LanguageHelper.l_01273)
                                    || x.InnerText == string.Intern(LanguageHelper.l_01281)))
                            { 
                                pstatus = JabberStatus.jsAway;
                            }
                        }
                    }

                    //find more details about status
                    t = SearchXmlNode(e, string.Intern(LanguageHelper.l_01261)); //<status>
                    // The status text is URL-decoded to match the encoding applied in the Status
                    // setter.
                    if (t != null)
                    {
                        pstatusmsg = Global.UrlDecode(t.InnerText, Encoding.UTF8);
                    }

                    // BuddyStatusChanged is raised only when the status or the status message
                    // actually changed.
                    if (pbuddy.Status != pstatus || pbuddy.StatusMessage != pstatusmsg)
                    {
                        pbuddy.StatusMessage = pstatusmsg;
                        pbuddy.Status = pstatus;

                        this.RaiseBuddyStatusChanged(this, Presences_from);
                    }
                    #endregion
                    #endregion
                }
				break;
					
		   default:
		   {
					// One specific element name is logged and restarts the stream by sending a
					// fresh header.
					if(e.Name == string.Intern(LanguageHelper.l_01292))
					{
						this.RaiseLog(this, string.Intern(LanguageHelper.l_01293));
						this.SendSessionInit();
					}
			   }
				break;
				#endregion
			}
			#endregion
		}
		#endregion

		#region message send via socket
		private void SendSessionInit()
		{
			// The header is built around IMServer, not ConnectServer.
			string s = string.Intern(LanguageHelper.l_00136) + IMServer + string.Intern(LanguageHelper.l_01286);
			
			this.ClientSendMsg(s);
		}
		#endregion
	}
}
