/*
 * Delegate signatures for log, error, chat message, buddy, group and offline-message
 * notifications, each given the raising object as sender.
 */
namespace Synoren
{
	public delegate void OnLogEventHandler(object sender, string log);

	public delegate void OnErrorEventHandler(object sender, string errorMessage);

	public delegate void OnMessageEventHandler(object sender, string buddy, string message);

	public delegate void OnBuddyEventHandle(object sender, string buddy);

	/// <summary>
	/// The ref bool lets a handler hand its accept decision for the add request back to the code
	/// that raised the event.
	/// </summary>
	public delegate void OnBuddyAddYouRequestEventHandler(object sender, string buddy, ref bool accept);

	public delegate void OnBuddyAddYouRequestYahooEventHandler(object sender, string buddy, string requestMessage, ref bool accept);

	public delegate void OnGroupEventHandle(object sender, string group);

	public delegate void OnOfflineMessageEventHandler(object sender, string buddy, string message, System.DateTime receivedDateTime);
}
