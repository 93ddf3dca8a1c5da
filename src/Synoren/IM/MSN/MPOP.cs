namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Unspecified is 0, the default when neither AutoLogoff nor KeepOnline is chosen.
/// </summary>
public enum MPOP {Unspecified,
AutoLogoff,
KeepOnline
}
}//namespace: MSN
}//namespace: Synoren.IM
