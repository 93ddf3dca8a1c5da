using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Globalization;
using Synoren.net;

namespace Synoren.IM.MSN {
	public class MSNChatSession {
		#region Variables

		private const int kIDLE_TIMEOUT = 300;
		private const string kTYPING_USER_AGENT = "{5D3E02AB-6190-11D3-BBBB-00C04F795683}";
		private const string kCAPABILITIES_GUID = "{A4268EEC-FEC5-49E5-95C3-F126696BDBF6}";
		public string Session = null;
		public string CKI = null;
		public string ChatPartner = null;
		public string Host = null;
		public string Port = null;
		public ArrayList Buddies = new ArrayList();
		public MSNChatSessionMode Mode;
		private bool _isRubbishSession=false;
		private int _idGeneratorInt=1;
		public bool Started = false;
		public object Tag = null;
		private TurboSocket _mySocket = null;
		private DateTime _lastTransactionTime = DateTime.Now;
		private MSNClient _client = null;
		private SB_InputCheck _sbIC = new SB_InputCheck();
		private SB_Receiver _sbRecv = new SB_InputCheck2();
		#endregion


		#region Properties

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="MSNChatSession"/> is rubbish.
		/// </summary>
		/// <value><c>true</c> if rubbish; otherwise, <c>false</c>.</value>
		public bool RubbishSession {
			get { return this._isRubbishSession; }
			set {
				this._isRubbishSession = value;
				if(this._isRubbishSession)
				{
					//set the chat session to not be active
					this.Started = false;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is timeout.
		/// </summary>
		/// <value><c>true</c> if this instance is timeout; otherwise, <c>false</c>.</value>
		public bool IsTimeout {
			get {
				TimeSpan t = DateTime.Now-this._lastTransactionTime;
				if(t.TotalSeconds>=kIDLE_TIMEOUT)
				{
					if(this._mySocket!=null)
					{
						this._mySocket.Disconnect();
					}
					return true;
				}
				else
				{
					return false;
				}
			}
		}


		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MSNChatSession"/> class.
		/// </summary>
		/// <param name="amsn">The amsn.</param>
		public MSNChatSession(MSNClient amsn) {
			this._client = amsn;
			this.RubbishSession = false;
			this.Started = false;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Creates the message command.
		/// </summary>
		/// <param name="charset">The charset.</param>
		/// <param name="obj">The obj.</param>
		/// <returns></returns>
		private MSNCommand CreateMessageStruct(string charset,ISerializable obj) {
			MSNMessage body = new MSNMessage();
			body.Headers[MSNMessage.kHEADER_CONTENT_TYPE]=MSNMessage.kMSG_CONTENT_TYPE_TXT_PLAIN;
			body.Headers[MSNMessage.kHEADER_CHARSET]=charset;
			body.Body=obj;
			MSNCommand ms = new MSNCommand();
			ms.Payload=body;
			return ms;
		}

		/// <summary>
		/// Sends the message.
		/// </summary>
		/// <param name="message">The message.</param>
		public void SendMessage(TextMessage message) {
			this._lastTransactionTime = DateTime.Now;
			message.Text = HTMLCoding.Decode(message.Text);
			MSNCommand bin = new MSNCommand();
			bin.TransactionId = this._idGeneratorInt++;
			MSNMessage ms = new MSNMessage();
			bin.Payload=ms;
			ms.Body = message;
			bin.Serialize();
			this._mySocket.Send(bin.GetBytes());
			this._client.FireOnTextMessageSent(this._client, this, message);
		}

		/// <summary>
		/// Sends the message putty.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		private void SendMessagePutty(TextMessage msg) {
			MSNCommand bin = new MSNCommand();
			bin.TransactionId = this._idGeneratorInt++;
			MSNMessage ms = new MSNMessage();
			bin.Payload=ms;
			ms.Body = msg;
			bin.Serialize();
			this._mySocket.Send(bin.GetBytes());
		}

		/// <summary>
		/// Sends the typing message.
		/// </summary>
		public void SendTypingMessage() {
			BuddyTyping wow = new BuddyTyping();
			wow.UserAgent = kTYPING_USER_AGENT;
			MSNMessage ms = new MSNMessage();
			ms.Headers[MSNMessage.kHEADER_CONTENT_TYPE]=MSNMessage.kMSG_CONTENT_TYPE_CONTROL;
			ms.Headers[MSNMessage.kHEADER_TYPING_USER]=this._client.Account;
			wow.Payload = ms;
			wow.Serialize();

			this._mySocket.Send(wow.GetBytes());
		}

		/// <summary>
		/// Starts this instance.
		/// </summary>
		public void Start() {
			if(this.Started==true) return;
			if(this._mySocket!=null && this._mySocket.Connected)
			{
				this._mySocket.Disconnect();
			}
			this._mySocket = new TurboSocket();
			this._mySocket.TcpDataReceived = new TcpDataReceivedDelegate(ProcessRecevied);
			this._mySocket.TcpConnected = new TcpConnectedDelegate(ProcessConnected);
			this._mySocket.TcpDisconnected = new TcpDisconnectedDelegate(ProcessDisconnected);
			this._mySocket.TcpError = new TcpErrorDelegate(ProcessError);
			this._mySocket.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.Host),System.Convert.ToInt32(this.Port)));
		}

		/// <summary>
		/// Stops this instance.
		/// </summary>
		public void Stop() {
			if(this._mySocket!=null && this._mySocket.Connected)
			{
				this._mySocket.Disconnect();
			}
			this.RubbishSession = true;
			this._client.FireOnChatSessionStop(this._client, this);
		}

		/// <summary>
		/// Invites the specified buddy.
		/// </summary>
		/// <param name="buddy">The buddy.</param>
		public void Invite(string buddy) {
			if(this.Started==true) this._mySocket.Send("CAL " + (this._idGeneratorInt++) + " " + buddy + "\r\n");
		}

		/// <summary>
		/// Processes the connected.
		/// </summary>
		/// <param name="socketStatus">The socket status.</param>
		private void ProcessConnected(object socketStatus) {
			if(this.Mode==MSNChatSessionMode.mcsmBuddyRequestYou)
			{
				this._mySocket.Send(Encoding.UTF8.GetBytes("ANS " + (this._idGeneratorInt++) + " " + this._client.Account + ";" + this._client.MachineId + " " + this.CKI + " " + this.Session + "\r\n"));
			}
			else
			{
				this._mySocket.Send(Encoding.UTF8.GetBytes("USR " + (this._idGeneratorInt++) + " " + this._client.Account + ";" + this._client.MachineId + " " + this.CKI + "\r\n"));
			}
		}

		/// <summary>
		/// Processes the disconnected.
		/// </summary>
		/// <param name="socketStatus">The socket status.</param>
		private void ProcessDisconnected(object socketStatus) {
			this.RubbishSession = true;
		}

		/// <summary>
		/// Processes the error.
		/// </summary>
		/// <param name="socketStatus">The socket status.</param>
		/// <param name="error">The error.</param>
		private void ProcessError(object socketStatus, string error) {
			this._client.FireOnError(this._client, error);
		}

		/// <summary>
		/// Processes the recevied.
		/// </summary>
		/// <param name="socketStatus">The socket status.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="bufferLength">Length of the buffer.</param>
		private void ProcessRecevied(object socketStatus, byte[] buffer, int bufferLength) {
			MSNCommand cmd = null;
			byte[] myBuffer = null;
			this._lastTransactionTime = DateTime.Now;
			string strCmd = Encoding.UTF8.GetString(buffer,0,bufferLength).Trim('\0');
			if(strCmd.IndexOf(Alphabet.CRNL)>=0)
			{
				return;
			}
			if(strCmd.IndexOf(Constants.kpMSG_SB_XFR_HEADER)>=0)
			{
				return;
			}
			using(BinaryReader reader = new BinaryReader(new MemoryStream(buffer,0,bufferLength)))
			{
				this._sbRecv.Read(reader);
			}
			while(this._sbRecv.Ready)
			{
				myBuffer = this._sbRecv.GetData();
				cmd = new MSNCommand();
				cmd.Parse(myBuffer);
				ProcessCommand(cmd);
			}
		}

		/// <summary>
		/// Processes the command.
		/// </summary>
		/// <param name="command">The command.</param>
		private void ProcessCommand(MSNCommand command) {
			if(HTMLCoding.IsNullOrEmpty(command.CommandName))
			{
				Stop();
				return;
			}
			switch(command.CommandName) {
				case MSNCommand.kCMD_USER: {
					ProcessUser(command);
					break;
				}
				case MSNCommand.kCMD_MESSAGE: {
					ProcessTextMessage(command);
					break;
				}
				default: {
					ProcessSingleMessage(command);
					break;
				}
			}			
		}

		/// <summary>
		/// Processes the user command.
		/// </summary>
		/// <param name="command">The command.</param>
		private void ProcessUser(MSNCommand command) {
			if(this._client.MPOPList.Count>0)
			{
				this._mySocket.Send("IRO " + this._idGeneratorInt++ + " 1 " + this._client.Account + "\r\n");
			}
			this._mySocket.Send("CAL " + this._idGeneratorInt++ + " " + this.ChatPartner + "\r\n");
		}

		/// <summary>
		/// Processes a text or typing message.
		/// </summary>
		/// <param name="command">The command.</param>
		private void ProcessTextMessage(MSNCommand command) {
			MSNMessage message = new MSNMessage();
			TextMessage msg = new TextMessage();
			bool isAllFound = false;
			string buddy = null;
			string nickname = null;
			if(command.CommandArguments.Count>0 && command.CommandArguments[0].ToString().IndexOf("/")>=0)
			{
				buddy = command.CommandArguments[0].ToString();
				nickname = command.CommandArguments[1].ToString();
				isAllFound = true;
			}
			message.Deserialize(command);
			if(!message.Headers.ContainsKey(MSNMessage.kHEADER_CONTENT_TYPE)) return;
			string temp = message.Headers[MSNMessage.kHEADER_CONTENT_TYPE].ToString().ToLower(CultureInfo.InvariantCulture);
			if(temp==MSNMessage.kMSG_CONTENT_TYPE_CONTROL)
			{
				if(message.Headers[MSNMessage.kHEADER_TYPING_USER]==null) return;
				if(isAllFound) this._client.FireOnChatSessionBuddyTyping(this._client,this,buddy);
				else this._client.FireOnChatSessionBuddyTyping(this._client,this,message.Headers[MSNMessage.kHEADER_TYPING_USER].ToString());
				return;
			}
			if(temp==MSNMessage.kMSG_CONTENT_TYPE_INVITE) return;
			if(temp==Constants.kMSN_EXP_TYPING_USER_AGENT || temp==Constants.kMSN_MSNMSGR_TYPING_USER_AGENT) return;
			if(message.Headers[MSNMessage.kHEADER_CONTENT_TYPE].ToString().ToLower(CultureInfo.InvariantCulture).IndexOf(MSNMessage.kMSG_CONTENT_TYPE_TXT_PLAIN)<0) return;
			msg.Deserialize(message);
			if(isAllFound)
			{
				msg.Buddy = buddy;
				msg.BuddyNickname = nickname;
			}
			else
			{
				msg.Buddy = (string)command.CommandArguments[0];
			}
			msg.Text = HTMLCoding.Decode(msg.Text);
			this._client.FireOnTextMessageReceived(this._client,this,msg);
		}

		/// <summary>
		/// Processes the single message.
		/// </summary>
		/// <param name="command">The command.</param>
		private void ProcessSingleMessage(MSNCommand command) {
			if(command.CommandName==Constants.kINCOMING_MSG || command.CommandName==Constants.kBUDDY_CAME)
			{
				if(((string)command.CommandArguments[0]).IndexOf(this._client.Account)<0) //make sure its not our message
				{
					if(this.Started==false)
					{
						this.Started = true;
						this._client.FireOnChatSessionStart(this._client,this);
					}
					if(command.CommandName==Constants.kSEND_INVITATION && this.Buddies.IndexOf(command.CommandArguments[0])<0)
					{
						this.Buddies.Add(command.CommandArguments[0]);
						this._client.FireOnChatSessionBuddyEnter(this._client,this,(string)command.CommandArguments[0]);
					}
					else if(this.Buddies.IndexOf(command.CommandArguments[3])<0)
					{
						this.Buddies.Add(command.CommandArguments[3]);
						this._client.FireOnChatSessionBuddyEnter(this._client,this,(string)command.CommandArguments[3]);
					}
				}
			}
			if(command.CommandName==Constants.kBUDDY_LEAVE || command.CommandName==Constants.kBUDDY_QUIT)//Buddy just left
			{
				if(this.Buddies.IndexOf((string)command.CommandArguments[0])>=0)
				{
					this.Buddies.Remove((string)command.CommandArguments[0]);
					this._client.FireOnChatSessionBuddyLeave(this._client,this,(string)command.CommandArguments[0]);
				}
				//If the last buddy left, then remove this session
				if(this.Buddies.Count==0)
				{
					this.RubbishSession = true;
				}
			}
		}
		#endregion
	}
}
