using Synoren.IM.MSN;

namespace Synoren.IM.MSN
{
	/// <summary>
	/// Raised when file is being transferred to/from user
	/// </summary>
	public delegate void OnP2PSessionEventHandleEventHandle(object sender, MSNChatSession chatSession, MSNP2PSession p2pSession);

	/// <summary>
	/// Raised when file is being transferred to/from user
	/// </summary>
	public delegate void OnP2PSessionStartEventHandleEventHandle(object sender, MSNChatSession chatSession, MSNP2PSession p2pSession, ref bool start);
}
