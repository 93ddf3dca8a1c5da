namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0; P2PV1 is 1 and P2PV2 is 2, matching their suffixes.
/// </summary>
public enum P2PVersion {None,
P2PV1,
P2PV2
}
}//namespace: MSN
}//namespace: Synoren.IM
