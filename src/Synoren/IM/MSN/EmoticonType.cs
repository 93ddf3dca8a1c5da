namespace Synoren.IM {
namespace MSN {
/// <summary>
/// StaticEmoticon is 0, so an unassigned emoticon type reads as static.
/// </summary>
public enum EmoticonType {StaticEmoticon,
AnimEmoticon
}
}//namespace: MSN
}//namespace: Synoren.IM
