namespace Synoren.IM {
namespace MSN {
/// <summary>
/// Unknown is 0, so an unassigned privacy setting is neither prompt nor automatic.
/// </summary>
public enum NotifyPrivacy {Unknown,
PromptOnAdd,
AutomaticAdd
}
}//namespace: MSN
}//namespace: Synoren.IM
