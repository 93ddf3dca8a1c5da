using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace jabber.protocol
{
	/// <summary>
	/// A list of the child elements of a parent element, optionally filtered
	/// by local name and namespace.
	/// </summary>
	public class ElementList : XmlNodeList
	{
		/// <summary>
		/// Nothing is cached; every lookup walks the parent's children again, so results follow the
		/// current document.
		/// </summary>
		XmlElement parent;
		/// <summary>
		/// Null means no name filter. namespaceURI is checked only when this is set, so a namespace
		/// without a name matches every element.
		/// </summary>
		string localName;
		string namespaceURI;

		/// <summary>
		/// Initializes an instance of this class where the list to build is all of
		/// the children of the specified parent element.
		/// </summary>
		/// <param name="parent"></param>
		public ElementList(XmlElement parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// Initializes an instance of this class that will iterate all of the elements
		/// with the specified local name, in any namespace.
		/// </summary>
		public ElementList(XmlElement parent, string name) : this(parent)
		{
			this.localName = name;
		}

		/// <summary>
		/// Initializes an instance of this class that will iterate all of the elements
		/// with the specified qualified name (name + namespaceURI).
		/// </summary>
		public ElementList(XmlElement parent, string name, string namespaceURI) : this(parent)
		{
			this.localName = name;
			this.namespaceURI = namespaceURI;
		}

		/// <summary>
		/// Retrieves the next node that the instance is set to iterate over.
		/// </summary>
		public XmlNode NextMatch(XmlNode currentNode)
		{
			// A null node starts at the parent's first child; otherwise the walk resumes among the
			// given node's following siblings.
			XmlNode nextNode = (currentNode == null)
				? parent.FirstChild
				: currentNode.NextSibling;
			while (nextNode != null)
			{
				if (examine(nextNode))
					break;
				nextNode = nextNode.NextSibling;
			}
			return nextNode;
		}

		/// <summary>
		/// Only element nodes can match. Names compare with string ==, which is ordinal and
		/// case-sensitive.
		/// </summary>
		private bool examine(XmlNode node)
		{
			// if it is an element, then it can be iterated.
			if (node.NodeType == XmlNodeType.Element)
			{
				// if a localName has been specified, then it must match that localName
				if (this.localName != null)
				{
					// if this is a qualified look, it must match the localName
					if (this.namespaceURI != null)
						return (node.LocalName == this.localName && node.NamespaceURI == this.namespaceURI);
					// otherwise just the localName
					else
						return node.LocalName == this.localName;
				}
				// otherwise this node is ok as-is
				else
					return true;
			}
			return false;
		}

		#region implemented abstract members of XmlNodeList

		/// <summary>
		/// Gets an IEnumerator for the list.
		/// </summary>
		public override IEnumerator GetEnumerator()
		{
			return new Enumerator(this);
		}

		/// <summary>
		/// Retrieves the Count for the list (how many items the instance retrieves).
		/// </summary>
		public override int Count
		{
			// Each read walks the whole child list, so testing Count inside a loop costs a full
			// walk per test.
			get
			{
				int i=0;
				XmlNode node = null;
				while ((node = NextMatch(node)) != null)	// walk every item in the list
					i++;
				return i;
			}
		}

		/// <summary>
		/// Retrieves an item, given an index.
		/// </summary>
		public override XmlNode Item(int index)
		{
			int count = 0;
			XmlNode curr = NextMatch(null);
			// An empty list returns null for index 0 via curr; a negative index walks to the end
			// and returns null. Each call rescans from the start, so indexing n items in a loop is
			// quadratic.
			do
			{
				if (count == index)
					return curr;
				count++;
			} while ((curr = NextMatch(curr)) != null);
			return null;	// index out of range! :)
		}
		#endregion

		#region IEnumerator implementation
		sealed class Enumerator : IEnumerator
		{
			XmlNode current;
			ElementList list;

			public Enumerator(ElementList list)
			{
				this.list = list;
			}

			#region implemented abstract members of IEnumerator

			public void Reset()
			{
				current = null;	// reset to immediately up top of the list
			}

			/// <summary>
			/// Null before the first MoveNext and after the last match.
			/// </summary>
			public object Current
			{
				get
				{
					return current;
				}
			}

			/// <summary>
			/// After the end, current is null again, so a further call starts over from the first
			/// match.
			/// </summary>
			public bool MoveNext()
			{
				current = list.NextMatch(current);
				return (current != null);
			}

			#endregion
		}
		#endregion
	}
}
