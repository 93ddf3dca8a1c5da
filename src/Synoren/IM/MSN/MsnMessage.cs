/*
 * Represents one text message as named header fields plus a payload and converts it to and from
 * bytes in TextEncoding. Serialize writes CRLF-separated "Name: value" lines, the custom Headers,
 * a blank line, the payload and a trailing zero byte. Deserialize splits received bytes on CRLF
 * and fills the same fields back. ToWireString calls Serialize and wraps the result, minus its
 * zero byte, in an XML-escaped element.
 */
using System;
using System.Collections;
using System.Text;
using System.Globalization;

namespace Synoren.IM.MSN

{
	public class MsnMessage : MsnMessageBase
	{
		public MsnMessage()
		{}

		private Encoding code_page = Encoding.UTF8;
		/// <summary>
		/// The codepage encoding used by messages (when converting from messages to raw byte data)
		/// </summary>
		public Encoding TextEncoding
		{
			get
			{
				return code_page;
			}

			set
			{
				code_page = value;
			}
		}

		private string protocol = @"1.0";
		public string Protocol
		{
			get
			{
				return protocol;
			}

			set
			{
				protocol = value;
			}
		}
		
		private int content_length = 0;
		/// <summary>
		/// The content length of this message
		/// </summary>
		public int ContentLength
		{
			get
			{
				return content_length;
			}

			set
			{
				content_length = value;
			}
		}

		private string sender = "";
		public string Sender
		{
			get
			{
				return sender;
			}

			set
			{
				sender = value;
			}
		}

		private string recipient = "";
		public string Recipient
		{
			get
			{
				return recipient;
			}

			set
			{
				recipient = value;
			}
		}

		/// <summary>
		/// Strips every angle bracket, so "&lt;bob@host&gt;" becomes "bob@host".
		/// </summary>
		public string RecipientName
		{
			get
			{
				return Recipient.Replace(@"<", "").Replace(@">", "");
			}
		}

		public string SenderName
		{
			get
			{
				return Sender.Replace(@"<", "").Replace(@">", "");
			}
		}

		private string message = "";
		public string Message
		{
			get
			{
				return message;
			}

			set
			{
				message = value;
			}
		}

		/// <summary>
		/// Returns Message from its first semicolon on, the semicolon included: "a;b" gives ";b";
		/// with no semicolon IndexOf yields -1, Math.Max turns it into 0 and the whole string comes
		/// back.
		/// </summary>
		public string MessageBody
		{
			get
			{
				return Message.Substring(Math.Max(0, Message.IndexOf(@";")));
			}
		}

		private int sequence = 0;
		public int Sequence
		{
			get
			{
				return sequence;
			}
			set
			{
				sequence = value;
			}
		}

		private string subject = "";
		public string Subject
		{
			get
			{
				return subject;
			}
			set
			{
				subject = value;
			}
		}

		private string nickname = "";
		public string Nickname
		{
			get
			{
				return nickname;
			}
			set
			{
				nickname = value;
			}
		}

		private int version = 0;
		public int Version
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
			}
		}

		private string real_body = "";
		/// <summary>
		/// The "real"- message
		/// </summary>
		public string Payload
		{
			get
			{
				return real_body;
			}

			set
			{
				real_body = value;
			}
		}

		private string header = "";
		public string Header
		{
			get
			{
				return header;
			}
			set
			{
				header = value;
			}
		}

		/// <summary>
		/// Holds every header Deserialize does not map to a named property; Serialize appends them
		/// in the Hashtable's enumeration order, which is not insertion order.
		/// </summary>
		private Hashtable custom_headers = new Hashtable(16);
		/// <summary>
		/// Arbitrary/custom message headers
		/// </summary>
		public Hashtable Headers
		{
			get
			{
				return custom_headers;
			}
		}

		/// <summary>
		/// Gets the message, as raw byte data, from fields as they are currently values.
		/// </summary>
		/// <returns></returns>
		public override byte[] Serialize()
		{
			byte[] ret_bytes;
			int msg_body_byte_count;

			StringBuilder msg = new StringBuilder(512);
			msg.Append(Header);
			msg.Append("\r\n");
			msg.Append(@"Sender: ");
			msg.Append(Sender);

			msg.Append("\r\n");
			msg.Append(@"Recipient: ");
			msg.Append(Recipient);

			msg.Append("\r\n");
			msg.Append(@"Message: ");
			msg.Append(Message);

			msg.Append("\r\n");
			msg.Append(@"Sequence: ");
			msg.Append(Sequence.ToString(CultureInfo.InvariantCulture));

			msg.Append("\r\n");
			msg.Append(@"Subject: ");
			msg.Append(Subject);

			msg.Append("\r\n");
			msg.Append(@"Content-Length: ");
			msg.Append(ContentLength.ToString(CultureInfo.InvariantCulture));

			msg.Append("\r\n");
			msg.Append(@"Nickname: ");
			msg.Append(Nickname);

			msg.Append("\r\n");
			msg.Append(@"Body-Length: ");
			// Body-Length counts the payload's bytes in TextEncoding plus one for the zero byte
			// added at the end: a UTF-8 payload "hi" gives 2 + 1 = 3. GetByteCount throws on a
			// null Payload, which is why ToWireString replaces null with an empty string first.
			msg_body_byte_count = code_page.GetByteCount(this.Payload) + 1;
			msg.Append(msg_body_byte_count.ToString(CultureInfo.InvariantCulture));

			foreach (string header in Headers.Keys)
			{
				msg.Append("\r\n")
					.Append(header)
					.Append(@": ")
					.Append(Headers[header]);
			}

			msg.Append("\r\n");
			msg.Append("\r\n");
			msg.Append(Payload);

			byte[] msg_bytes = code_page.GetBytes(msg.ToString());
			ret_bytes = new byte[msg_bytes.Length+1];
			msg_bytes.CopyTo(ret_bytes, 0);
			//end message with blank byte
			ret_bytes[msg_bytes.Length]=0x00;

			return ret_bytes;
		}

		/// <summary>
		/// Parses the data received from the MSN and assigns it to thr appropriate fields.
		/// </summary>
		/// <param name="raw_message_data">Message from MSN</param>
		public override void Deserialize(byte[] raw_message_data)
		{
			// Empty input returns at once, leaving every field, Headers included, as it was; a
			// null array throws here.
			if(raw_message_data.Length==0)
			{
				return;
			}

			Headers.Clear();

			string[] msg_headers = ProtocolUtilities.SplitString(code_page.GetString(raw_message_data, 0, raw_message_data.Length),"\r\n",true);
			// The first line is kept as Header, but the loop below still starts at index 0, so a
			// colon in that line also sets a field.
			Header = msg_headers[0];
			string msg_header_line;
			for(int i = 0;i<msg_headers.Length;i++)
			{
				msg_header_line = msg_headers[i];

				// Only the first colon splits name from value, so "Subject: a:b" gives name
				// "Subject" and value "a:b"; lines without a colon, or starting with one, are
				// skipped.
				int name_sep_index = msg_header_line.IndexOf(':', 0);
				if(name_sep_index>0)
				{
					string header_name = msg_header_line.Substring(0, name_sep_index);
					// TrimStart with an empty char array removes leading white space, dropping the
					// space after the colon.
					string header_value = msg_header_line.Substring(name_sep_index+1, msg_header_line.Length-name_sep_index-1).TrimStart(new char[] { });
					switch(header_name)
					{
						case @"Sender":
							Sender = header_value;
							break;
						case @"Recipient":
							Recipient = header_value;
							break;
						case @"Message":
							Message = header_value;
							break;
						case @"Sequence":
							// int.Parse throws on a non-numeric value, which stops the parse with
							// the remaining lines unread.
							Sequence = int.Parse(header_value, CultureInfo.InvariantCulture);
							break;
						case @"Subject":
							Subject = header_value;
							break;
						case @"Content-Length":
							ContentLength = int.Parse(header_value, CultureInfo.InvariantCulture);
							break;
						case @"Nickname":
							Nickname = header_value;
							break;
						case @"Version":
							Version = int.Parse(header_value, CultureInfo.InvariantCulture);
							break;
						default:
							// Any other name, Body-Length included, lands here; Hashtable.Add
							// throws if the same name appears twice in one message.
							Headers.Add(header_name, header_value);
							break;
					}
				}
			}

			// The last split element becomes Payload; that line also went through the loop above,
			// so a payload containing a colon adds a header too.
			Payload = msg_headers[msg_headers.Length-1];
		}


		public virtual string ToWireString()
		{
			if (Payload == null)
			{
				Payload = "";
			}
			byte[] tbin = Serialize();
			// Decodes all but the final zero byte as UTF-8 regardless of TextEncoding, then
			// escapes XML special characters so the text fits inside the Content attribute.
			return "<Message Content=\""+System.Security.SecurityElement.Escape(System.Text.Encoding.UTF8.GetString(tbin, 0, tbin.Length - 1))+"\" />";
		}
	}
}
