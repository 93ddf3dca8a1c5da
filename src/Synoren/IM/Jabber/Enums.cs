namespace Synoren.IM.Jabber
{
	/// <summary>
	/// This enum contains constants that specify the current Jabber buddy status.
	/// </summary>
	public enum JabberStatus
	{
		/// <summary>The buddy is offline.</summary>
		jsOffline,
		/// <summary>The buddy is away (idle).</summary>
		jsAway,
		/// <summary>The buddy is online.</summary>
		jsOnline,
		/// <summary>The buddy is in custom mode.</summary>
		jsCustom,
		/// <summary>The buddy is invisible.</summary>
		jsInvisible,
	}

	/// <summary>
	/// Autentification method
	/// </summary>
	public enum JabberAuthMethod
	{
		/// <summary>Plain autentification method</summary>
		jamPlain = 0x0,
		/// <summary>MD5(Digest) autentification method</summary>
		jamMD5 = 0x1,
		/// <summary>NTLM(Windows) autentification method</summary>
		jamNTLM = 0x2,
		/// <summary>Google Jabber token-based autentification method</summary>
		jamXGoogleToken = 0x3,
	}
}
