namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Positional values 0 to 6; p2pfsSentInvite is 0 and so the default.
/// </summary>
public enum MSNP2PSessionStatus {p2pfsSentInvite,
p2pfsData,
p2pfrInvite,
p2pfrData,
psparSentInvite,
p2pInvite,
p2pEnd
}
}//namespace: MSN
}//namespace: Synoren.IM
