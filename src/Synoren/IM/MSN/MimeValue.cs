using System;
using System.Collections.Generic;

namespace Synoren.IM.MSN
{
	#region MimeValue

	/// <summary>
	/// This is a MIME value that contains content with a dictionary
	/// of headers.
	/// </summary>
	public class MimeValue
	{
		/// <summary>The value content.</summary>
		private string _val;

		/// <summary>The content of this MIME value.</summary>
		public string Value
		{
			get
			{
				return _val;
			}
		}

		/// <summary>Orders positional (int) keys before named (string) keys, each kind by its own order.</summary>
		private static readonly Comparer<object> KeyOrder = Comparer<object>.Create((a, b) => a.GetType() == b.GetType() ? Comparer<object>.Default.Compare(a, b) : (a is int ? -1 : 1));

		/// <summary>The attributes of this MIME value.</summary>
		private SortedList<object, string> _attributes = new SortedList<object, string>(KeyOrder);

		/// <summary>
		/// Create a new MIME value with the specified main value
		/// and attributes list.
		/// </summary>
		/// <param name="main">The main value content.</param>
		/// <param name="attributes">The value attributes.</param>
		private MimeValue(string main, SortedList<object, string> attributes)
		{
			if (attributes == null)
			{
				throw new ArgumentNullException("attributes");
			}

			_val = main;
			// The given list is kept as is, not copied.
			_attributes = attributes;
		}

		/// <summary>
		/// Create a new MIME value with the specified main value content.
		/// </summary>
		/// <param name="main">The main value content.</param>
		public MimeValue(string main)
		{
			_val = main;
		}

		/// <summary>
		/// Create a new MIME value.
		/// </summary>
		public MimeValue()
		{
			_val = string.Empty;
		}

		/// <summary>The attribute with a given key.</summary>
		/// <param name="attKey">The key of the attribute to retrieve or set.</param>
		public string this[object attKey]
		{
			get
			{
				// A missing attribute reads as an empty string rather than throwing.
				if (!_attributes.ContainsKey(attKey))
				{
					return string.Empty;
				}
				else
				{
					return _attributes[attKey].ToString();
				}
			}
			set
			{
				_attributes[attKey] = value;
			}
		}

		/// <summary>
		/// Implicit cast to a string. Converts the whole value into it's string
		/// representation.
		/// </summary>
		/// <param name="val">Object to convert to a string.</param>
		public static implicit operator string(MimeValue val)
		{
			return val.ToString();
		}

		/// <summary>
		/// Implicit cast from a string representation of a MIME value
		/// to an object.
		/// </summary>
		/// <param name="str">String representation of a MIME value object.</param>
		public static implicit operator MimeValue(string str)
		{
			string main;
			SortedList<object, string> attributes;
			string[] atts;

			// A null input parses the same as an empty string: empty main value and no attributes.
			if (str == null)
			{
				str = string.Empty;
			}
			str = str.Trim();

			// Get the main value and attributes
			main = str;
			attributes = new SortedList<object, string>(KeyOrder);
			if (main.IndexOf(";") >= 0)
			{
				// Split the value into the main value and attributes
				main = main.Substring(0, main.IndexOf(";")).Trim();
				// Only the text after the first ';' is split, so "text/plain; charset=UTF-8" gives
				// main "text/plain" and attribute "charset" = "UTF-8".
				str = str.Substring(str.IndexOf(";") + 1);

				// Split the attributes
				atts = str.Split(new char[] {';'});
				for (int i = 0; i < atts.Length; i++)
				{
					// Split each attribute into key value pairings
					string att = atts[i];
					int idx = att.IndexOf('=');
					// A part with no '=', or one starting with '=', is stored under its position
					// index. ToString then writes only its text, so "a;flag" round-trips as
					// "a;flag".
					object k = i;
					string val = att;

					if (idx > 0)
					{
						k = att.Substring(0, idx).Trim();
						// Keys and values split on the first '=' only and are trimmed. Positional
						// parts keep their own whitespace.
						val = att.Substring(idx + 1).Trim();
					}
					attributes[k] = val;
				}
			}

			return new MimeValue(main, attributes);
		}

		/// <summary>
		/// Clear the MIME value attributes.
		/// </summary>
		public void ClearAttributes()
		{
			_attributes.Clear();
		}

		/// <summary>
		/// Does this MIME value have the specified attribute?
		/// </summary>
		/// <param name="name">The name of the attribute to check.</param>
		public bool HasAttribute(string name)
		{
			return _attributes.ContainsKey(name);
		}

		/// <summary>
		/// Create a string representation of this MIME value.
		/// </summary>
		public override string ToString()
		{
			string val = _val;

			foreach (KeyValuePair<object, string> att in _attributes)
			{
				// The separator is skipped while the text is still empty, so an empty main value
				// yields "charset=UTF-8" with no leading ';'.
				if (!string.IsNullOrEmpty(val))
				{
					val += ';';
				}

				val += (att.Key is int)? att.Value : string.Format("{0}={1}", att.Key, att.Value);
			}

			return val.Trim();
		}
	}

	#endregion
}
