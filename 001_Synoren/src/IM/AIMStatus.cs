namespace Synoren.IM {
namespace AIM {
/// <summary>
/// aimOffline is 0 and the default; values follow member order, so add new states at the end.
/// </summary>
public enum AIMStatus {aimOffline,
aimOnline,
aimAway,
aimInvisible
}
}//namespace: AIM
}//namespace: Synoren.IM
