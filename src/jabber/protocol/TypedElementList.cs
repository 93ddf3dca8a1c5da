/*
 * Exposes the children of a parent element whose runtime type is T, both as an XmlNodeList and as
 * an IEnumerable<T>. NextElement is the one cursor: null starts at the first child, otherwise it
 * resumes after the given node and skips siblings that are not T. Count, Item, ToArray and both
 * enumerators rescan the live children through it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace jabber.protocol
{
	/// <summary>
	/// Provides a list of child elements of a given type.
	/// </summary>
	public partial class TypedElementList<T> : XmlNodeList, IEnumerable<T>
		where T : XmlElement
	{
		public TypedElementList(XmlElement parent)
		{
			parentElement = parent;
		}

		public T NextElement(T node)
		{
			XmlNode next = node == null ? parentElement.FirstChild : node.NextSibling;
			while (next != null) {
				if (next is T)
					break;

				next = next.NextSibling;
			}

			// Here next is either a T or null, so the cast cannot fail and a null result means no
			// further T child.
			return (T)next;
		}

		#region XmlNodeList Members

		/// <summary>
		/// Routing through the virtual GetEnumerator2 lets a subclass replace non-generic
		/// enumeration, which ToArray's foreach also uses because it binds to this public method.
		/// </summary>
		public override System.Collections.IEnumerator GetEnumerator()
		{
			return GetEnumerator2();
		}

		public virtual System.Collections.IEnumerator GetEnumerator2()
		{
			return new TypedElementEnumerator(this);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator() {
			return new TypedElementEnumerator(this);
		}

		public override int Count
		{
			get
			{
				int count = 0;
				T cur = null;
				while ((cur = NextElement(cur)) != null)
					count++;

				return count;
			}
		}


		public override System.Xml.XmlNode Item(int index)
		{
			int count = 0;
			T cur = null;
			while ((cur = NextElement(cur)) != null && count++ != index)
			{
				// nothing here
			}

			return cur;
		}
		#endregion

		public T[] ToArray()
		{
			// Sizes the array with one full scan, then fills it in a second pass.
			T[] items = new T[Count];
			int i = 0;
			foreach (T item in this)
				items[i++] = item;

			return items;
		}

		private partial class TypedElementEnumerator : IEnumerator<T>
		{
			public TypedElementEnumerator(TypedElementList<T> list)
			{
				current = null;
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

			T IEnumerator<T>.Current {
				get { return current; }
			}

			public void Dispose() {}
		}
	}
}
