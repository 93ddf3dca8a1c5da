/*
 * Unsigned P2P bit flags; the last two members combine lower bits.
 */
namespace Synoren.IM {
namespace MSN {
[System.Flags]
public enum P2PFlag:uint {Normal=0u,
NegativeAck=1u,
Acknowledgement=2u,
RequireAck=4u,
Error=8u,
File=16u,
Data=32u,
CloseSession=64u,
TlpError=128u,
DirectHandshake=256u,
MSNSLPInfo=16777216u,
/// <summary>
/// 16777216 + 32 + 16: MSNSLPInfo, Data and File together.
/// </summary>
FileData=16777264u,
MSNObjectData=16777248u
}
}//namespace: MSN
}//namespace: Synoren.IM
