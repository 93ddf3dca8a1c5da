/*
 * Builds an OSCAR login response after a license check. Auth stores ls and lu in LicenseChecker,
 * validates locally and then with the server, and returns an error message if either step fails.
 * Otherwise it returns the Base64 MD5 of the challenge, then MD5(password), then a fixed client
 * string. Both outcomes are strings, so callers must tell them apart by content.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Synoren.IMLicense
{
    public class OSCARAuth
    {
        public static string Auth( string ls, string lu, string lp,
				 string challengestr, string password )
        {
            LicenseChecker.LicenseCode = ls;
            LicenseChecker.LicenseData = lu;
            // Because || short-circuits, no network request is sent when local validation fails.
            if( LicenseChecker.ValidateLicenseData() == false ||
		    LicenseChecker.SendLicenseRequest( ls, lu, lp,
							  "aimnet" ) == false )
            {
            return "Invalid license user/password. Please contact support@license-vendor.example.";
            }
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] passhash =
			md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            byte[] mash =
			Encoding.UTF8.GetBytes(challengestr);
            
            MemoryStream ms = new MemoryStream();

            // The byte order (challenge, password hash, suffix) determines the digest, so
            // reordering these writes changes the result.
            ms.Write( mash, 0, mash.Length );
            ms.Write( passhash, 0, passhash.Length );
            string suffix_str = "AOL Instant Messenger (SM)";

            mash = Encoding.UTF8.GetBytes( suffix_str );
            ms.Write( mash, 0, mash.Length );
            
            md5 = new MD5CryptoServiceProvider();

            mash = ms.ToArray();

            byte[] digest = md5.ComputeHash(mash);
            return Convert.ToBase64String(digest);
        }
    }
}
