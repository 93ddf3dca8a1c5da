using System;

namespace Synoren.IM.MSN
{
	#region MSNGroup

	/// <summary>
	/// Class for storing MSN group information.
	/// </summary>
	public class MSNGroup
	{
		/// <summary>The group name.</summary>
		public string GroupName;

		/// <summary>The group's unique ID.</summary>
		public string GroupID;

		/// <summary>
		/// Object to store your own data with.
		/// </summary>
		public object Tag;
	}
	#endregion
}
