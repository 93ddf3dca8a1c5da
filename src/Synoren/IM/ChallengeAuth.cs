/*
 * Builds a login token from a passport and a ticket: the ticket's UTF-8 bytes are hashed with MD5,
 * that digest is appended to the passport's UTF-8 bytes followed by a fixed suffix string, and the
 * MD5 of the whole buffer is returned as Base64.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Synoren.IM
{
	public class ChallengeAuth
	{
		/// <summary>
		/// Encodes a login
		/// </summary>
		/// <param name="passport"></param>
		/// <param name="ticket"></param>
		/// <returns>login token</returns>
		public static string ComputeAuthHash(String passport, String ticket)
		{
			MD5CryptoServiceProvider md5p = new MD5CryptoServiceProvider();
			byte[] hash_bytes1 = md5p.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ticket));
	
			byte[] pass_bytes = System.Text.Encoding.UTF8.GetBytes(passport);
    
			MemoryStream mystream = new MemoryStream();
    
			mystream.Write(pass_bytes, 0, pass_bytes.Length);
			mystream.Write(hash_bytes1, 0, hash_bytes1.Length);
			String yahoo = "Y\x0001M!231YAHOO.COM.VAR";
    
			byte[] yah_bytes = System.Text.Encoding.UTF8.GetBytes(yahoo);
			mystream.Write(yah_bytes, 0, yah_bytes.Length);
			md5p = new MD5CryptoServiceProvider();
			byte[] final_bytes = mystream.ToArray();
			// MD5 yields 16 bytes for any input, so the returned Base64 string is 24 characters
			// whatever the passport and ticket lengths; reordering the three writes above changes
			// the token.
			byte[] final_hash_bytes = md5p.ComputeHash(final_bytes);
    
			return System.Convert.ToBase64String(final_hash_bytes);
		}
	}
}
