namespace Synoren.IM {
namespace MSN {
/// <summary>
/// None is 0; roles are numbered by position, so reordering changes stored values.
/// </summary>
public enum CirclePersonalMembershipRole {None,
Admin,
AssistantAdmin,
Member,
StatePendingOutbound
}
}//namespace: MSN
}//namespace: Synoren.IM
