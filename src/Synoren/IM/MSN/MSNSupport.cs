using System.Net.NetworkInformation;
using Synoren.IMLicense;

namespace Synoren.IM.MSN
{
	/// <summary>
	/// Tells the numeric fields of server replies: error codes and sync ids.
	/// </summary>
	public class BuddyValidator
	{
		public bool IsValid(string text)
		{
			return LicenseChecker.IsAllDigits(text);
		}

		/// <summary>True for a reply header that is an error code.</summary>
		public bool Validate(string header)
		{
			return IsValid(header);
		}
	}

	/// <summary>
	/// Texts put between a failed command and its details in OnError.
	/// </summary>
	public class Localization
	{
		public const string NoDetails = " failed: ";
		public const string ErrHTTP = " failed with an HTTP error: ";
	}

	public class AdaptersInfo
	{
		/// <summary>Name of this machine's first network adapter, "" when it has none.</summary>
		public static string GetFirstAdapterName()
		{
			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
			return adapters.Length > 0 ? adapters[0].Name : "";
		}
	}
}
