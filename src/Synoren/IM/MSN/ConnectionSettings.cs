/*
 * Holds host, token, port and timeout for a connection, defaulting to empty strings and zeros.
 */
namespace Synoren.IM.MSN {
	internal class ConnectionSettings {
		public string Host;
		public string Token;
		public int Port;
		public int Timeout;

		public ConnectionSettings() {
			Host = "";
			Token = "";
			Port = 0;
			Timeout = 0;
		}
	}
}
