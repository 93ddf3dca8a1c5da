using System.IO;
namespace Synoren.IM.MSN{
public class MSNP2PSession{
//Session Status
public MSNP2PSessionStatus Status;
public MSNP2PSessionMode Mode;
//Session Config
public uint SessionId;
//Package Config
public uint SeqNum;
public ushort SendPayloadPackageNum;
//File Size
public uint Size;
public string CallId="";
public string BranchId="";
public string Buddy="";
public string MachineId="";
public string Reserve="";
//filename
public string Filename="";
public int ReserveOC;
public Stream DataStream;

/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public void AssignTo(MSNP2PSession n){
  if(n!=this){
    n.Status=Status;
    n.Mode=Mode;
    n.SeqNum=SeqNum;
    n.SendPayloadPackageNum=SendPayloadPackageNum;
    n.SessionId=SessionId;
    n.Size=Size;
    n.CallId=CallId;
    n.BranchId=BranchId;
    n.Buddy=Buddy;
    n.MachineId=MachineId;
    n.Filename=Filename;
  }
}
}
}
