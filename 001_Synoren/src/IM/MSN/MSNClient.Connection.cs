/*
 * Handles the client's connection to the notification server and the messages sent over it. The
 * constructor sets a default server, port and a fresh endpoint GUID, and connecting sends a
 * version command. Received bytes are buffered in a message pool that yields complete messages.
 * Each message is parsed and routed by its command name to a handler. Every outgoing command takes
 * the next value of the shared transactionId. Logout sends a DEL SDG that removes this endpoint,
 * then OUT; LogoutAll first signs out every other endpoint held in MPOPList.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Synoren.net;

namespace Synoren.IM.MSN{
	public partial class MSNClient:IMBase
	{
		private string clientName="";
		public string BuddyAvatarDir="";
		private string displayImageFile="";
		/// <summary>
		/// Set in the constructor to a new hyphenated GUID; sent as the epid in From headers, and
		/// LogoutAll uses it to skip this client's own endpoint.
		/// </summary>
		private string endpointId="";
		public uint MAXP2PFileSessionInChatSession=5;
		/// <summary>
		/// Keyed by machine id with MSNMPOP values (LogoutAll casts them); LogoutOtherMachine
		/// removes one entry and Logout clears it.
		/// </summary>
		public Hashtable MPOPList=new Hashtable();
		private string personalMessage="";
		private Uri dispatchUri=new Uri("http://byrdr.omega.contacts.msn.com/abservice/abservice.asmx");
		private string authToken="";
		/// <summary>
		/// Post-incremented on each outgoing command, so the first command sent (the VER on
		/// connect) carries 1 and every later one a higher number.
		/// </summary>
		private int transactionId=1;
		/// <summary>
		/// When non-empty, it is appended after the new text, but only for the three-character
		/// error check in socketOnDataReceive.
		/// </summary>
		private string pendingData="";
		private string authToken2="";
		private CommandValidator commandValidator=new CommandValidator();
		private string LoginEmail=ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("headeehdbeodpdfeidmeiddfgdkfpcbgpcigncpgneghgcnhdceikclinbcjkbjjbcakebhkbbokmafllamliadmfakmcabnpphnmponjpfodpmodpdpipkphpbakoiahopa",1770270743);
		/// <summary>
		/// The initial value is DateTime.MinValue written in round-trip ("o") format.
		/// </summary>
		private string lastChange="0001-01-01T00:00:00.0000000";
		private string displayName="";
		private string personalMessage2="";
		private string friendlyName="";
		/// <summary>
		/// Keeps received bytes across reads until a complete message can be taken out.
		/// </summary>
		private MessagePool messagePool=new NSMessagePool();
		private string contactEmail="";
		private string continuationToken=ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("gcaopchomcoofcfpfcmpjocalnjainabkbiboapbcbgcbancmaedfmkdhacefajenppenpgfjonfmoegholgnkchjojhmoaieohibkoidnfjmnmjhndkgjkkhnblfnilnmplnmgmjlnmmlenhllncmcobljollapmlhpmkopdkfackmajgdbkikbhjbcjjicdjpcijgdjindjjeelilejjcfbijfnhagjghghiogphfhphmhpgdifdkifgbjehijlgpjdhgk",1760419774);
		private string lastError="";
		private string applicationId="";
		private System.DateTime loginTime=System.DateTime.Now;

		public void LogoutOtherMachine(string machineId){
			// The element is 35 characters plus the id, so a 36-character GUID gives a
			// Content-Length of 71.
			string msglog="<user><sep n=\"IM\" epid=\""+machineId+"\"/></user>";
			string strInfo="Routing: 1.0\r\nTo: 1:"
				+Account+"\r\nFrom: 1:"
				+Account
				+";epid="
				+endpointId
				+"\r\n\r\nReliability: 1.0\r\nStream: 0\r\n\r\nPublication: 1.0\r\nUri: /user\r\nContent-Type: application/user+xml\r\nContent-Length: "
				+msglog.Length+"\r\n\r\n"
				+msglog;
			// The outer length is the character count of all header blocks plus the XML.
			socket.Send("DEL "+(transactionId++)+" SDG "+strInfo.Length+"\r\n"+strInfo);
			// The entry is removed locally at once, without waiting for any server reply.
			MPOPList.Remove(machineId);
		}

		public void LogoutAll(){
			// It iterates over a copy because LogoutOtherMachine removes entries from MPOPList,
			// and changing a Hashtable while enumerating it throws.
			foreach(DictionaryEntry de in new Hashtable(MPOPList)){
				MSNMPOP aimpop=(MSNMPOP)de.Value;
				if(aimpop.MachineId==endpointId)continue;
				LogoutOtherMachine(aimpop.MachineId);
			}
			RaiseMpop(this,new EventArgs());
			// Logout then removes this client's own endpoint and sends OUT.
			Logout();
		}

		public override void Logout()
		{
			// Local lists are cleared whether or not a session is active.
			base.Logout();
			BuddyList.Clear();
			GroupList.Clear();
			cachedEntries.Clear();
			// Setting Logined to false below means a second call sends nothing and raises no
			// second event.
			if(Logined){
				string msglog="<user><sep n=\"IM\" epid=\""+endpointId+"\"/></user>";
				string strInfo="Routing: 1.0\r\nTo: 1:"
					+Account+"\r\nFrom: 1:"
					+Account
					+";epid="
					+endpointId
					+"\r\n\r\nReliability: 1.0\r\nStream: 0\r\n\r\nPublication: 1.0\r\nUri: /user\r\nContent-Type: application/user+xml\r\nContent-Length: "
					+msglog.Length+"\r\n\r\n"
					+msglog;
				socket.Send("DEL "+(transactionId++)+" SDG "+strInfo.Length+"\r\n"+strInfo);
				socket.Send("OUT");
				MPOPList.Clear();
				Logined=false;
				RaiseLogout(this,new EventArgs());
			}
		}

		~MSNClient()
		{
		}

		public MSNClient()
		{
			this.clientName="@Synoren .Net SDK";
			IMServer="messenger.hotmail.com";
			IMServerPort=1863;
			// A new GUID is made per instance, so every client object appears as a separate
			// endpoint.
			endpointId=Guid.NewGuid().ToString("D");
			cachedEntries=new ArrayList();
			pendingBuddies=new Hashtable();
		}

		private void SendPayload(string str_MSPAuth,string secretmsg){
			// Global.MessageCheckRegister transforms the text, and the result becomes the body
			// after the fixed header block.
			string msglog=Global.MessageCheckRegister(secretmsg);
			string strInfo=
				ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("glddpkkdalbefkiekipealgfmlnfgmegemlghlchkljhglaiphhicgoiahfjkgmjjgdkdekkndbldhilmjplijgmljnmjienpilncjcoiejomgapoihpciopehfagemajcdbkhkbigbcihicbhpcjcgdhgndageecflehfcfjfjfdcagfahgfeoghefhndmhledijekiidbjeeijkapjpbgklbnkkaelooklgpbmimimcmpmnahnpnnnmpeojplompcpdnjpmoaanohakmoaaofbganbgaecopkcpobdppidcmpdfkgeimnenmefjllfmmcglnjgknahpnhhcnohpifijjmiejdjglkjhkbkgjikihpkkjglijnlmiemhilmjgcnjijncjaonhhongoofhfphfmphhdaeikalgbbmfibdgpbfegcchncfgedjfldjecedcjenbafefhfchofnhfglhmgbddhcekhfgbiagiiggpijggjmcnjpaekpelkffclpejlieamoehmbfomhoenbolnbocolnjo",964047721)
				+msglog;
			// Unlike the Logout commands, this length counts UTF-8 bytes, so a character such as
			// "é" counts as 2.
			byte[] _lbyte=System.Text.Encoding.UTF8.GetBytes(strInfo);
			strInfo=
				ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("dkpeakgffjnffgeg",866275150)
				+(transactionId++)
				+ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("gglc",1725508422)
				+str_MSPAuth
				+ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("jgdbjhkbfhbcagicogpckfgd",1349587785)
				+_lbyte.Length
				+ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("aggakfna",1419118163)
				+strInfo;
			_lbyte=System.Text.Encoding.UTF8.GetBytes(strInfo);
			// It is sent as raw bytes so the byte count matches what goes on the wire.
			socket.Send(_lbyte);
		}

		private string RemoveHeaderPrefix(string url){
			int i=url.IndexOf("://");
			if(i>=0)return url.Substring(i+3,url.Length-i-3);
			return url;
		}

		protected override void socketOnConnect(object sender) {
			socket.Send("VER "+(transactionId++)+" MSNP21 CVR0\r\n");
		}

		protected override void socketOnDataReceive(object sender, byte[] socketBuffer,int socketBufferSize) {
			string text=System.Text.Encoding.UTF8.GetString(socketBuffer,0,socketBufferSize);
			// Trailing and leading NUL padding from the receive buffer is removed before the
			// command is read.
			text=text.Trim(new char[]{'\0'});
			if(pendingData!="")text+=pendingData;
			// A chunk shorter than three characters returns here and never reaches the message
			// pool.
			if(text.Length<3)return;
			string command=text.Substring(0,3);
			// Error replies without a MIME-Version header are reported as text and not buffered.
			if(commandValidator.CmdIsRSPOrERR(command) && text.IndexOf("MIME-Version")<0){
				FireOnError(this,text);
				return;
			}
			// The raw bytes, not the decoded text, go to the pool, so multi-byte characters split
			// across reads are rebuilt there.
			using(BinaryReader br=new BinaryReader(new MemoryStream(socketBuffer,0,socketBufferSize))){
				messagePool.BufferData(br);
			}
			// All complete messages are drained, and a trailing partial message stays in the pool
			// for the next read.
			while(messagePool.MessageAvailable){
				byte[] nsMsgBytes=messagePool.GetNextMessageData();
				NSMessage message=new NSMessage();
				message.ParseBytes(nsMsgBytes);
				DispatchMessage(message);
			}
		}

		private void DispatchMessage(NSMessage mMsg){
			string cmd=mMsg.ReceivedCMD;
			// Commands are tested in order and the first match wins; unknown or null commands are
			// ignored.
			if(cmd==null)return;
			if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("nfmgjedhdfkh",1096248327))SendSsoHandshake(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mhlbhgccahjc",1697782564))ConnectToServer(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("bmbemlieilpe",393888108))HandleLoginResponse(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("nlpjnlgkmlnk",1028169588))HandleBuddyStatusChange(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("hnnhcneibnli",1390378377))HandlePresenceUpdate(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ginniieojilo",1954995523))HandleChallenge(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("gifmjimmiidn",493405504))HandleBuddyOffline(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ofnfbgegcflg",270097681))HandleProfileMessage(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("mmcammjabnab",1178141323))HandleContactUpdate(mMsg);
			else if(cmd=="NFY")ProcessNotification(mMsg);
			else if(cmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("biabcihbghob",1671172172))HandleErrorMessage(mMsg);
			else if(cmd=="SDG")HandleIncomingIM(mMsg);
			else if(cmd=="NOT")HandleNotification(mMsg);
		}

		private void HandleIncomingIM(NSMessage mMsg){
			if(mMsg.InnerBody==null)return;
			string body=System.Text.Encoding.UTF8.GetString(mMsg.InnerBody,0,mMsg.InnerBody.Length);
			string[] lines=Global.SplitString(body,"\r\n",true);
			string from=Global.getValueInStringList(lines, "From: 1:");
			int index=from.IndexOf(";epid=");
			if(index>=0)from=from.Substring(0,index);
			// If no "1:" sender is found, the "13:" and then the "32:" prefixed forms are tried.
			if(from=="")from=Global.getValueInStringList(lines, "From: 13:");
			if(from=="")from=Global.getValueInStringList(lines, "From: 32:");
			string app=Global.getValueInStringList(lines, "Service-Channel: ");
			string cmsg=Global.getValueInStringList(lines, "Message-Type: ");
			string datacmd=Global.getValueInStringList(lines, "Content-Type: ");
			if(cmsg=="Data" && datacmd==ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("eaalabhlnaolgafmaammhpcncpjncaboephohpoodpfpblmphpdajkkagobbjoibbopbnngcaoncbnedjnldencedjjeomaf",587771811))return;
			// After the Data case above, only messages of type Text go on.
			if(cmsg!="Text")return;
			index=body.IndexOf(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("fmjoooapkohpnooplnfabomaeodbkjkbglbcmmiccnpcimgdcnnddmeecjlefhcf",667150722));
			string contenttext=body.Substring(index,body.Length-index);
			index=contenttext.IndexOf(ResourceStrings.StringDecoder._d574bb1a8f3e9cbc("ogpbiggcignccged",1061887841));
			// The content is taken from four characters past the position of the second marker to
			// the end of the body.
			contenttext=contenttext.Substring(index+4,contenttext.Length-index-4);
			// Offline deliveries carry their arrival time and raise a separate event.
			if(app=="IM/Offline"){
				string oidate=Global.getValueInStringList(lines,"Original-Arrival-Time: ");
				RaiseOfflineMessage(this,from,contenttext,oidate);
				return;
			}
			RaiseMessage(this,from,contenttext);
		}

		//================== OnRece NOT  ==========
		private void HandleNotification(NSMessage mMsg) {
			if (mMsg.InnerBody == null) return;
			string innerstr=System.Text.Encoding.UTF8.GetString(mMsg.InnerBody,0,mMsg.InnerBody.Length);
			System.Xml.XmlDocument xmlDoc=new System.Xml.XmlDocument();
			// With a null resolver, no external DTDs or entities are fetched while loading.
			xmlDoc.XmlResolver=null;
			xmlDoc.LoadXml(innerstr);
			System.Xml.XmlNode xmlNode1=xmlDoc.SelectSingleNode("//BODY");
			if(xmlNode1==null)return;
			// The values are found by plain tag search in InnerText, because the BODY holds
			// escaped XML.
			string strlastchangedtime=Global.GetValueByKey(xmlNode1.InnerText, "<LastModifiedDate>","</LastModifiedDate>");
			string service=Global.GetValueByKey(xmlNode1.InnerText, "<Service>","</Service>");
			// Only the ABCHInternal service triggers a membership request with the modified date;
			// all other services are ignored.
			switch(service){
				case "ABCHInternal":
					SendFindMembership(strlastchangedtime);
					break;
				default:
					break;
			}
		}
	}
}
