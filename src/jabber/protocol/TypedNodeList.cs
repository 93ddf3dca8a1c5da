using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace jabber.protocol
{
	/// <summary>
	/// A list of the child elements of a parent element that are of type T.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class TypedNodeList<T> : XmlNodeList, IEnumerable<T> where T : XmlElement
	{
		XmlElement parent;

		/// <summary>
		/// Initializes an instance of this class where the list to build is all of
		/// the children of the specified parent element that are typeof(T).
		/// </summary>
		public TypedNodeList(XmlElement parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// Retrieves the next node that the instance is set to iterate over.
		/// </summary>
		public T NextMatch(T currentNode)
		{
			// A null node starts at the parent's first child; otherwise the walk continues after
			// the given node.
			XmlNode nextNode = (currentNode == null)
				? parent.FirstChild
				: currentNode.NextSibling;
			while (nextNode != null)
			{
				// is T also accepts subclasses of T; text and other non-T nodes are skipped.
				if (nextNode is T)
					break;
				nextNode = nextNode.NextSibling;
			}
			// Casting null yields null, so past the last match this returns null.
			return (T)nextNode;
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
		/// Both enumerators are the same type, so generic and non-generic foreach see the same
		/// sequence.
		/// </summary>
		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return new Enumerator(this);
		}

		/// <summary>
		/// Retrieves the Count for the list (how many items the instance retrieves).
		/// </summary>
		public override int Count
		{
			get
			{
				int i = 0;
				T node = null;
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
			T curr = default(T);
			// Unlike ElementList.Item, an empty list exits before comparing; a negative index
			// returns null after a full walk.
			while ((curr = NextMatch(curr)) != null)
			{
				if (count == index)
					return curr;
				count++;
			}
			return null;	// index out of range! :)
		}

		/// <summary>
		/// Returns an array of <typeparamref name="T"/>
		/// </summary>
		public T[] ToArray()
		{
			// Walks the children twice, once for Count and once to fill. Three T children among
			// five nodes give an array of length 3.
			T[] childs = new T[Count];
			int i = 0;
			foreach (T child in this)
				childs[i++] = child;
			return childs;
		}

		#endregion

		#region IEnumerator implementation
		sealed class Enumerator : IEnumerator<T>
		{
			T current;
			TypedNodeList<T> list;

			public Enumerator(TypedNodeList<T> list)
			{
				this.list = list;
			}

			#region implemented abstract members of IEnumerator

			public void Reset()
			{
				current = default(T);	// reset to immediately up top of the list
			}

			public object Current
			{
				get
				{
					return current;
				}
			}

			public bool MoveNext()
			{
				// After the end, current is null, so a further call restarts from the first match.
				current = list.NextMatch(current);
				return (current != null);
			}

			T IEnumerator<T>.Current
			{
				get
				{
					return current;
				}
			}

			/// <summary>
			/// The enumerator holds no resources, so there is nothing to release.
			/// </summary>
			public void Dispose()
			{
				// nothing
			}

			#endregion
		}
		#endregion
	}
}
