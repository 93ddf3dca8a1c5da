namespace Synoren.IM.ICQ
{
	/// <summary>
	/// Enumarate of <see cref="ICQBuddy"/> status.
	/// </summary>
	public enum ICQStatus
	{
		/// <summary>Buddy is offline</summary>
		icqOffline,
		/// <summary>Buddy is online</summary>
		icqOnline,
		/// <summary>Buddy away (idle)</summary>
		icqAway,
		/// <summary>Buddy in N/A mode</summary>
		icqNA,
		/// <summary>Buddy in busy mode</summary>
		icqOccupied,
	}
}
