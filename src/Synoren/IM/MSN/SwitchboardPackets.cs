using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Synoren.IM.MSN
{
	/// <summary>
	/// Names and values of the switchboard protocol.
	/// </summary>
	public class MSNPHelper
	{
		public const string cc_USR = "USR";
		public const string cc_MSG = "MSG";
		public const string cc_JOIN = "JOI";
		public const string cc_IRO = "IRO";
		public const string cc_BYE = "BYE";
		public const string cc_OUT = "OUT";
		public const string p_MIME = "MIME-Version: 1.0\r\n";
		public const string ContentType = "Content-Type";
		public const string ControlContentType = "text/x-msmsgscontrol";
		/// <summary>Content type of a typing notification, lower case.</summary>
		public const string params_NAME = ControlContentType;
		/// <summary>Content types a chat session ignores, lower case.</summary>
		public const string XF1 = "text/x-msmsgsinvite";
		public const string UFUN = "text/x-msnmsgr-datacast";
		public const string YMSG = "text/x-keepalive";
		/// <summary>What the content type of a text message holds.</summary>
		public const string Noise = "text/plain";
		/// <summary>What a passport argument of MSG holds, so that a nickname follows it.</summary>
		public const string TxtAudit = "@";
		public const string TextContentType = "text/plain; charset=UTF-8";
		public const string TextFormat = "X-MMS-IM-Format";
		public const string DefaultTextFormat = "FN=Arial; EF=; CO=0; CS=0; PF=0";
	}

	/// <summary>
	/// A text message of a chat session.
	/// </summary>
	public class TextMessage
	{
		public string Buddy = "";
		public string BuddyNickname = "";
		public string Text = "";
		/// <summary>How many times a chat session was asked for to send this message.</summary>
		public int TryCount;

		public void updateParameters(Envelope2 envelope)
		{
			Text = envelope.body;
		}
	}

	/// <summary>
	/// The MIME content of a switchboard MSG: its headers (params_spec) and its body, which is the
	/// text of the message (parameters) when one is sent.
	/// </summary>
	public class Envelope2
	{
		public Hashtable params_spec = new Hashtable();
		public TextMessage parameters;
		internal string body = "";

		public void updateParameters(Packet packet)
		{
			string content = Encoding.UTF8.GetString(packet.payload);
			int end = content.IndexOf("\r\n\r\n");
			string head = end < 0 ? content : content.Substring(0, end);
			body = end < 0 ? "" : content.Substring(end + 4);
			foreach (string line in head.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					params_spec[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
				}
			}
		}

		internal byte[] getBytes()
		{
			if (parameters != null)
			{
				params_spec[MSNPHelper.ContentType] = MSNPHelper.TextContentType;
				if (!params_spec.ContainsKey(MSNPHelper.TextFormat))
				{
					params_spec[MSNPHelper.TextFormat] = MSNPHelper.DefaultTextFormat;
				}
				body = parameters.Text;
			}
			StringBuilder content = new StringBuilder(MSNPHelper.p_MIME);
			foreach (DictionaryEntry header in params_spec)
			{
				content.Append(header.Key + ": " + header.Value + "\r\n");
			}
			content.Append("\r\n").Append(body);
			return Encoding.UTF8.GetBytes(content.ToString());
		}
	}

	/// <summary>
	/// One switchboard command: a header and its arguments on one line, and for MSG the MIME
	/// content after it, whose byte count is the last argument.
	/// </summary>
	public class Packet
	{
		public string header = MSNPHelper.cc_MSG;
		public ArrayList arguments = new ArrayList();
		public int transactionId;
		public Envelope2 parameters;
		internal byte[] payload = new byte[0];
		private string text = "";

		/// <summary>Acknowledgement a sent MSG asks for: N, only when it fails.</summary>
		protected virtual string AckFlag
		{
			get { return "N"; }
		}

		public void serialize()
		{
			payload = parameters.getBytes();
			arguments.Clear();
			arguments.Add(transactionId.ToString(CultureInfo.InvariantCulture));
			arguments.Add(AckFlag);
			arguments.Add(payload.Length.ToString(CultureInfo.InvariantCulture));
			text = header + " " + string.Join(" ", (string[])arguments.ToArray(typeof(string))) + "\r\n" + Encoding.UTF8.GetString(payload);
		}

		public string getText()
		{
			return text;
		}

		public void deserialize(byte[] data)
		{
			int lineEnd = 0;
			while (lineEnd < data.Length && data[lineEnd] != 13 && data[lineEnd] != 10)
			{
				lineEnd++;
			}
			string[] words = Encoding.UTF8.GetString(data, 0, lineEnd).Split(' ');
			header = words[0];
			arguments = new ArrayList(words);
			arguments.RemoveAt(0);
			int start = Math.Min(lineEnd + 2, data.Length);
			payload = new byte[data.Length - start];
			Array.Copy(data, start, payload, 0, payload.Length);
			text = Encoding.UTF8.GetString(data);
		}
	}

	/// <summary>
	/// A typing notification (messageType CTRL): a control MSG that asks for no acknowledgement.
	/// </summary>
	public class TypingNotification : Packet
	{
		public string messageType = "";

		protected override string AckFlag
		{
			get { return "U"; }
		}
	}
}
