/*
 * Plain data holder for one chat group; apart from Buddies, its reference and nullable fields
 * start as null.
 */
using System;
using System.Collections.Generic;

namespace Synoren.IM.Yahoo {
	public class YahooChatGroup {
		public List<string> Buddies = new List<string>();
		public string LastItemId;
		public string GroupId;
		public string GroupName;
		public DateTime? CreatedTime = null;
		public object Tag;
		public int MemberCount;
	}
}
