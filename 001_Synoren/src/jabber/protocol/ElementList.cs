/*
 * Lists the element children of a parent that match an optional local name and namespace,
 * rescanning on every use instead of caching. NextElement is the single cursor: a null node starts
 * at the parent's first child, otherwise it resumes after the given node and skips non-matches.
 * Count, Item and the enumerator all walk through it, so they reflect the live tree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace jabber.protocol
{
	/// <summary>
	/// Provides a list of Nodes with a given name.
	/// </summary>
	public partial class ElementList : XmlNodeList
	{
		public ElementList(XmlElement parent)
		{
			parentElement = parent;
		}

		public ElementList(XmlElement parent, string name) : this(parent)
		{
			localName = name;
		}

		public ElementList(XmlElement parent, string name, string namespaceURI) : this(parent)
		{
			localName = name;
			namespaceUri = namespaceURI;
		}

		public XmlNode NextElement(XmlNode node)
		{
			XmlNode next = node == null ? parentElement.FirstChild : node.NextSibling;
			while (next != null && !NodeMatch(next))
				next = next.NextSibling;

			return next;
		}

		/// <summary>
		/// Non-elements never match; with no name set every element matches, and with no namespace
		/// set only the local name is compared.
		/// </summary>
		private bool NodeMatch(XmlNode node)
		{
			if (node.NodeType != XmlNodeType.Element) return false;
			
			if (localName == null) return true;
			
			if (namespaceUri == null)
				return node.LocalName == localName;
			else
				return node.LocalName == localName && node.NamespaceURI == namespaceUri;
		}

		#region XmlNodeList Members

		public override System.Collections.IEnumerator GetEnumerator()
		{
			return new ElementEnumerator(this);
		}

		public override int Count
		{
			get
			{
				int count = 0;
				XmlNode cur = null;
				while ((cur = NextElement(cur)) != null)
					count++;

				return count;
			}
		}


		public override System.Xml.XmlNode Item(int index)
		{
			int count = 0;
			XmlNode cur = null;
			// The post-increment compares before counting, so index 0 stops on the first match; an
			// index past the end, or a negative one, runs off the end and returns null.
			while ((cur = NextElement(cur)) != null && count++ != index)
			{
				// nothing here
			}

			return cur;
		}
		#endregion

		private partial class ElementEnumerator : IEnumerator
		{
			public ElementEnumerator(ElementList list)
			{
				owner = list;
			}

			public void Reset()
			{
				current = null;
			}

			public object Current
			{
				get { return current; }
			}

			public bool MoveNext()
			{
				current = owner.NextElement(current);
				return current != null;
			}
		}
	}
}
