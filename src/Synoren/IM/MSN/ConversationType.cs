namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Single-bit flags, so one conversation can carry several types, e.g. SwitchBoard | MutipleUsers =
/// 5.
/// </summary>
[System.Flags]
public enum ConversationType:long {None=0L,
SwitchBoard=1L,
YIM=2L,
MutipleUsers=4L,
Chat=8L
}
}//namespace: MSN
}//namespace: Synoren.IM
