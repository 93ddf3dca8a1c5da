using System;
using System.Text;
using System.Xml;

namespace jabber.protocol
{
	/// <summary>
	/// Parses an XMPP stream as it arrives. Each top-level child of &lt;stream:stream&gt; is raised
	/// through OnXmlFromBot once its end has arrived, with its prefixed name (stream:features).
	/// Bytes may be split anywhere between calls; a new stream header (the restart after
	/// &lt;success/&gt;) replaces the namespaces of the one before.
	/// </summary>
	public class XmlStreamParser
	{
		public event XmlElementHandler OnXmlFromBot;

		private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
		private readonly StringBuilder pending = new StringBuilder();
		// A child that arrives before any stream header still parses, with no default namespace.
		private string streamHeader = "<stream:stream xmlns:stream='http://etherx.jabber.org/streams'>";

		public void Parse(byte[] data)
		{
			char[] chars = new char[decoder.GetCharCount(data, 0, data.Length)];
			decoder.GetChars(data, 0, data.Length, chars, 0);
			pending.Append(chars);

			string element;
			while ((element = NextElement()) != null)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(streamHeader + element + "</stream:stream>");
				if (OnXmlFromBot != null)
				{
					OnXmlFromBot(this, (XmlElement)doc.DocumentElement.FirstChild);
				}
			}
		}

		/// <summary>
		/// Takes the next complete top-level child out of the pending text, handling stream headers,
		/// declarations and whitespace between children on the way; null while none is complete.
		/// </summary>
		private string NextElement()
		{
			string text = pending.ToString();
			int pos = 0;
			int start = -1;
			int depth = 0;
			string result = null;
			while (result == null)
			{
				int open = text.IndexOf('<', pos);
				if (open < 0)
				{
					break;
				}
				int end = TokenEnd(text, open);
				if (end < 0)
				{
					break;
				}
				string token = text.Substring(open, end - open);
				pos = end;
				if (token.StartsWith("<?") || token.StartsWith("<!--"))
				{
					continue;
				}
				if (start < 0 && token.StartsWith("<stream:stream"))
				{
					streamHeader = token;
					pending.Remove(0, pos);
					text = pending.ToString();
					pos = 0;
					continue;
				}
				if (token.StartsWith("</stream:stream"))
				{
					pending.Remove(0, pos);
					text = pending.ToString();
					pos = 0;
					continue;
				}
				if (token.StartsWith("<![CDATA["))
				{
					continue;
				}
				if (start < 0)
				{
					start = open;
				}
				if (token.StartsWith("</"))
				{
					depth--;
				}
				else if (!token.EndsWith("/>"))
				{
					depth++;
				}
				if (depth == 0)
				{
					result = text.Substring(start, pos - start);
					pending.Remove(0, pos);
				}
			}
			return result;
		}

		/// <summary>
		/// Index just past the markup token that starts at open, or -1 while it has not all arrived.
		/// </summary>
		private static int TokenEnd(string text, int open)
		{
			string close;
			if (string.CompareOrdinal(text, open, "<!--", 0, 4) == 0)
			{
				close = "-->";
			}
			else if (string.CompareOrdinal(text, open, "<![CDATA[", 0, 9) == 0)
			{
				close = "]]>";
			}
			else if (string.CompareOrdinal(text, open, "<?", 0, 2) == 0)
			{
				close = "?>";
			}
			else
			{
				char quote = '\0';
				for (int i = open + 1; i < text.Length; i++)
				{
					char c = text[i];
					if (quote != '\0')
					{
						if (c == quote)
						{
							quote = '\0';
						}
					}
					else if (c == '"' || c == '\'')
					{
						quote = c;
					}
					else if (c == '>')
					{
						return i + 1;
					}
				}
				return -1;
			}
			int found = text.IndexOf(close, open, StringComparison.Ordinal);
			return found < 0 ? -1 : found + close.Length;
		}
	}
}
