/*
 * Runs a client for a binary-framed instant-messaging protocol on top of IMBase: every outgoing
 * request is an EntryArchive whose header holds a service number, a status and the session id,
 * followed by YahooPacket label/payload entries. Login fetches a capacity page to choose the
 * server, and then the base class connects. After that the handshake runs through the socket
 * callbacks: the connect frame (76), the auth request (87), the challenge answer (84), and finally
 * the buddy list (241), which sets Logined and raises the login events. socketOnDataReceive
 * gathers incoming bytes in a shared stream, cuts them into frames and sends each frame to a
 * handler chosen by its service number. The public senders return silently until Logined is true.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

namespace Synoren.IM.Yahoo
{

	// Implementation of Yahoo! Messenger based on IMBase
	public class YahooClient : IMBase {

	    #region private constants
		private const string YMSG_HEADER = "YMSG";
		/// <summary>
		/// Sent as the payload of entry "244" in the authentication frame built by ReceiveAuthMsg.
		/// </summary>
		private const string YMSG_MSG_ID = "2097087";
		/// <summary>
		/// Sent as the last entry of the authentication frame built by ReceiveAuthMsg.
		/// </summary>
		private const string YMSG_VERSION = "9.0.0.2162";
		#endregion

		// public values
		public int Status;

		/// <summary>
		/// Chosen at random on each Login and written into the header of every frame that sets
		/// SessionId; SendAuthRequest leaves it unset.
		/// </summary>
		private int sessionID;

		private Hashtable pendingMedia = new Hashtable();

		/// <summary>
		/// Holds bytes received but not yet parsed. Its Position marks how far parsing has
		/// consumed, and it is replaced with a new empty stream whenever every byte has been read.
		/// </summary>
		private MemoryStream receiveStream = new MemoryStream();

		/// <summary>
		/// Filled by ReceiveCookies and again by the result of the auth service in ReceiveAuthMsg,
		/// whose values overwrite these just before the auth frame sends them as entries 277 and
		/// 278.
		/// </summary>
		private string yCookie = "";
		private string tCookie = "";

		#region public events

		// Define the OnBuddyTyping event		
		public event OnBuddyEventHandle OnBuddyTyping;
		/// <summary>
		/// Each Raise helper checks for subscribers first, so raising an event with no handlers
		/// does nothing and does not throw.
		/// </summary>
		protected void RaiseBuddyTyping(object sender,string ev) {
			if ( OnBuddyTyping != null ) {
				OnBuddyTyping(sender,ev);
			}
		}

		// Define OnAddGroup event
		public event OnGroupEventHandle OnAddGroup;
		protected void RaiseAddGroup(object sender, string group) {
			if (OnAddGroup != null) {
				OnAddGroup(sender, group);
			}
		}

		// Define OnBuddyAddYouRequest event
		public event OnBuddyAddYouRequestYahooEventHandler OnBuddyAddYouRequest;
		/// <summary>
		/// acceptRequest is passed by ref, so a handler decides the answer by setting it; whatever
		/// value it holds when the handlers return is what ReceiveAddContactMsg sends back.
		/// </summary>
		protected void RaiseBuddyAddYouRequest(object sender,string buddy,string message, ref bool acceptRequest) {
			if (OnBuddyAddYouRequest != null) {
				OnBuddyAddYouRequest(sender,buddy,message, ref acceptRequest);
			}
		}


		// Define the OnFileSessionAccept event
		public event OnYAHOOFileSessionAcceptEventHandle	OnFileSessionAccept;
		protected void RaiseFileSessionAccept(object sender,YMFileSession YahooFileSessionInfo, ref bool accept)
		{
			if ( OnFileSessionAccept != null )
			{
				OnFileSessionAccept(sender, YahooFileSessionInfo, ref accept);
			}
		}

		// Define the OnFileSessionStart event
		public event OnYAHOOFileSessionEventHandle	OnFileSessionStart;
		protected void RaiseFileSessionStart(object sender,YMFileSession YahooFileSessionInfo)
		{
			if ( OnFileSessionStart != null )
			{
				OnFileSessionStart(sender, YahooFileSessionInfo);
			}
		}

		// Define the OnFileSessionEnd event
		public event OnYAHOOFileSessionEventHandle	OnFileSessionEnd;
		protected void RaiseFileSessionEnd(object sender,YMFileSession YahooFileSessionInfo)
		{
			if ( OnFileSessionEnd != null )
			{
				OnFileSessionEnd(sender, YahooFileSessionInfo);
			}
		}
		#endregion

		#region constructor
		/// <summary>
		/// Sets a default server and port 5050. Login can replace IMServer with the address it
		/// finds on the capacity page.
		/// </summary>
		public YahooClient() {
			IMServer = Resources.StringTable.Decrypt("lgfjifmjfgdknbkkjfblmfilneplbbgmjfnmodencelngecodejopppobdhpkdopfdfa", 442209528);
			IMServerPort = 5050;
		}
		#endregion

		#region method functions

		/// <summary>
		/// Sends a service 75 frame with header status 22 and six fixed-order entries, two of which
		/// are our Account and the target buddy. It does nothing before login.
		/// </summary>
		public void SendTypingMessage(string buddy) {
			if ( ! Logined )
				return;

			EntryArchive frame = new EntryArchive();
			frame.Service = 75;
			frame.Status = 22;
			frame.SessionId = sessionID;

			YahooPacket pair1 = new YahooPacket();
			pair1.Label = Resources.StringTable.Decrypt("gdfdidmd", 409351426);
			pair1.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("olonamfoelmokkdpmkkpckba", 86761066));
			frame.Entries.Add(pair1);

			YahooPacket pair2 = new YahooPacket();
			pair2.Label = Resources.StringTable.Decrypt("gbba", 512098533);
			pair2.Payload = System.Text.Encoding.Default.GetBytes(Account);
			frame.Entries.Add(pair2);

			YahooPacket pair3 = new YahooPacket();
			pair3.Label = Resources.StringTable.Decrypt("njajnjhj", 1257148524);
			pair3.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("nhdh", 624194397));
			frame.Entries.Add(pair3);

			YahooPacket pair4 = new YahooPacket();
			pair4.Label = Resources.StringTable.Decrypt("plcholjh", 1958048398);
			pair4.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("moii", 1879083195));
			frame.Entries.Add(pair4);

			YahooPacket pair5 = new YahooPacket();
			pair5.Label = Resources.StringTable.Decrypt("odch", 1473540617);
			pair5.Payload = System.Text.Encoding.Default.GetBytes(buddy);
			frame.Entries.Add(pair5);

			YahooPacket pair6 = new YahooPacket();
			pair6.Label = Resources.StringTable.Decrypt("hmnkdmelamllplcm", 350334358);
			pair6.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("gifo", 1936188757));
			frame.Entries.Add(pair6);
			socket.Send(frame.ToBytes());
		}

		/// <summary>
		/// Sends a header-only service 18 frame that carries the current Status and session id.
		/// </summary>
		public void SendKeepAlive() {
			if ( ! Logined )
				return;
			EntryArchive frame= new EntryArchive();
			frame.Service=18;
			frame.SessionId=sessionID;
			frame.Status=Status;
			socket.Send(frame.ToBytes());
		}

		/// <summary>
		/// Sends a service 132 request holding our account, the buddy's account and its group.
		/// BuddyList is not changed here; ReceiveDeleteBuddyMsg removes the entry when a service
		/// 132 frame comes in.
		/// </summary>
		public void DeleteBuddy(YahooBuddy yb) {
			if ( ! Logined ) 
				return;
			EntryArchive frame= new EntryArchive();
			frame.Service=132;
			frame.SessionId=sessionID;
			frame.Status=Status;

			YahooPacket pair1 = new YahooPacket();
            pair1.Label = Resources.StringTable.Decrypt("iceh", 1744139255);
            pair1.Payload = System.Text.Encoding.Default.GetBytes(Account);
            frame.Entries.Add(pair1);

			YahooPacket pair2 = new YahooPacket();
            pair2.Label = Resources.StringTable.Decrypt("eikk", 212970061);
			pair2.Payload = System.Text.Encoding.Default.GetBytes(yb.Account);
			frame.Entries.Add(pair2);

			YahooPacket pair3 = new YahooPacket();
            pair3.Label = Resources.StringTable.Decrypt("hbjkdbal", 362653921);
			pair3.Payload = System.Text.Encoding.Default.GetBytes(yb.Group);
			frame.Entries.Add(pair3);

			socket.Send(frame.ToBytes());
		}

		/// <summary>
		/// Sends a service 131 frame with ten entries: the request message, the group, our Account
		/// and the buddy, plus fixed values. The local BuddyList changes only once a service 131
		/// frame is handled by ReceiveAddBuddyMsg.
		/// </summary>
		public void AddBuddy(string group, string buddy, string requestMessage) 
		{
			if ( ! Logined )
				return;
			EntryArchive frame= new EntryArchive();
			frame.Service=131;
			frame.SessionId=sessionID;
			frame.Status=Status;

			YahooPacket pair1 = new YahooPacket();
            pair1.Label = Resources.StringTable.Decrypt("pegepene", 1108100638);
            pair1.Payload = System.Text.Encoding.Default.GetBytes(requestMessage);
            frame.Entries.Add(pair1);

            YahooPacket pair2 = new YahooPacket();
            pair2.Label = Resources.StringTable.Decrypt("gcpgccgh", 1078161136);
            pair2.Payload = System.Text.Encoding.Default.GetBytes(group);
            frame.Entries.Add(pair2);

            YahooPacket pair3 = new YahooPacket();
            pair3.Label = Resources.StringTable.Decrypt("ifaadfha", 1994194975);
            pair3.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("cnbg", 1963221409));
            frame.Entries.Add(pair3);

            YahooPacket pair4 = new YahooPacket();
            pair4.Label = Resources.StringTable.Decrypt("kblj", 2113051369);
            pair4.Payload = System.Text.Encoding.Default.GetBytes(Account);
            frame.Entries.Add(pair4);

            YahooPacket pair5 = new YahooPacket();
            pair5.Label = Resources.StringTable.Decrypt("bpmblodckokc", 2118917310);
            pair5.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("jpkmepbnjpin", 1378732742));
            frame.Entries.Add(pair5);

            YahooPacket pair6 = new YahooPacket();
            pair6.Label = Resources.StringTable.Decrypt("nkilhkplekgm", 402962554);
            pair6.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("cijenhafcihf", 660425039));
            frame.Entries.Add(pair6);

            YahooPacket pair7 = new YahooPacket();
            pair7.Label = Resources.StringTable.Decrypt("cbln", 1787550427);
            pair7.Payload = System.Text.Encoding.Default.GetBytes(buddy);
            frame.Entries.Add(pair7);

            YahooPacket pair8 = new YahooPacket();
            pair8.Label = Resources.StringTable.Decrypt("hicdeijdciae", 1996829268);
            pair8.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("bfdb", 557323041));
            frame.Entries.Add(pair8);

            YahooPacket pair9 = new YahooPacket();
            pair9.Label = Resources.StringTable.Decrypt("klemellmclcn", 590726279);
            pair9.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("bihomhoobifp", 763488078));
            frame.Entries.Add(pair9);

            YahooPacket pair10 = new YahooPacket();
            pair10.Label = Resources.StringTable.Decrypt("mgoeggffggmf", 1110724153);
            pair10.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("lhpbghgclhnc", 1217208136));
            frame.Entries.Add(pair10);

			socket.Send(frame.ToBytes());
		}

		/// <summary>
		/// Drops the message silently when the buddy is not in BuddyList, or when its Status is
		/// 1515563606 or 12. Otherwise it passes the message to sendMessageInline.
		/// </summary>
		public void SendMessage(string buddy, string message) {
			if ( ! Logined )
				return;

			if ( BuddyList.ContainsKey(buddy) ) {
				YahooBuddy yb = (YahooBuddy) BuddyList[buddy];
				if ((yb.Status != 1515563606)&&(yb.Status != 12)) {
					sendMessageInline(buddy, message);
				}
			}
		}

		/// <summary>
		/// Switching to 12 sends a single service 197 frame. Switching to any other value sends a
		/// 197 frame first if the current Status is 12, and then a 198 frame. Both paths end by
		/// storing the new status and raising OnStatusChanged.
		/// </summary>
		public void ChangeStatus(int status, string statusMessage) {
			if ( ! Logined )
				return;

			EntryArchive Frame=new EntryArchive();
			Frame.SessionId=sessionID;
			YahooPacket pair = null;
			// Only one 197 frame is sent on this path; no 198 status frame goes out.
			if (status == 12)
			{
				Frame.Service=197;
				Frame.Status=0;
				pair = new YahooPacket();
				pair.Label=Resources.StringTable.Decrypt("kobmjoim", 1114685881);
				pair.Payload=System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("ecoc", 1493577202));
				Frame.Entries.Add(pair);
				socket.Send(Frame.ToBytes());
			}
			else
			{
				// This checks the field Status, which still holds the old value, not the
				// parameter. For example, ChangeStatus(99, "x") while Status is 12 sends a
				// one-entry 197 frame and then a five-entry 198 frame.
				if (Status == 12)
				{
					Frame.Service=197;
					Frame.Status=0;
					pair = new YahooPacket();
					pair.Label=Resources.StringTable.Decrypt("peeloell", 739095582);
					pair.Payload=System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("oaca", 2109080029));
					Frame.Entries.Add(pair);
					socket.Send(Frame.ToBytes());
					// The same frame object is reused for the 198 frame, so its entries must be
					// cleared or the 197 entry would be sent again with it.
					Frame.Entries.Clear();
				}
				Frame.Service=198;
				Frame.Status=0;

				pair = new YahooPacket();
				pair.Label=Resources.StringTable.Decrypt("bhglngnl", 735491648);
				// The status number is sent as decimal text, so 99 becomes the bytes "99". The
				// status message that follows is encoded as UTF-8 rather than the default code
				// page.
				pair.Payload=System.Text.Encoding.Default.GetBytes(System.Convert.ToString(status));
				Frame.Entries.Add(pair);

				pair = new YahooPacket();
				pair.Label=Resources.StringTable.Decrypt("gihdliod", 364328789);
				pair.Payload=System.Text.Encoding.UTF8.GetBytes(statusMessage);
				Frame.Entries.Add(pair);

				pair = new YahooPacket();
				pair.Label=Resources.StringTable.Decrypt("beiimdpi", 588679176);
				pair.Payload=System.Text.Encoding.UTF8.GetBytes(Resources.StringTable.Decrypt("bhnp", 1435303232));
				Frame.Entries.Add(pair);

				// Only status 99 adds two more fixed entries, which makes five entries instead of
				// three.
				if (status == 99)
				{
					pair = new YahooPacket();
					pair.Label=Resources.StringTable.Decrypt("kjdnkjkn", 275632998);
					pair.Payload=System.Text.Encoding.UTF8.GetBytes(Resources.StringTable.Decrypt("kmib", 932059290));
					Frame.Entries.Add(pair);

					pair = new YahooPacket();
					pair.Label=Resources.StringTable.Decrypt("jkpcnkgdjknd", 16985976);
					pair.Payload=System.Text.Encoding.UTF8.GetBytes(Resources.StringTable.Decrypt("gmbh", 1112240534));
					Frame.Entries.Add(pair);
				}

				socket.Send(Frame.ToBytes());
			}

			// The field and the event are updated right after the send calls, without waiting for
			// any reply from the server.
			Status=status;
			RaiseOnStatusChanged(this, new EventArgs());
		}

		public void SendOfflineMessage(string buddy, string message) {
			throw new Exception(Resources.StringTable.Decrypt("ecenfdlnpccohoiokcapgchppboppcfancmahcdbhbkbpmacfbicmbpcgmfdjandpaeepalempbfaajfippffpggdpngjpehiklhhocihojifoajlohjloojlnfkdjmkjodlmnklpnbmhiimdnpmdngncmnnameokmlodicp", 1435816912));
		}
		/// <summary>
		/// The header status is the buddy's stored Status, or 1515563606 when the buddy is unknown.
		/// The message is shortened by ProtocolUtilities.TruncateMessage and sent as UTF-8, but
		/// OnMessageSent is raised with the original, untruncated message.
		/// </summary>
		public void sendMessageInline(string buddy, string message) {	
			if ( !Logined ) {
				return;
			}
			EntryArchive Frame = new EntryArchive();
			Frame.Service = 6;
			Frame.SessionId = sessionID;

			if (BuddyList.ContainsKey(buddy))
			{
				YahooBuddy yb = (YahooBuddy) BuddyList[buddy];
				Frame.Status = yb.Status;
			}
			else
			{
				Frame.Status = 1515563606;
			}
		
			YahooPacket pair2 = new YahooPacket();
			pair2.Label = Resources.StringTable.Decrypt("loib", 927733946);
			pair2.Payload = System.Text.Encoding.Default.GetBytes(Account);
			Frame.Entries.Add(pair2);

			YahooPacket pair3 = new YahooPacket();
			pair3.Label = Resources.StringTable.Decrypt("gafj", 1086362833);
			pair3.Payload = System.Text.Encoding.Default.GetBytes(buddy);
			Frame.Entries.Add(pair3);

			YahooPacket pair4 = new YahooPacket();
			pair4.Label = Resources.StringTable.Decrypt("mlekmllk", 1780262027);
			pair4.Payload = System.Text.Encoding.UTF8.GetBytes(ProtocolUtilities.TruncateMessage(message));
			Frame.Entries.Add(pair4);

			YahooPacket pair6 = new YahooPacket();
			pair6.Label = Resources.StringTable.Decrypt("gcejbclj", 1171756013);
			pair6.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("kleo", 528671881));
			Frame.Entries.Add(pair6);

			YahooPacket pair7 = new YahooPacket();
			pair7.Label = Resources.StringTable.Decrypt("gehdaeod", 750139152);
			pair7.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("fkkchjbd", 1518676586));
			Frame.Entries.Add(pair7);

			YahooPacket pair8 = new YahooPacket();
			pair8.Label = Resources.StringTable.Decrypt("jfgoefno", 753788451);
			pair8.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("kchl", 1977464570));
			Frame.Entries.Add(pair8);

			YahooPacket pair9 = new YahooPacket();
			pair9.Label = Resources.StringTable.Decrypt("fblhabcidbji", 1752726243);
			pair9.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("hfpk", 448900903));
			Frame.Entries.Add(pair9);

			socket.Send(Frame.ToBytes());

			RaiseOnMessageSent(this, buddy, message);
		}

		public void SendFile(string buddy, string filename) {
			throw new Exception(Resources.StringTable.Decrypt("knomlofnfomnnjdoaokomnbpfnipfoppdogannnanmebfilblmcccnjcmhadplhdfmodfmfeclmegldfokkflkbgjkigpkpgofghnjnhnjeiljlibkcjbkjjbjakjehkpjokcjflfjmlnddmjikmjibnihinghpnaigojdno", 1104006790));
		}
		#endregion

		#region function override
		/// <summary>
		/// Any pending media is discarded and a new random session id in [0, int.MaxValue) is drawn
		/// for this connection. Exceptions from the HTTP request are not caught and reach the
		/// caller before base.Login runs.
		/// </summary>
		public override void Login()
		{
			pendingMedia.Clear();	
			sessionID=new System.Random().Next(0, int.MaxValue);
			// Get switch server
			HttpWebRequest hr=null;
			HttpWebResponse wr=null;
			string URL="http://vcs1.msg.yahoo.com/capacity";
			hr=(HttpWebRequest)HttpWebRequest.Create(URL);
			hr.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0)";
			hr.KeepAlive = true;
			hr.Method="GET";
			wr=(HttpWebResponse)hr.GetResponse();
			StreamReader sr = new StreamReader(wr.GetResponseStream(), System.Text.Encoding.UTF8);
			string sUrl = sr.ReadToEnd();
			wr.Close();
			// Splitting on both '\r' and '\n' leaves empty strings between CRLF pairs. Those empty
			// strings never match the prefix test, so they do no harm.
			string[] sArr = sUrl.Split(new char[] {'\r', '\n'});
			string sSearch="CS_IP_ADDRESS=";
			for (int i=0; i < sArr.Length; i++ ) {
				string sCurr = sArr[i];
				// Only a line that starts with the key is used, and the first such line wins. For
				// example, "CS_IP_ADDRESS=abc" sets IMServer to "abc". If no line matches,
				// IMServer keeps its previous value.
				if (sCurr.IndexOf(sSearch) == 0)
				{
					string foundServer= sCurr.Substring(sSearch.Length, sCurr.Length-sSearch.Length);
					IMServer = foundServer;
					break;
				}
			}
			// Called last, so IMServer already holds the address chosen above when the base login
			// runs.
			base.Login();
		}
		
		/// <summary>
		/// The lists are cleared whether or not we were logged in. OnLogout fires only when Logined
		/// was true, so a second Logout raises nothing.
		/// </summary>
		public override void Logout() {
			base.Logout();
			BuddyList.Clear();
			GroupList.Clear();
			if (Logined)
			{
				Logined = false;
				RaiseOnLogout(this, new EventArgs());
			}
		}
		#endregion
		#region socket events
		/// <summary>
		/// The first frame after connecting is a header-only service 76. The server's service 76
		/// reply is what triggers SendAuthRequest in socketOnDataReceive.
		/// </summary>
		protected override void socketOnConnect(object sender) {
			EntryArchive frame = new EntryArchive();
			frame.Service = 76;
			frame.Status = Status;
			frame.SessionId = sessionID;
			socket.Send(frame.ToBytes());
			RaiseOnLog(this, Resources.StringTable.Decrypt("enmnaodokokoonbpinipioppmigajnnainebcnlbenccmmjcnladgmhdamodphfemhmejhdf", 39246974));
		}

		protected override void socketOnDataReceive(object sender, byte[] socketBuffer, int socketBufferSize) {
			// Records where parsing stopped, so that new bytes can be appended at the end and
			// parsing can resume from that point.
			long oldReceiveStreamPosition = receiveStream.Position;

			// Write the bytes to the end of our read stream
			receiveStream.Seek(0, SeekOrigin.End);
			receiveStream.Write(socketBuffer, 0, socketBufferSize);
			receiveStream.Seek(oldReceiveStreamPosition, SeekOrigin.Begin);
		
			// Reads as many whole frames as the buffered bytes allow. For example, a 50-byte chunk
			// holding frames of 30 and 20 bytes: the first read leaves Position at 30 and the
			// frame is dispatched; the second read reaches 50, the stream is reset, the second
			// frame is still dispatched, and the loop ends because 0 < 0 is false.
			while (receiveStream.Position < receiveStream.Length) 
			{
				EntryArchive fr = new EntryArchive();
				
                // When no frame can be read, the loop stops, and the next call resumes from
                // whatever Position the stream was left at.
                if (!fr.TryRead(receiveStream))
				{
					break; // can not read
				} 
                // Dropping a fully consumed stream keeps the buffer from growing without limit.
                // The frame already in fr is unaffected and is still dispatched below.
                if (receiveStream.Position == receiveStream.Length)
				{
					// reached end of length, reset stream
	                receiveStream = new MemoryStream();
				}

				// The handlers run on the thread that received the data, and several of them send
				// frames back through socket during dispatch. Service numbers not listed here are
				// ignored.
				switch (fr.Service)
				{
					case 1:
					case 2:
					case 3:
					case 4:
					case 7:
					case 8:
					case 10:
					case 40:
					case 198:
					case 240:
						ReceiveStatus(fr);
						break;
					case 6:
					case 20:
					case 42:
						ReceiveMessage(fr);
						break;
					case 75:
						ReceiveTypingMsg(fr);
						break;
					case 76:
						SendAuthRequest();
						break;
					case 84:
						ReceiveIMError(fr);
						break;
					case 85:
						ReceiveCookies(fr);
						break;
					case 87:
						ReceiveAuthMsg(fr);
						break;
					case 131:
						ReceiveAddBuddyMsg(fr);
						break;
					case 132:
						ReceiveDeleteBuddyMsg(fr);
						break;
					case 214:
						ReceiveAddContactMsg(fr);
						break;
					case 220:
						ReceiveService220(fr);
						break;
					case 221:
						ReceiveService221(fr);
						break;
					case 222:
						ReceiveService222(fr);
						break;
					case 241:
						ReceiveBuddyList(fr);
						break;
					default:
						break;
				}
			}
		}
		#endregion
		#region data receive
		private void ReceiveService220(EntryArchive fr)
		{
		}

		private void ReceiveService222(EntryArchive fr)
		{
		}

		private void ReceiveService221(EntryArchive fr)
		{
		}

		/// <summary>
		/// Uses the first entry with the matching label. The event is raised before removal, so
		/// handlers can still find the buddy in BuddyList.
		/// </summary>
		private void ReceiveDeleteBuddyMsg(EntryArchive fr)
		{
			string nickname = null;
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("nheg", 1837392966))
				{
					nickname = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
					break;
				}
			}
			if (nickname == null)
			{
				return;
			}
			if (BuddyList.ContainsKey(nickname))
			{
				RaiseOnDeleteBuddy(this, nickname);
				BuddyList.Remove(nickname);
			}
		}

		/// <summary>
		/// Later matching entries overwrite earlier ones, and both the name and the group must be
		/// present. OnAddGroup fires for an unknown group, but GroupList itself is not updated
		/// here. A buddy already in the list is left unchanged.
		/// </summary>
		private void ReceiveAddBuddyMsg(EntryArchive fr)
		{
			string Nickname = null;
			string groupName = null;
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("khhk", 94807875))
				{
					Nickname = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
				if (p.Label == Resources.StringTable.Decrypt("mmimimpm", 1964755094))
				{
					groupName = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
			}
			if ((Nickname == null) || (groupName == null))
			{
				return;
			}
			if (!GroupList.ContainsKey(groupName))
			{
				RaiseAddGroup(this, groupName);
			}
			if (BuddyList.ContainsKey(Nickname))
			{
				return;
			}
			YahooBuddy yb = new YahooBuddy();
			yb.Account = Nickname;
			yb.Group = groupName;
			BuddyList.Add(yb.Account, yb);
			RaiseOnAddBuddy(this, Nickname);
		}

		/// <summary>
		/// result defaults to 0 and acceptRequest defaults to true, so a handler that leaves
		/// acceptRequest alone accepts. A non-numeric result payload makes Convert.ToInt32 throw a
		/// FormatException.
		/// </summary>
		private void ReceiveAddContactMsg(EntryArchive fr)
		{
			int result = 0;
			string userAdd = null;
			string msg = "";
			bool acceptRequest = true;
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("gpmnfpdo", 25877701))
				{
					result = System.Convert.ToInt32(System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length));
				}
				if (p.Label == Resources.StringTable.Decrypt("acli", 384207596))
				{
					userAdd = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
				if (p.Label == Resources.StringTable.Decrypt("gmbggmig", 579428757))
				{
					msg = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
			}
			// A result of 2 is ignored, and so is the whole request when nobody subscribes to
			// OnBuddyAddYouRequest; in both cases no reply frame is sent.
			if (result == 2)
			{
				return;
			}
			if (OnBuddyAddYouRequest == null)
			{
				return;
			}

			EntryArchive Frame;
			YahooPacket pair;
			// For a user already in BuddyList, only result 1 is answered, with a single service
			// 214 reply; the add-back below is skipped.
			if (BuddyList.ContainsKey(userAdd))
			{
				if (result != 1)
				{
					return;
				}
				RaiseBuddyAddYouRequest(this, userAdd, msg, ref acceptRequest);
				Frame = new EntryArchive();
				Frame.Service = 214;
				Frame.Status = Status;
				Frame.SessionId = sessionID;

				pair = new YahooPacket();
				pair.Label = Resources.StringTable.Decrypt("dgmg", 822438962);
				pair.Payload = System.Text.Encoding.Default.GetBytes(Account);
				Frame.Entries.Add(pair);

				pair = new YahooPacket();
				pair.Label = Resources.StringTable.Decrypt("klee", 1706968197);
				pair.Payload = System.Text.Encoding.Default.GetBytes(userAdd);
				Frame.Entries.Add(pair);

				pair = new YahooPacket();
				pair.Label = Resources.StringTable.Decrypt("cmkcbmbd", 1213082257);
				// The reply uses one of two fixed payloads, depending on the handler's decision.
				if (acceptRequest)
					pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("hpel", 1359262918));
				else
					pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("ebaf", 1773490146));
				Frame.Entries.Add(pair);

				socket.Send(Frame.ToBytes());
				return;
			}

			// For a user not yet in the list, a service 214 reply is sent first. Then, only if the
			// request was accepted, a service 131 add-buddy frame follows, carrying the
			// requester's own message.
			RaiseBuddyAddYouRequest(this, userAdd, msg, ref acceptRequest);
			Frame = new EntryArchive();
			Frame.Service = 214;
			Frame.Status = Status;
			Frame.SessionId = sessionID;

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("jfkj", 211524136);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Account);
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("jpfg", 141452740);
			pair.Payload = System.Text.Encoding.Default.GetBytes(userAdd);
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("kneojnlo", 1114629289);
			if (acceptRequest)
				pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("kbnk", 293973225));
			else
				pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("jjbf", 1590120807));
			Frame.Entries.Add(pair);

			socket.Send(Frame.ToBytes());

			if (!acceptRequest)
			{
				return;
			}

			// add the requesting user back
			Frame = new EntryArchive();
			Frame.Service = 131;
			Frame.SessionId = sessionID;
			Frame.Status = Status;

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("hkadhkhd", 2035232886);
			pair.Payload = System.Text.Encoding.Default.GetBytes(msg);
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("mhoaihfb", 2002718278);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("ghddpjkddjbemiiecjpefigfbjnf", 24392496));
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("mciohcpo", 852879347);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("jcbf", 1822904568));
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("acmo", 1155460079);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Account);
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("jhajdhhjchoj", 1578078278);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("jbhnebonjbfo", 2084820710));
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("jpkldpbmapim", 1551481542);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("nlfailmanldb", 392365450));
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("kang", 1122004179);
			pair.Payload = System.Text.Encoding.Default.GetBytes(userAdd);
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("pkbcjkichkpc", 178987388);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("ahdhlgkhahbi", 777483069));
			Frame.Entries.Add(pair);

			pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("hnhnbnonbnfo", 1992480676);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("mehcheocmefd", 2063345433));
			Frame.Entries.Add(pair);

			socket.Send(Frame.ToBytes());
		}

		/// <summary>
		/// The typing event fires only when the sender entry is present and the text entry equals a
		/// fixed marker string. Any other text in a service 75 frame is ignored.
		/// </summary>
		private void ReceiveTypingMsg(EntryArchive fr)
		{
			string MsgFrom = null;
			string MsgString = null;
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("ebaagbha", 4325344))
				{
					MsgString = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
				if (p.Label == Resources.StringTable.Decrypt("dbfa", 1319109855))
				{
					MsgFrom = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
			}

			if (MsgString == null)
			{
				return;
			}

			if (MsgFrom != null && MsgString == Resources.StringTable.Decrypt("onlkaoclenjlkmammmhmcmom", 549432202))
			{
				RaiseBuddyTyping(this, MsgFrom);
			}
		}
		
		private void ReceiveMessage(EntryArchive fr)
		{
			// offline messages are not delivered
			if (fr.Status == 5)
			{
				return;
			}

			// The sender is decoded with the default code page and the text as UTF-8, matching how
			// sendMessageInline encodes them. Frames missing either entry are dropped.
			string MsgFrom = null;
			string MsgString = null;
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("cpog", 547057342))
				{
					MsgFrom = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
				}
				if (p.Label == Resources.StringTable.Decrypt("kcjjkcak", 1745393913))
				{
					MsgString = System.Text.Encoding.UTF8.GetString(p.Payload, 0, p.Payload.Length);
				}
			}

			if ((MsgFrom == null) || (MsgString == null))
			{
				return;
			}

			// Incoming text is shortened the same way outgoing text is before it reaches OnMessage
			// handlers.
			MsgString = ProtocolUtilities.TruncateMessage(MsgString);
			RaiseOnMessage(this, MsgFrom, MsgString);
		}
		
		private void ReceiveStatus(EntryArchive fr)
		{
			// For service 2 only the first entry with the matching label is looked at, because the
			// break follows whichever branch runs.
			if (fr.Service == 2)
			{
				foreach (YahooPacket p in fr.Entries)
				{
					if (p.Label != Resources.StringTable.Decrypt("ofke", 855460391))
					{
						continue;
					}
					string userLogoff = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
					// When the named user is our own account, the whole session is torn down
					// locally. OnStatusChanged is raised before OnLogout, and nothing is raised if
					// we were already logged out.
					if (userLogoff == Account)
					{
						if (Logined)
						{
							GroupList.Clear();
							BuddyList.Clear();
							Logined = false;
							Status = 1515563606;
							RaiseOnStatusChanged(this, new EventArgs());
							RaiseOnLogout(this, new EventArgs());
						}
					}
					else if (BuddyList.ContainsKey(userLogoff))
					{
						YahooBuddy yb = (YahooBuddy) BuddyList[userLogoff];
						yb.Status = 1515563606;
						RaiseOnBuddyStatusChanged(this, yb.Account);
					}
					break;
				}
				return;
			}

			// For each id entry that names a known buddy, the first status entry at or after that
			// id is used. Pairing therefore relies on each id being followed by its own status
			// entry. For example, entries [id A, status 1, id B, status 99, message "x"] give A
			// status 1, and B status 99 with message "x".
			for (int i = 0; i < fr.Entries.Count; i++)
			{
				YahooPacket idPacket = (YahooPacket) fr.Entries[i];
				if (idPacket.Label != Resources.StringTable.Decrypt("enjk", 56535453))
				{
					continue;
				}
				string nickname = System.Text.Encoding.Default.GetString(idPacket.Payload, 0, idPacket.Payload.Length);
				if (!BuddyList.ContainsKey(nickname))
				{
					continue;
				}
				for (int k = i; k < fr.Entries.Count; k++)
				{
					YahooPacket statusPacket = (YahooPacket) fr.Entries[k];
					if (statusPacket.Label != Resources.StringTable.Decrypt("kdjbgdac", 2031819017))
					{
						continue;
					}
					YahooBuddy yb = (YahooBuddy) BuddyList[nickname];
					// The status payload is decimal text; a non-numeric payload makes
					// Convert.ToInt32 throw.
					yb.Status = System.Convert.ToInt32(System.Text.Encoding.Default.GetString(statusPacket.Payload, 0, statusPacket.Payload.Length));
					// Only status 99 reads a status message, taken from the first message entry at
					// or after the status entry. For other statuses the buddy keeps its previous
					// StatusMessage.
					if (yb.Status == 99)
					{
						for (int m = k; m < fr.Entries.Count; m++)
						{
							YahooPacket messagePacket = (YahooPacket) fr.Entries[m];
							if (messagePacket.Label == Resources.StringTable.Decrypt("gokllobm", 716094133))
							{
								yb.StatusMessage = System.Text.Encoding.UTF8.GetString(messagePacket.Payload, 0, messagePacket.Payload.Length);
								break;
							}
						}
					}
					RaiseOnBuddyStatusChanged(this, nickname);
					break;
				}
			}
		}

		/// <summary>
		/// Only entries labelled "59" are read. The first character picks the cookie and the first
		/// two characters are removed, so "Yxabc" stores "abc" in yCookie. A later cookie of the
		/// same kind replaces an earlier one.
		/// </summary>
		private void ReceiveCookies(EntryArchive fr)
		{
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label != "59")
				{
					continue;
				}
				string cookie = System.Text.Encoding.UTF8.GetString(p.Payload, 0, p.Payload.Length);
				if (cookie.Substring(0, 1) == "Y")
				{
					yCookie = cookie.Substring(2, cookie.Length - 2);
				}
				if (cookie.Substring(0, 1) == "T")
				{
					tCookie = cookie.Substring(2, cookie.Length - 2);
				}
			}
		}
		
		/// <summary>
		/// Rebuilds both lists from scratch in entry order. Each group entry becomes the current
		/// group for the buddy entries after it; buddies before any group entry get a null Group.
		/// When an account appears twice, the first occurrence is kept.
		/// </summary>
		private void ReceiveBuddyList(EntryArchive fr)
		{
			RaiseOnLog(this, Resources.StringTable.Decrypt("pokoppbpkpipjpppkpgaeaoaapebmolbfkcceojcepadaohdnnodpofedjmemndfgnkfnnbglnigcjpg", 174647965));
			GroupList.Clear();
			BuddyList.Clear();

			// Group Messages
			string GroupName = null;

			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("chpaoggb", 816451388))
				{
					GroupName = System.Text.Encoding.UTF8.GetString(p.Payload, 0, p.Payload.Length);
					GroupList.Add(GroupName, GroupName);
				}
				if (p.Label == Resources.StringTable.Decrypt("hfle", 1742162720))
				{
					YahooBuddy yb = new YahooBuddy();
					yb.Group = GroupName;
					yb.Account = System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length);
					if (!BuddyList.ContainsKey(yb.Account))
						BuddyList.Add(yb.Account, yb);
				}
			}

			// This is where login completes. Logined becomes true only here, which enables the
			// public senders, and the four events follow in this fixed order.
			Logined = true;
			RaiseOnLogin(this, new EventArgs());
			RaiseOnStatusChanged(this, new EventArgs());
			RaiseOnReceiveGroupList(this, new EventArgs());
			RaiseOnReceiveBuddyList(this, new EventArgs());
		}

		/// <summary>
		/// Answers the server's service 76 frame with a service 87 frame holding only our Account.
		/// No session id is set on this frame.
		/// </summary>
		private void SendAuthRequest()
		{
			EntryArchive frame = new EntryArchive();
			frame.Service = 87;
			frame.Status = Status;

			YahooPacket pair = new YahooPacket();
			pair.Label = Resources.StringTable.Decrypt("ckjn", 1843255665);
			pair.Payload = System.Text.Encoding.Default.GetBytes(Account);
			frame.Entries.Add(pair);

			socket.Send(frame.ToBytes());
		}

		/// <summary>
		/// Uses the first error-code entry found. If none is present, the code stays 0 and the
		/// default message is used, with the number placed between two fixed texts.
		/// </summary>
		private void ReceiveIMError(EntryArchive fr)
		{
			int ErrorCode = 0;
			foreach (YahooPacket p in fr.Entries)
			{
				if (p.Label == Resources.StringTable.Decrypt("iihmfiom", 1485096786))
				{
					ErrorCode = System.Convert.ToInt32(System.Text.Encoding.Default.GetString(p.Payload, 0, p.Payload.Length));
					break;
				}
			}

			switch(ErrorCode)
			{
				case 3:
					FireOnError(this, Resources.StringTable.Decrypt("ekbhgmihlmphdlgillniflejnkljggckgljkdkalpkhlpjolmjfmckmmbfdnmjknmibofjiokipoafgp", 1755869531));
					break;
				case 14:
					FireOnError(this, Resources.StringTable.Decrypt("dleggmlgjmchdmjhogaimkhilkoiikfjblmjeldkkkkknkblgfilmjpldkgmnenmgjengjlnhicomijodiapphhpeeopfdfacimalhdbbhkbkgbcjhicigpcacgdjgndjgeeofleebcfkfjfmfaglahgmfogeffhcamhdfdieekiodbjgphjmcpjbdgkfdnkjdelgdllfobmboimfdanachnkbonicfolbmodcdpbbkphnaa", 1198613594));
					break;
				default:
					FireOnError(this, Resources.StringTable.Decrypt("pemkfgdlpfklpfbmnfimcgpmgfgnfannheeobflooecpiejpieaadpgaodoacefbhdmbjcdcjckcddbdonhd", 318876666) + ErrorCode + Resources.StringTable.Decrypt("ahgnpfnniieoiklonjcpkjjpjjaaljhabjoahefbnimbpidccjkckibdididjipdkhgeehnemcefcglfhgcglgjgpgahmghhlbohhbfilgmigfdjafkjofbkbfikjfpkheglppmljeemkdlmpecndpingdaogdhoceoohoepidmpjcdahckaocbbgohb", 673437250));
					break;
			}
		}

		/// <summary>
		/// Handles the service 87 challenge. It sends the challenge and the credentials to the
		/// imService helper and, on success, replies with a service 84 frame carrying the response,
		/// both cookies, the message id and the version.
		/// </summary>
		private void ReceiveAuthMsg(EntryArchive fr)
		{
			RaiseOnLog(this, Resources.StringTable.Decrypt("onbcpajclaadmpgdgpndmpeepplebpcflojfloagcohgnnognofhpnmhcodionkinibjlmijkmpjhmgkannkdneljmllmmcmdijmaiannhhn", 810033565));

			EntryArchive frame = new EntryArchive();
			frame.Service = 84;
			frame.Status = Status;
			frame.SessionId = sessionID;

			// This line runs outside the try block, so an exception while reading the challenge
			// entry reaches socketOnDataReceive rather than FireOnError.
			string challengeString = System.Text.Encoding.Default.GetString(fr.GetEntryData(Resources.StringTable.Decrypt("naipfapp", 1072101332)), 0, fr.GetEntryData(Resources.StringTable.Decrypt("hfkmpebn", 1625868830)).Length);
			try
			{
				string challengeResponse = "";
				// The helper returns an array whose element 0 is the challenge response and whose
				// elements 1 and 2 replace yCookie and tCookie.
				string[] result = imService.YahooAuthString2(LicenseUser, LicensePassword, Account, Password, challengeString, sessionID);
				if (result[0] == "Invalid username or password.")
				{
					FireOnError(this, "Invalid username or password.");
					return;
				}
				challengeResponse = result[0];
				yCookie = result[1];
				tCookie = result[2];
				// An empty response ends the method without sending anything and without raising
				// an error, so the handshake stops at this point.
				if (challengeResponse == "")
				{
					return;
				}

				//send authentication!
				YahooPacket pair = new YahooPacket();
				pair.Label = Resources.StringTable.Decrypt("ldha", 2102527754);
				pair.Payload = System.Text.Encoding.Default.GetBytes(Account);
				frame.Entries.Add(pair);

				YahooPacket pair2 = new YahooPacket();
				pair2.Label = Resources.StringTable.Decrypt("gcnn", 619502838);
				pair2.Payload = System.Text.Encoding.Default.GetBytes(Account);
				frame.Entries.Add(pair2);

				YahooPacket pair3 = new YahooPacket();
				pair3.Label = "277";
				pair3.Payload = System.Text.Encoding.Default.GetBytes(yCookie);
				frame.Entries.Add(pair3);

				YahooPacket pair4 = new YahooPacket();
				pair4.Label = "278";
				pair4.Payload = System.Text.Encoding.Default.GetBytes(tCookie);
				frame.Entries.Add(pair4);

				YahooPacket pair5 = new YahooPacket();
				pair5.Label = "307";
				pair5.Payload = System.Text.Encoding.Default.GetBytes(challengeResponse);
				frame.Entries.Add(pair5);

				YahooPacket pair6 = new YahooPacket();
				pair6.Label = "244";
				pair6.Payload = System.Text.Encoding.Default.GetBytes(YMSG_MSG_ID);
				frame.Entries.Add(pair6);

				YahooPacket pair7 = new YahooPacket();
				pair7.Label = Resources.StringTable.Decrypt("klmp", 850263176);
				pair7.Payload = System.Text.Encoding.Default.GetBytes(Account);
				frame.Entries.Add(pair7);

				YahooPacket pair8 = new YahooPacket();
				pair8.Label = Resources.StringTable.Decrypt("abdc", 633217758);
				pair8.Payload = System.Text.Encoding.Default.GetBytes(Resources.StringTable.Decrypt("bjhf", 468801376));
				frame.Entries.Add(pair8);

				YahooPacket pair9 = new YahooPacket();
				pair9.Label = Resources.StringTable.Decrypt("dadgcakgbabh", 1823302354);
				pair9.Payload = System.Text.Encoding.Default.GetBytes(YMSG_VERSION);
				frame.Entries.Add(pair9);

				// The frame bytes are copied through a MemoryStream, and ToArray hands socket.Send
				// the same bytes that ToBytes produced.
				byte[] frameBytes = frame.ToBytes();
				MemoryStream sendStream = new MemoryStream();
				sendStream.Write(frameBytes, 0, frameBytes.Length);
				socket.Send(sendStream.ToArray());
			}
			catch (Exception ex)
			{
				// Any exception from the helper call or from building and sending the frame is
				// reported through FireOnError instead of being thrown.
				FireOnError(this, ex.Message);
			}
		}
		#endregion
	}
}
