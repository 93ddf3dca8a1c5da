namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0 and the default; SignedIn is 1 and SignedOut is 2.
/// </summary>
public enum PlaceChangedReason {None,
SignedIn,
SignedOut
}
}//namespace: MSN
}//namespace: Synoren.IM
