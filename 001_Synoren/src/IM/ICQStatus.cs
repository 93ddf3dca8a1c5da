namespace Synoren.IM {
namespace ICQ {
/// <summary>
/// icqOffline is 0, so default(ICQStatus) is offline; add new states only at the end.
/// </summary>
public enum ICQStatus {icqOffline,
icqOnline,
icqAway,
icqBusy
}
}//namespace: ICQ
}//namespace: Synoren.IM
