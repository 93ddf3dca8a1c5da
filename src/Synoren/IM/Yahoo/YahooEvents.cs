/*
 * Yahoo buddy, chat-group and message callbacks; message handlers receive group id, sender id,
 * text and creation time.
 */
namespace Synoren.IM {
namespace Yahoo {
public delegate void OnYahooBuddyEventHandle(object sender,YahooBuddy buddy);
public delegate void OnYahooChatGroupEventHandle(object sender,YahooChatGroup chatGroup);
public delegate void OnYahooMessageEventHandle(object sender,string chatGroupId,string messageFromUserId,string message,System.DateTime messageCreateTime);
}//namespace: Yahoo
}//namespace: Synoren.IM
