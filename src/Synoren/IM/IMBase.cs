/*
 * Base class for an instant-messaging client. It holds the socket connection, the buddy and group
 * tables, the account credentials and a SOAP service proxy, and it exposes fourteen events. Each
 * public event keeps its handlers in a private event field, adding and removing them under a lock
 * on the instance, and a matching Raise method (FireOnError for errors) invokes them. Login
 * replaces the socket, wires its connect, disconnect, error and data callbacks to virtual methods,
 * then connects to IMServer on IMServerPort. Subclasses override those hooks to carry the
 * protocol.
 */
namespace Synoren.IM
{
	
	using System;
	
	public class IMBase
	{
		/// <summary>
		/// Handlers are added and removed under lock(this), so subscribers on different threads do
		/// not lose each other's delegates. Every event below uses the same pattern.
		/// </summary>
		public event OnMessageEventHandler OnMessageSent
		{
			add
			{
				lock (this)
				{
					messageSentHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					messageSentHandler -= value;
				}
			}
		}
		
		/// <summary>
		/// Calls every handler synchronously on the caller's thread, in subscription order. An
		/// exception thrown by one handler propagates to the caller, and the remaining handlers are
		/// skipped. With no subscribers nothing happens. All the Raise methods here behave the same
		/// way.
		/// </summary>
		protected void RaiseOnMessageSent(System.Object sender, System.String buddy, System.String message)
		{
			
			if (messageSentHandler != null)
			{
				messageSentHandler(sender, buddy, message);
			}
		}
		
		public event OnMessageEventHandler OnMessage
		{
			add
			{
				lock (this)
				{
					messageHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					messageHandler -= value;
				}
			}
		}
		
		protected void RaiseOnMessage(System.Object sender, System.String buddy, System.String message)
		{
			
			if (messageHandler != null)
			{
				messageHandler(sender, buddy, message);
			}
		}
		
		public event OnOfflineMessageEventHandler OnOfflineMessage
		{
			add
			{
				lock (this)
				{
					offlineMessageHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					offlineMessageHandler -= value;
				}
			}
		}
		
		/// <summary>
		/// Works like RaiseOnMessage but also passes the time supplied by the caller along with the
		/// buddy and the text.
		/// </summary>
		protected void RaiseOnOfflineMessage(System.Object sender, System.String buddy, System.String message, System.DateTime time)
		{
			
			if (offlineMessageHandler != null)
			{
				offlineMessageHandler(sender, buddy, message, time);
			}
		}
		
		public event OnBuddyEventHandle OnBuddyStatusChanged
		{
			add
			{
				lock (this)
				{
					buddyStatusChangedHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					buddyStatusChangedHandler -= value;
				}
			}
		}
		
		public event OnBuddyEventHandle OnDeleteBuddy
		{
			add
			{
				lock (this)
				{
					deleteBuddyHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					deleteBuddyHandler -= value;
				}
			}
		}
		
		public event OnBuddyEventHandle OnAddBuddy
		{
			add
			{
				lock (this)
				{
					addBuddyHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					addBuddyHandler -= value;
				}
			}
		}
		
		public event OnLogEventHandler OnLog
		{
			add
			{
				lock (this)
				{
					logHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					logHandler -= value;
				}
			}
		}
		
		public event OnErrorEventHandler OnError
		{
			add
			{
				lock (this)
				{
					errorHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					errorHandler -= value;
				}
			}
		}
		
		public event System.EventHandler OnLogout
		{
			add
			{
				lock (this)
				{
					logoutHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					logoutHandler -= value;
				}
			}
		}
		
		public event System.EventHandler OnStatusChanged
		{
			add
			{
				lock (this)
				{
					statusChangedHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					statusChangedHandler -= value;
				}
			}
		}
		
		public event System.EventHandler OnLogin
		{
			add
			{
				lock (this)
				{
					loginHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					loginHandler -= value;
				}
			}
		}
		
		public event System.EventHandler OnNicknameChanged
		{
			add
			{
				lock (this)
				{
					nicknameChangedHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					nicknameChangedHandler -= value;
				}
			}
		}
		
		public event System.EventHandler OnReceiveBuddyList
		{
			add
			{
				lock (this)
				{
					receiveBuddyListHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					receiveBuddyListHandler -= value;
				}
			}
		}
		
		public event System.EventHandler OnReceiveGroupList
		{
			add
			{
				lock (this)
				{
					receiveGroupListHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					receiveGroupListHandler -= value;
				}
			}
		}
		
		/// <summary>
		/// The value is stored lower-cased using the current culture, so assigning "Alice" reads
		/// back as "alice". Assigning null throws NullReferenceException from ToLower.
		/// </summary>
		public string Account
		{
			get
			{
				return account;
			}
			set
			{
				account = value.ToLower();
			}
		}
		
		/// <summary>
		/// These are public Hashtables and nothing in this class locks them, so callers that use
		/// them from several threads must synchronize access themselves.
		/// </summary>
		public System.Collections.Hashtable BuddyList = new System.Collections.Hashtable();
		public System.Collections.Hashtable GroupList = new System.Collections.Hashtable();
		/// <summary>
		/// Login returns at once while this is true.
		/// </summary>
		public bool Logined = false;
		private string account;
		public string Password;
		
		protected void RaiseOnBuddyStatusChanged(System.Object sender, System.String buddy)
		{
			
			if (buddyStatusChangedHandler != null)
			{
				buddyStatusChangedHandler(sender, buddy);
			}
		}
		
		protected void RaiseOnDeleteBuddy(System.Object sender, System.String buddy)
		{
			
			if (deleteBuddyHandler != null)
			{
				deleteBuddyHandler(sender, buddy);
			}
		}
		
		protected void RaiseOnAddBuddy(System.Object sender, System.String buddy)
		{
			
			if (addBuddyHandler != null)
			{
				addBuddyHandler(sender, buddy);
			}
		}
		
		protected void RaiseOnLog(System.Object sender, System.String text)
		{
			
			if (logHandler != null)
			{
				logHandler(sender, text);
			}
		}
		
		/// <summary>
		/// This is public, unlike the other raise methods, so code outside the class hierarchy can
		/// report errors through OnError.
		/// </summary>
		public void FireOnError(System.Object sender, System.String error)
		{
			
			if (errorHandler != null)
			{
				errorHandler(sender, error);
			}
		}
		
		protected void RaiseOnLogout(System.Object sender, System.EventArgs e)
		{
			
			if (logoutHandler != null)
			{
				logoutHandler(sender, e);
			}
		}
		
		protected void RaiseOnLogin(System.Object sender, System.EventArgs e)
		{
			
			if (loginHandler != null)
			{
				loginHandler(sender, e);
			}
		}
		
		protected void RaiseOnStatusChanged(System.Object sender, System.EventArgs e)
		{
			
			if (statusChangedHandler != null)
			{
				statusChangedHandler(sender, e);
			}
		}
		
		protected void RaiseOnNicknameChanged(System.Object sender, System.EventArgs e)
		{
			
			if (nicknameChangedHandler != null)
			{
				nicknameChangedHandler(sender, e);
			}
		}
		
		protected void RaiseOnReceiveGroupList(System.Object sender, System.EventArgs e)
		{
			
			if (receiveGroupListHandler != null)
			{
				receiveGroupListHandler(sender, e);
			}
		}
		
		protected void RaiseOnReceiveBuddyList(System.Object sender, System.EventArgs e)
		{
			
			if (receiveBuddyListHandler != null)
			{
				receiveBuddyListHandler(sender, e);
			}
		}

		/// <summary>
		/// These private field-like events hold the actual delegate chains. Inside this class they
		/// act as delegate fields, which is why the Raise methods can test them for null and invoke
		/// them.
		/// </summary>
		private event OnMessageEventHandler messageSentHandler;
		private event OnMessageEventHandler messageHandler;
		private event OnOfflineMessageEventHandler offlineMessageHandler;
		private event OnBuddyEventHandle buddyStatusChangedHandler;
		private event OnBuddyEventHandle deleteBuddyHandler;
		private event OnBuddyEventHandle addBuddyHandler;
		private event OnLogEventHandler logHandler;
		private event OnErrorEventHandler errorHandler;
		private event System.EventHandler logoutHandler;
		private event System.EventHandler statusChangedHandler;
		private event System.EventHandler loginHandler;
		private event System.EventHandler nicknameChangedHandler;
		private event System.EventHandler receiveBuddyListHandler;
		private event System.EventHandler receiveGroupListHandler;
		
		/// <summary>
		/// Login replaces this client on each attempt; the initial instance is only disconnected
		/// there.
		/// </summary>
		protected Synoren.net.SocketClient socket = new Synoren.net.SocketClient();
		/// <summary>
		/// IMServer and IMServerPort must be set before Login, which resolves the host name through
		/// DNS.
		/// </summary>
		protected string IMServer = "";
		protected int IMServerPort;
		/// <summary>
		/// Proxy for the remote service. Its HTTPS calls are subject to the certificate policy
		/// installed in the constructor.
		/// </summary>
		protected Synoren.IM.com.prirorel.www1.Service imService = new Synoren.IM.com.prirorel.www1.Service();
		protected string LicenseUser;
		protected string LicensePassword;
		
		protected string LicenseServer = "";
		
		public IMBase()
		{
			// ServicePointManager.CertificatePolicy is process-wide. Constructing any IMBase
			// therefore replaces the policy for every WebRequest in the application domain, not
			// just for this instance.
			System.Net.ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();
			// The default credentials for the service calls come from ProtocolUtilities;
			// subclasses can overwrite these protected fields.
			LicenseUser = ProtocolUtilities.TrialVersionTag;
			LicensePassword = ProtocolUtilities.RegistrationCode;
		}
		
		public virtual void  Login()
		{
			if (Logined)
			{
				return ;
			}
			
			// Any previous connection is disconnected before a fresh client replaces it.
			if (socket != null)
			{
				socket.Disconnect();
			}
			
			socket = new Synoren.net.SocketClient();
			// The callbacks are attached before Connect, so connect, error and data notifications
			// reach the virtual handlers from the start.
			socket.OnConnected = new Synoren.net.ConnectHandler(socketOnConnect);
			socket.OnDisconnected = new Synoren.net.CloseHandler(socketOnDisconnect);
			socket.OnError = new Synoren.net.ErrorHandler(socketOnError);
			socket.OnDataReceived = new Synoren.net.DataHandler(socketOnDataReceive);
			// Uses the first address DNS returns for IMServer. A failed lookup throws here, before
			// the log event is raised.
			socket.Connect(new System.Net.IPEndPoint(System.Net.Dns.GetHostEntry(IMServer).AddressList[0], IMServerPort));
			
			RaiseOnLog(this, Resources.StringTable.GetString("", 2057867702));
		}
		
		/// <summary>
		/// Empty hook that subclasses override to act once the socket connects.
		/// </summary>
		protected virtual void  socketOnConnect(System.Object sender)
		{
		}
		
		/// <summary>
		/// Only disconnects the socket. The loop body runs at most once because of the break, so it
		/// behaves as an if on IsConnected.
		/// </summary>
		public virtual void  Logout()
		{
			if (socket != null)
			{
				while (socket.IsConnected)
				{
					socket.Disconnect();
					break;
				}
			}
		}
		
		/// <summary>
		/// A socket-side disconnect is routed through Logout, so an override of Logout also runs
		/// when the connection drops.
		/// </summary>
		protected virtual void socketOnDisconnect(System.Object sender)
		{
			Logout();
		}
		
		/// <summary>
		/// Forwards the socket's error text to OnError, passing this object rather than the socket
		/// as sender.
		/// </summary>
		protected virtual void socketOnError(System.Object sender, System.String ex)
		{
			if (errorHandler != null)
			{
				errorHandler(this, ex);
			}
		}
		
		/// <summary>
		/// The base version ignores the received bytes; subclasses override it to handle incoming
		/// data.
		/// </summary>
		protected virtual void  socketOnDataReceive(System.Object sender, byte[] socketBuffer, int socketBufferSize)
		{
		}
	}
}
