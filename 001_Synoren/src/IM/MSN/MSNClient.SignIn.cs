using System.Xml;

namespace Synoren.IM.MSN
{
	#region MSNClient Class

	/// <summary>
	/// The MSNClient object is an MSN Messenger client.
	/// </summary>
	public partial class MSNClient : IMBase
	{
		/// <summary>
		/// Sends the user's status data to the server and then reloads the profile.
		/// </summary>
		private void SignIn()
		{
			string sBuffer = contactEmail + " " + lastError + " " + Global.UnicodeToUtf8(Global.XmlEncode(authToken)) + " " + Global.UnicodeToUtf8(Global.XmlEncode(personalMessage));
			while (true)
			{
				string m = continuationToken;
				SendCommand(continuationToken, "PRP MFN ", sBuffer, ref m);
				if (continuationToken != m) { continuationToken = m; continue; }
				break;
			}

			LoadProfile();
		}

		/// <summary>
		/// Sends the user's profile data and refreshes the Nickname and PersonalMessage with the values returned by the server.
		/// </summary>
		private void LoadProfile()
		{
			string sBuffer = string.Concat(
				"<Data><PSM>", contactEmail,
				"</PSM><MachineGuid>", applicationId,
				"</MachineGuid></Data>");

			XmlDocument t = null;
			while (true)
			{
				string m = continuationToken;
				t = SendCommand(continuationToken, "PRP MFN ", sBuffer, ref m);
				if (continuationToken != m) { continuationToken = m; continue; }
				break;
			}

			/*
			 * Update the Nickname and PersonalMessage values with the actual results
			 */
			if (t != null)
			{
				XmlDocument doc = t;
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/hsmail/RST");
				var pNode = doc.SelectSingleNode("//ns:RST/ns:Body/PRP/MFN", nsmgr);
				while (pNode != null)
				{
					this.Nickname = Global.Utf8ToUnicode(Global.XmlDecode(pNode.InnerText));
					break;
				}

				var xNode = doc.SelectSingleNode("//ns:RST/ns:Body/PRP/PSM", nsmgr);
				if (xNode != null)
				{
					this.PersonalMessage = Global.Utf8ToUnicode(Global.XmlDecode(xNode.InnerText));
				}

				var eNode = doc.SelectSingleNode("UNREADABLE_XPATH", nsmgr);
				if (eNode != null)
				{
					lastError = eNode.InnerText;
				}
			}
		}

	}
	#endregion
}
