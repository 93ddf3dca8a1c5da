/*
 * Runs one MSN chat connection to a server at Host and Port: it connects, signs in with ANS or USR
 * depending on Mode, then splits incoming bytes into packets and routes each by header to a
 * handler that raises events on the owning MSNClient. Outgoing text, invitations and protocol
 * replies share one incrementing transaction counter. Started, RubbishSession, Buddies and the
 * idle timestamp are the shared state the handlers update. Host, Port, CKI and either Session or
 * ChatPartner must be set before Start, and the send methods need the socket that Start creates.
 */
using System;
using System.Globalization;
using System.Collections;
using System.IO;
using System.Text;

using Synoren.net;

namespace Synoren.IM.MSN
{
	public class MSNChatSession
	{
		/// <summary>
		/// Idle limit checked by IsTimeout, measured from MarkOfIdle.
		/// </summary>
		const int MAX_IDLE_SECONDS = 300;
		public string Session;
		public string CKI;
		public string ChatPartner;
		public string Host;
		public string Port;
		public MSNChatSessionMode Mode;
	 	/// <summary>
	 	/// Setting true also clears Started, so a discarded session is never reported as running;
	 	/// setting false leaves Started as it was.
	 	/// </summary>
	 	public bool RubbishSession
		{
			get
			{
				return this.rubbishSession;
			}
			set
			{
				this.rubbishSession = value;
				if (this.rubbishSession == true)
				{
					this.Started = false;
				}
			}
		}
		private bool rubbishSession;
		public bool Started;
		public ArrayList Buddies = new ArrayList();
		/// <summary>
		/// Starts at 1 and is post-incremented by each command built here except the typing
		/// notification, so the ANS or USR sent on connect uses 1.
		/// </summary>
		private int transactionId = 1;
		/// <summary>
		/// Reading this has a side effect: at 300 seconds or more since MarkOfIdle (for example
		/// 301), the socket is disconnected before true is returned.
		/// </summary>
		public bool IsTimeout
		{
			get
			{
				TimeSpan ts = DateTime.Now - this.MarkOfIdle;
				if ((ts.TotalSeconds >= MAX_IDLE_SECONDS) && (this.buddyConnection != null))
				{
					this.buddyConnection.Disconnect();
				}
				return (ts.TotalSeconds >= MAX_IDLE_SECONDS);
			}
		}
		public object Tag;
		/// <summary>
		/// Refreshed by SendMessage and by every received data chunk, not by typing notices or
		/// invitations.
		/// </summary>
		private DateTime MarkOfIdle = DateTime.Now;
		private SocketClient buddyConnection;
		private MSNClient msn;
		private BuddyValidator mcp = new BuddyValidator();
		private IPacketReader mmp = new DefaultPacketReader();
		public MSNChatSession(MSNClient amsn)
		{
			this.msn = amsn;
			this.RubbishSession = false;
			this.Started = false;
		}
		/// <summary>
		/// The caller's message object is truncated in place before being wrapped in Envelope2 and
		/// serialized; the sent event fires after the socket send.
		/// </summary>
		public void SendMessage(TextMessage message)
		{
			this.MarkOfIdle = DateTime.Now;
			message.Text = ProtocolUtilities.TruncateMessage( message.Text );
			Packet cc = new Packet();
			cc.transactionId = this.transactionId++;

			Envelope2 ap = new Envelope2();
			cc.parameters = ap;
			ap.parameters = message;
			cc.serialize();

			this.buddyConnection.Send( cc.getText() );
			this.msn.FireOnTextMessageSent(this.msn, this, message);
		}
		public void SendTypingMessage()
		{
			// Built as a control message carrying the local account as TypingUser, with no
			// transaction id assigned.
			TypingNotification cc = new TypingNotification();
			cc.messageType = "CTRL";
			Envelope2 parms = new Envelope2();
			parms.params_spec[MSNPHelper.ContentType] = MSNPHelper.ControlContentType;
			parms.params_spec["TypingUser"] = msn.Account;
			cc.parameters = parms;
			cc.serialize();
			this.buddyConnection.Send( cc.getText() );
		}
		/// <summary>
		/// Returns at once if already started; otherwise any connected socket is dropped and
		/// replaced. Host must parse as an IP address and Port as an integer, or Parse and Convert
		/// throw.
		/// </summary>
		public void Start()
		{
			if (this.Started == true)
			{
				return;
			}

			if ((this.buddyConnection != null) && (this.buddyConnection.IsConnected == true))
			{
				this.buddyConnection.Disconnect();
			}

			this.buddyConnection = new SocketClient();
			this.buddyConnection.OnConnected = new ConnectHandler(this.OnBuddyConnectionOnSocketConnect);
			this.buddyConnection.OnDisconnected = new CloseHandler(this.OnBuddyConnectionOnSocketClose);
			this.buddyConnection.OnError = new ErrorHandler(this.OnBuddyConnectionOnSocketError);
			this.buddyConnection.OnDataReceived = new DataHandler(this.OnBuddyConnectionOnSocketDataAvailable);
			//Note: This is AFTER I assign the callbacks because maybe the callbacks
			//are fired from the connect method.
			this.buddyConnection.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.Host), Convert.ToInt32(this.Port)));
		}
		/// <summary>
		/// Marks the session discarded and raises the stop event even when no socket was ever
		/// created.
		/// </summary>
		public void Stop()
		{
			if (this.buddyConnection != null)
			{
				if (this.buddyConnection.IsConnected == true)
				{
					this.buddyConnection.Disconnect();
				}
			}
			this.RubbishSession = true;
			this.msn.FireOnChatSessionStop(this.msn, this);
		}
		public void Invite(string buddy)
		{
			if (this.Started == true)
			{
				// The length field in the MSG line is the UTF-8 byte count of the body, not its
				// character count.
				string invitation = "MIME-Version: 1.0\r\nContent-Type: text/x-msmsgsinvite; charset=UTF-8\r\n\r\nInvitation-Command: INVITE\r\nInvitation-Cookie: " + buddy + "\r\n";
				this.buddyConnection.Send("MSG " + this.transactionId++ + " N " + Encoding.UTF8.GetByteCount(invitation) + "\r\n" + invitation);
			}
		}
		private void OnBuddyConnectionOnSocketConnect(object sender)
		{
			// A session answering a buddy's request replies with ANS and the Session id; otherwise
			// USR is sent, and the server's USR reply leads to processCommand_USR issuing CAL.
			if (this.Mode == MSNChatSessionMode.mcsmBuddyRequestYou)
			{
				this.buddyConnection.Send(Encoding.UTF8.GetBytes("ANS " + this.transactionId++ + " " + this.msn.Account + ";" + this.msn.MachineId + " " + this.CKI + " " + this.Session + "\r\n"));
			}
			else
			{
				this.buddyConnection.Send(Encoding.UTF8.GetBytes("USR " + this.transactionId++ + " " + this.msn.Account + ";" + this.msn.MachineId + " " + this.CKI + "\r\n"));
			}
		}
		private void OnBuddyConnectionOnSocketClose(object sender)
		{
			this.RubbishSession = true;
		}
		private void OnBuddyConnectionOnSocketError(object sender, string errorMessage)
		{
			this.msn.FireOnError(this.msn, errorMessage);
		}
		private void OnBuddyConnectionOnSocketDataAvailable(object sender, byte[] data, int dataLength)
		{
			this.MarkOfIdle = DateTime.Now;
			string dataAsString = Encoding.UTF8.GetString(data, 0, dataLength);
			dataAsString = dataAsString.Trim(new char[]{(char)0x00});

			// Any chunk containing this text is dropped whole and never reaches the packet reader;
			// the NUL trimming only affects this check.
			if (dataAsString.IndexOf("Payload: ") >= 0)
			{
				return;
			}
			using (BinaryReader br = new BinaryReader(new MemoryStream(data, 0, dataLength)))
			{
				this.mmp.Read(br);
			}
			// Drains every complete packet the reader reports from this chunk, handling each in
			// order.
			while (this.mmp.HasPacket == true)
			{
				Packet result = new Packet();
				result.deserialize(this.mmp.ReadPacket());
				this.processCommand(result);
			}
		}
		private void processCommand(Packet command)
		{
			// A header matching this pattern stops the whole session.
			if (ProtocolUtilities.MatchesPattern(command.header))
			{
				this.Stop();
				return;
			}
			string header = command.header;
			if (header == MSNPHelper.cc_USR)
			{
				this.processCommand_USR(command);
			}
			else if (header == MSNPHelper.cc_MSG)
			{
				this.processCommand_MSG(command);
			}
			else
			{
				// All other headers go here; ones that are not JOIN, IRO, BYE or OUT are ignored
				// there.
				this.processCommand_JOINorIROorBYEorOUT(command);
			}
		}
		private void processCommand_USR(Packet command)
		{
			if (this.msn.MPOPList.Count > 0)
			{
				// Sent only when MPOPList has entries, before CAL, with its length fixed at 62.
				this.buddyConnection.Send("MSG " + this.transactionId++ + " " + this.msn.Account + " 62\r\n" + MSNPHelper.p_MIME + "Content-Type: text/x-msmsgscontrol\r\n\r\n");
			}
			this.buddyConnection.Send("CAL " + this.transactionId++ + " " + this.ChatPartner + "\r\n");
		}
		private void processCommand_MSG(Packet command)
		{
			Envelope2 ap = new Envelope2();
			TextMessage message = new TextMessage();
			bool found = false;
			string name = null, nick = null;
			// When the first argument contains TxtAudit, arguments 0 and 1 supply the sender's
			// name and nickname.
			if ((command.arguments.Count > 0) && (command.arguments[0].ToString().IndexOf(MSNPHelper.TxtAudit) >= 0))
			{
				found = true;
				name = command.arguments[0].ToString();
				nick = (command.arguments.Count > 1) ? command.arguments[1].ToString() : null;
			}
			ap.updateParameters(command);
			// Messages without a content type are ignored.
			if (!ap.params_spec.ContainsKey(MSNPHelper.ContentType))
			{
				return;
			}
			string format = ap.params_spec[MSNPHelper.ContentType].ToString().ToLower(CultureInfo.InvariantCulture);
			if (format == MSNPHelper.params_NAME)
			{
				if (ap.params_spec["TypingUser"] != null)
				{
					// The reported typer is the audited name when found, else the TypingUser
					// header.
					this.msn.FireOnChatSessionBuddyTyping(this.msn, this, found == true ? name : ap.params_spec["TypingUser"].ToString());
				}
				return;
			}
			if ((format == MSNPHelper.XF1) || (format == MSNPHelper.UFUN) || (format == MSNPHelper.YMSG))
			{
				return;
			}
			// Only content types containing Noise become text events; any other type is dropped
			// silently.
			if (ap.params_spec[MSNPHelper.ContentType].ToString().ToLower(CultureInfo.InvariantCulture).IndexOf(MSNPHelper.Noise) >= 0)
			{
				message.updateParameters(ap);
				if (found == true)
				{
					message.Buddy = name;
					message.BuddyNickname = nick;
				}
				else if (command.arguments.Count > 0)
				{
					message.Buddy = (string)command.arguments[0];
				}
				message.Text = ProtocolUtilities.TruncateMessage( message.Text );
				this.msn.FireOnTextMessageReceived( this.msn, this, message );
			}
		}
		private void processCommand_JOINorIROorBYEorOUT(Packet command)
		{
			if ((command.header == MSNPHelper.cc_JOIN) ||
			(command.header == MSNPHelper.cc_IRO))
			{
				// Entries naming the local account are skipped, so only another user's arrival
				// sets Started and raises the start event, once.
				if ((command.arguments.Count > 0) && (((string)command.arguments[0]).IndexOf(this.msn.Account) < 0))
				{
					if (!this.Started)
					{
						this.Started = true;
						this.msn.FireOnChatSessionStart(this.msn, this);
					}
					// A new JOIN adds argument 0; otherwise, with at least four arguments,
					// argument 3 is added if unknown.
					if ((command.header == MSNPHelper.cc_JOIN) && (this.Buddies.IndexOf(command.arguments[0]) < 0))
					{
						this.Buddies.Add(command.arguments[0]);
						this.msn.FireOnChatSessionBuddyEnter(this.msn, this, (string)command.arguments[0]);
					}
					else if ((command.arguments.Count > 3) && (this.Buddies.IndexOf(command.arguments[3]) < 0))
					{
						this.Buddies.Add(command.arguments[3]);
						this.msn.FireOnChatSessionBuddyEnter(this.msn, this, (string)command.arguments[3]);
					}
				}
			}
			if ((command.header == MSNPHelper.cc_BYE) ||
			(command.header == MSNPHelper.cc_OUT))
			{
				// A known buddy is removed and reported; whether or not one was removed, an empty
				// list marks the session discarded.
				if ((command.arguments.Count > 0) && (this.Buddies.IndexOf((string)command.arguments[0]) >= 0))
				{
					this.Buddies.Remove((string)command.arguments[0]);
					this.msn.FireOnChatSessionBuddyLeave(this.msn, this, (string)command.arguments[0]);
				}
				if (this.Buddies.Count == 0)
				{
					this.RubbishSession = true;
				}
			}
		}
	}
}
