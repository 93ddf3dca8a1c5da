/*
 * Long-valued capability flags. Values up to 2^27 are single independent bits. The top four bits
 * of the low 32 hold a number from 1 to 14 instead of separate flags.
 */
namespace Synoren.IM {
namespace MSN {
[System.Flags]
public enum ClientCapacities:long {None=0L,
IsMobile=1L,
MsnExplorer8User=2L,
CanViewInkGIF=4L,
CanViewInkISF=8L,
CanVideoConference=16L,
CanMultiPacketMSG=32L,
IsMobileEnabled=64L,
IsDirectDeviceEnabled=128L,
IsMobileMessagingDisabled=256L,
IsWebClient=512L,
IsMobileDevice=1024L,
IsTGWClient=2048L,
HasMSNSpaces=4096L,
UsingXPMediaCenter=8192L,
CanDirectIM=16384L,
CanReceiveWinks=32768L,
CanMSNSearch=65536L,
IsBot=131072L,
CanReceiveVoiceClips=262144L,
CanSecureChannel=524288L,
CanSIP=1048576L,
CanTunneledSip=2097152L,
CanShareFolders=4194304L,
PageModeMessaging=8388608L,
HasOneCare=16777216L,
SupportP2PTURN=33554432L,
SupportP2PUUNBootstrap=67108864L,
IsUsingAlias=134217728L,
CanHandleMSNC1=268435456L,
CanHandleMSNC2=536870912L,
CanHandleMSNC3=805306368L,
CanHandleMSNC4=1073741824L,
CanHandleMSNC5=1342177280L,
CanHandleMSNC6=1610612736L,
CanHandleMSNC7=1879048192L,
CanHandleMSNC8=2147483648L,
CanHandleMSNC9=2415919104L,
CanHandleMSNC10=2684354560L,
CanHandleMSNC11=2952790016L,
CanHandleMSNC12=3221225472L,
CanHandleMSNC13=3489660928L,
CanHandleMSNC14=3758096384L,
/// <summary>
/// Mask 0xF0000000. Read the number as (value &amp; CanHandleMSNCMask) and compare it for equality.
/// CanHandleMSNC3 (3 &lt;&lt; 28) also contains the MSNC1 and MSNC2 bits, so HasFlag would wrongly
/// match those.
/// </summary>
CanHandleMSNCMask=4026531840L
}
}//namespace: MSN
}//namespace: Synoren.IM
