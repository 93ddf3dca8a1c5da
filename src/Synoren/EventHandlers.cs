/*
 * Declares delegate signatures for buddy, group, message, log and error events, plus an enum with
 * gaps in its numbering.
 */
namespace Synoren {
/// <summary>
/// accept is passed by reference, so every handler in a multicast invocation shares one variable
/// and a later handler sees and can override an earlier one's choice.
/// </summary>
public delegate void OnBuddyAddYouRequestEventHandler(object sender,string buddy,ref bool accept);
public delegate void OnBuddyAddYouRequestYahooEventHandler(object sender,string buddy,string requestMessage,ref bool accept);
public delegate void OnBuddyEventHandle(object sender,string buddy);
public delegate void OnErrorEventHandler(object sender,string errorMessage);
public delegate void OnGroupEventHandle(object sender,string group);
public delegate void OnLogEventHandler(object sender,string log);
public delegate void OnMessageEventHandler(object sender,string buddy,string message);
public delegate void OnOfflineMessageEventHandler(object sender,string buddy,string message,System.DateTime receivedDateTime);
/// <summary>
/// Same as the previous signature except that the received time arrives as a string.
/// </summary>
public delegate void OnOfflineMessageEventHandlerEx(object sender,string buddy,string message,string receivedDateTime);
/// <summary>
/// Only 0, 2, 3 and 5 are named; casting 1 or 4 still succeeds but yields an unnamed value.
/// </summary>
public enum ContactEventKind {None=0,
Two=2,
Three=3,
Five=5
}
}//namespace: Synoren
