/*
 * Holds an ICQ contact's status and nickname on top of the OSCAR buddy.
 */
namespace Synoren.IM.ICQ
{
	public class ICQBuddy :OSCARBuddy
	{
		#region Properties
		public ICQStatus Status;
		public string Nickname = "";
		#endregion

		#region Constructors
		public ICQBuddy()
			:
			base()
		{

		}
		#endregion
	}
}
