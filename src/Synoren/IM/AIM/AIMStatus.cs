namespace Synoren.IM.AIM
{
	/// <summary>
	/// Enumarate of <see cref="AIMBuddy"/> status.
	/// </summary>
	public enum AIMStatus
	{
		/// <summary>Buddy is offline.</summary>
		aimOffline,
		/// <summary>Buddy is online.</summary>
		aimOnline,
		/// <summary>Buddy is away(idle).</summary>
		aimAway,
		/// <summary>Buddy in invisible mode.</summary>
		aimInvisible
	}

}
