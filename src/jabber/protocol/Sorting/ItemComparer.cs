/*
 * Orders NamedItem values by Name with culture-sensitive String.Compare.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;

namespace jabber.protocol.Sorting {
	public class ItemComparer : Comparer<NamedItem> {
		public override int Compare(NamedItem x, NamedItem y) {
			return String.Compare(x.Name, y.Name);
		}
	}
}
