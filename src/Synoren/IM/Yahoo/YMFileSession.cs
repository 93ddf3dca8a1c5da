/*
 * Holds the details of one file-transfer session in public fields, with no behaviour of its own.
 */
using System.Net.Sockets;
using System.Security.Cryptography;



namespace Synoren.IM.Yahoo
{
	public class YMFileSession
	{
		public string Host;
		public string Filename;
		public string Buddy;

		public string SessionId;
		public long Filesize;
		public YMFileSessionMethod Method;
	}
}
