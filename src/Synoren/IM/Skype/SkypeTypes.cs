/*
 * Skype add-request callback and status enums; each handler writes its choice back through the ref
 * action argument.
 */
namespace Synoren.IM {
namespace Skype {
public delegate void OnBuddyAddYouRequestSkypeEventHandler(object sender,string buddy,string requestMessage,ref SkypeBuddyAddYouRequestAction action);
public enum SkypeBuddyAddYouRequestAction {Deny,
Ignore,
Accept
}
public enum SkypeStatus {Online,
Busy,
Away,
Invisible,
Offline
}
}//namespace: Skype
}//namespace: Synoren.IM
