namespace Synoren.IM.MSN
{
	#region MSNMPOP

	/// <summary>Class to hold info about an MSN client endpoint.</summary>
	public class MSNMPOP
	{
		/// <summary>The endpoint's online status.</summary>
		public MSNStatus Status;

		/// <summary>The endpoint's unique ID.</summary>
		public string MachineId = "";
		
		/// <summary>The endpoint's display name.</summary>
		public string MachineName = "";

		/// <summary>The endpoint's client type.</summary>
		public string ClientType = "1";
	}
	#endregion
}
