namespace Synoren.IM {
namespace MSN {
/// <summary>
/// AB is 0 and so the default; there is no None member.
/// </summary>
public enum MsnServiceType {AB,
Sharing,
Storage,
RSI,
OIMStore,
WhatsUp
}
}//namespace: MSN
}//namespace: Synoren.IM
