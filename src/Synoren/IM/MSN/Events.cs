/*
 * Delegate signatures for MSN events; session variants pass the MSNChatSession involved, plus a
 * buddy or TextMessage where needed.
 */
namespace Synoren.IM.MSN
{
	public delegate void OnMSNReceiveBuddyEventHandler(object sender, string buddy);
	public delegate void OnChatSessionEventHandle(object sender, MSNChatSession chatSession);
	public delegate void OnChatSessionBuddyEventHandle(object sender, MSNChatSession chatSession, string buddy);
	public delegate void OnTextMessageEventHandler(object sender, MSNChatSession chatSession, TextMessage message);
}
