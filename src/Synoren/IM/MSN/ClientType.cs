namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Keep the explicit 4, 9 and 32; this is not a [Flags] enum and 9 is not a single bit.
/// </summary>
public enum ClientType {None,
PassportMember,
LCS,
PhoneMember=4,
CircleMember=9,
EmailMember=32
}
}//namespace: MSN
}//namespace: Synoren.IM
