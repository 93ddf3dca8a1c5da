namespace Synoren.IM {
namespace MSN {
/// <summary>
/// The value equals the protocol number, so (int)MSNP18 is 18.
/// </summary>
public enum MsnProtocol {MSNP18=18
}
}//namespace: MSN
}//namespace: Synoren.IM
