/*
 * Plain data holder for one buddy, with string fields that start empty rather than null.
 */
namespace Synoren.IM.Yahoo {
	public partial class YahooBuddy {
		public string UserId = "";
		public string GroupId = "";
		public string FullName = "";
		public string ShortName = "";
	}
}
