/*
 * Plain structs of pointers and integers for native interop, with no methods. Field order is their
 * only contract: reordering fields changes the memory layout that native code reads.
 */
namespace Org.Mentalis.Security {
struct AuthContextInfo {public System.IntPtr LowerHandle;
public int DataLength;
public int DataOffset;
public System.IntPtr UpperHandle;
}struct ExpiryInfo {public int ExpirySeconds;
public System.IntPtr ExpiryHandle;
}struct LifetimeInfo {public int LifetimeSeconds;
public System.IntPtr LifetimeHandle;
}[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]struct PackageInfo {[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]public string PackageName;
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]public string PackageComment;
public int Capabilities;
public int Version;
public int RpcId;
public System.IntPtr TokenBufferPointer;
public int MaxTokenSize;
}}//namespace: Org.Mentalis.Security
