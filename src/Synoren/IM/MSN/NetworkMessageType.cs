namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0; the remaining kinds are positional, so add new ones at the end.
/// </summary>
public enum NetworkMessageType {None,
Text,
Typing,
Nudge,
Emoticon,
MSNObject
}
}//namespace: MSN
}//namespace: Synoren.IM
