namespace Synoren.IM {
namespace MSN {
/// <summary>
/// msnOnline is 0, so default(MSNStatus) is online; there is no plain offline member.
/// </summary>
public enum MSNStatus {msnOnline,
msnBusy,
msnBeRightBack,
msnIdle,
msnAway,
msnOnThePhone,
msnOutLunch,
msnAppearOffline
}
}//namespace: MSN
}//namespace: Synoren.IM
