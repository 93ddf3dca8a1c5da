using System.Collections;
using System.Collections.Generic;

namespace jabber.protocol.Nodes
{
	/// <summary>
	/// Orders items by their names.
	/// </summary>
	public class ElementComparer : Comparer<RosterItem>
	{
		/// <summary>
		/// string.Compare is culture-sensitive and sorts a null Name first; x and y themselves must
		/// not be null.
		/// </summary>
		public override int Compare(RosterItem x, RosterItem y)
		{
			return string.Compare(x.Name, y.Name);
		}
	}
}
