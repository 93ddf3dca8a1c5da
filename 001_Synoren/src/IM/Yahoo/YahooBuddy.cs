namespace Synoren.IM.Yahoo {
	public class YahooBuddy {
		public object Tag;
		/// <summary>
		/// Strings default to empty, not null, so unset fields need no null checks.
		/// </summary>
		public string UserId = "";
		public string GroupId = "";
		public string FullName = "";
		public string ShortName = "";
	}
}
