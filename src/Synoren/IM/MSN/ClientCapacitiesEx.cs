/*
 * Extra capability flags, each a single power of two, combinable with OR.
 */
namespace Synoren.IM {
namespace MSN {
[System.Flags]
public enum ClientCapacitiesEx:long {None=0L,
RTCVideoEnabled=16L,
CanP2PV2=32L,
CanP2PV1=1024L,
UNKnownEx1000=4096L,
CanHandleMSNCExMask=131072L
}
}//namespace: MSN
}//namespace: Synoren.IM
