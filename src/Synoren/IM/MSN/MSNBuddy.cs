using System;
using System.Collections;

namespace Synoren.IM.MSN
{
	#region MSNBuddy

	/// <summary>
	/// Class to hold MSN buddy information.
	/// </summary>
	public class MSNBuddy
	{
		/// <summary>This buddy's current nickname.</summary>
		public string Nickname = "";

		/// <summary>This buddy's personal status message.</summary>
		public string PersonalMessage = "";

		/// <summary>This buddy's current media (i.e. 'Now Playing' music).</summary>
		public string CurrentMedia = "";

		/// <summary>This buddy's online status.</summary>
		public MSNStatus Status;

		/// <summary>
		/// Has this buddy been blocked, so that you can't see their online
		/// status, receive messages or initiate files transfers?
		/// </summary>
		public bool Blocked;

		/// <summary>This buddys email address.</summary>
		public string Email = "";

		/// <summary>This buddy's display image.</summary>
		public string DisplayImageFilename;

		/// <summary>
		/// This buddy's special data for thier display image, used
		/// when rejoining the conversation.
		/// </summary>
		public string MSNObjectStr = "";

		/// <summary>
		/// This buddy's group ID.
		/// </summary>
		public string GroupID = "";

		/// <summary>
		/// This buddy's MSN global unique identifier.
		/// </summary>
		public string ID = "";

		/// <summary>
		/// Data about this buddy's endpoints (MSN clients).
		/// </summary>
		public Hashtable Machines = new Hashtable();

		/// <summary>
		/// Object to store your own data to.
		/// </summary>
		public object Tag;

		/// <summary>
		/// Create a new MSNBuddy.
		/// </summary>
		public MSNBuddy()
		{
			// A new buddy starts as appearing offline and not blocked until the server reports
			// otherwise. Email, ID and the other text fields start empty, but DisplayImageFilename
			// stays null, so callers must check it before use.
			this.Status = MSNStatus.msnAppearOffline;
			this.Blocked = false;
		}
	}

	#endregion
}
