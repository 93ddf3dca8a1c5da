/*
 * Fetches offline messages and sends outgoing message commands. ProcessIncomingMessage requests
 * one offline message by id through RequestXml and splits its text into headers and a base64 body.
 * It reads the sender and date from the headers, then calls SendPayload with the same id and
 * passes the result to offlineMessageHandler. SendOutgoingMessage sends a sharing request, then
 * writes a length-counted command that carries the shared transactionId to the socket.
 */
using System;
using System.Text;
using System.Xml;

namespace Synoren.IM.MSN
{
	public partial class MSNClient : IMBase
	{
		#region offline messages

		private void SendPayload(string messageId)
		{
			string body=
				Resources.StringTable._d574bb1a8f3e9cbc("",685137243)+
				contactsUrl+
				Resources.StringTable._d574bb1a8f3e9cbc("",1688506819)+
				displayName2+
				Resources.StringTable._d574bb1a8f3e9cbc("",2107524681)+
				messageId+
				Resources.StringTable._d574bb1a8f3e9cbc("",1526223457);
			RequestXml(
				Resources.StringTable._d574bb1a8f3e9cbc("",50870231),
				Resources.StringTable._d574bb1a8f3e9cbc("",1319496612),
				body);
		}

		private void ProcessIncomingMessage(string messageId)
		{
			string body=
				Resources.StringTable._d574bb1a8f3e9cbc("",1802498581)+
				contactsUrl+
				Resources.StringTable._d574bb1a8f3e9cbc("",101593386)+
				displayName2+
				Resources.StringTable._d574bb1a8f3e9cbc("",845646011)+
				messageId+
				Resources.StringTable._d574bb1a8f3e9cbc("",1820140062);
			XmlDocument response=RequestXml(
				Resources.StringTable._d574bb1a8f3e9cbc("",1411045022),
				Resources.StringTable._d574bb1a8f3e9cbc("",1884530236),
				body);
			if(response==null)
			{
				return;
			}

			// The XPath queries below use a prefix, which resolves only through this manager.
			XmlNamespaceManager namespaces=new XmlNamespaceManager(response.NameTable);
			namespaces.AddNamespace(
				Resources.StringTable._d574bb1a8f3e9cbc("",763932980),
				Resources.StringTable._d574bb1a8f3e9cbc("",1003133385));
			XmlNode resultNode=response.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("",79560098),namespaces);
			// With no handler set, the message is neither parsed nor followed by SendPayload.
			if(offlineMessageHandler==null||resultNode==null)
			{
				return;
			}
			XmlNode messageNode=resultNode.SelectSingleNode(Resources.StringTable._d574bb1a8f3e9cbc("",435602482),namespaces);
			if(messageNode==null)
			{
				return;
			}

			//split the message into its headers and its encoded body
			string text=messageNode.InnerText;
			int separator=text.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("",618721967));
			string headerText=text.Substring(0,separator);
			// Skips four characters from the start of the separator, so the body begins right
			// after it.
			string encodedBody=text.Substring(separator+4,text.Length-separator-4);
			string[] headers=headerText.Split(new char[] {'\r','\n'});

			string fromHeader=ProtocolUtilities.GetValueAfterPrefix(headers,Resources.StringTable._d574bb1a8f3e9cbc("",2022491567));
			int index=fromHeader.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("",571919969));
			// Drops the character at index and the final character: with index 3 in a 10-character
			// header, it takes characters 4 through 8.
			string sender=fromHeader.Substring(index+1,fromHeader.Length-index-2);

			string dateHeader=ProtocolUtilities.GetValueAfterPrefix(headers,Resources.StringTable._d574bb1a8f3e9cbc("",2092107505));
			index=dateHeader.IndexOf(Resources.StringTable._d574bb1a8f3e9cbc("",736325304));
			// Keeps only the text before the match, which DateTime.Parse reads at the handler
			// call.
			string date=dateHeader.Substring(0,index);

			byte[] bytes=Convert.FromBase64String(encodedBody);
			string message=Encoding.UTF8.GetString(bytes,0,bytes.Length);
			message=ProtocolUtilities.TruncateMessage(message);

			// The second request for this id goes out before the handler runs, so a handler
			// exception cannot stop it.
			SendPayload(messageId);
			offlineMessageHandler(this,sender,message,DateTime.Parse(date));
		}

		#endregion

		#region messaging

		private void SendOutgoingMessage(string address)
		{
			SendSharingRequest(address,Resources.StringTable._d574bb1a8f3e9cbc("",923119895));

			// parts[1] is the text after the first '@' and parts[0] the text before it; they are
			// inserted in that reversed order.
			string[] parts=address.Split('@');
			string content=
				Resources.StringTable._d574bb1a8f3e9cbc("",1812943615)+
				parts[1]+
				Resources.StringTable._d574bb1a8f3e9cbc("",2030276870)+
				parts[0]+
				Resources.StringTable._d574bb1a8f3e9cbc("",2121008771);

			string command=
				Resources.StringTable._d574bb1a8f3e9cbc("",1709916158)+transactionId.ToString()+
				Resources.StringTable._d574bb1a8f3e9cbc("",932379154)+content.Length.ToString()+
				Resources.StringTable._d574bb1a8f3e9cbc("",1609659668)+content;
			// Incremented only after the command is built, so each command carries the id current
			// at build time and the next one gets a new value.
			transactionId++;
			socket.Send(command);
		}

		#endregion
	}
}
