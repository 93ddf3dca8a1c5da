/*
 * Certificate policy that accepts a server certificate only when the reported problem code is zero
 * and rejects it otherwise.
 */
namespace Synoren
{
	using System.Net;
	using System.Net.Sockets;
	
	public class TrustAllCertificatePolicy : System.Net.ICertificatePolicy
	{
		public TrustAllCertificatePolicy()
		{
		}
		
		public bool CheckValidationResult(System.Net.ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Net.WebRequest req, int problem)
		{
			return problem == 0;
		}
	}
}
