namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Unknown is 0 and the default, so an unassigned presence is not Offline, which is 1.
/// </summary>
public enum PresenceStatus {Unknown,
Offline,
Hidden,
Online,
Away,
Busy,
BRB,
Lunch,
Phone,
Idle
}
}//namespace: MSN
}//namespace: Synoren.IM
