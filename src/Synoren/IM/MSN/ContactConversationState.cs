namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0, before Invited; values are positional, so add new states at the end.
/// </summary>
public enum ContactConversationState {None,
Invited,
Joined,
Left
}
}//namespace: MSN
}//namespace: Synoren.IM
