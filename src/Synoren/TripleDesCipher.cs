/*
 * Encrypts and decrypts bytes and ASCII strings with Triple-DES in ECB mode and derives the cipher
 * key from a passphrase with MD5. The string and Base64 overloads only convert text and then call
 * the byte-array Encrypt or Decrypt, so EncryptToBase64 pairs with Decrypt(string) and
 * DecryptBase64ToString. A null key falls back to DefaultPassphrase on both sides, so data
 * encrypted with a null key decrypts only with a null key or that same passphrase, and only while
 * the field keeps its value.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Synoren
{
    /// <summary>
    /// Provides methods that implement the Triple-DES encryption algorithm.
    /// </summary>
    public class TripleDesCipher
    {
        /// <summary>
        /// Public and not readonly, so assigning it changes the key for every later call that
        /// passes a null key.
        /// </summary>
        public static string DefaultPassphrase = "DEFAULT_PASSPHRASE_PLACEHOLDER";

        public static byte[] Encrypt( byte[] data, string key )
        {
            // okay, default key
            if ( key == null )
            {
                key = DefaultPassphrase;
            }
            // initialize the Triple-DES encryption provider        
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
            // MD5 yields 16 bytes, a length Triple-DES accepts as a key. Decrypt repeats this
            // derivation, so the two must change together. ASCII encoding turns each non-ASCII
            // character into '?', so passphrases that differ only in such characters give the same
            // key.
            tripleDES.Key = hasher.ComputeHash( ASCIIEncoding.ASCII.GetBytes( key ) );
            tripleDES.Mode = CipherMode.ECB;
            // get an encryptor for our initialized provider and perform the encryption
            ICryptoTransform encryptor = tripleDES.CreateEncryptor();
            byte[] source = data;
            // The provider's default PKCS7 padding rounds the output up to the next multiple of 8
            // bytes. For example, 5 input bytes give 8 and 8 input bytes give 16.
            return encryptor.TransformFinalBlock( source, 0, source.Length );
        }

        public static byte[] Encrypt( string data, string key )
        {
            return Encrypt( ASCIIEncoding.ASCII.GetBytes( data ), key );
        }

        public static string EncryptToBase64( string data, string key )
        {
            // For example, 16 encrypted bytes become 24 Base64 characters.
            return Convert.ToBase64String( TripleDesCipher.Encrypt( ASCIIEncoding.ASCII.GetBytes( data ), key ) );
        }

        public static byte[] Decrypt( byte[] data, string key )
        {
            // okay, default key
            if ( key == null )
            {
                key = DefaultPassphrase;
            }
            // initialize the Triple-DES encryption provider        
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
            tripleDES.Key = hasher.ComputeHash( ASCIIEncoding.ASCII.GetBytes( key ) );
            tripleDES.Mode = CipherMode.ECB;
            // get a decryptor for our initialized provider and perform the decryption
            ICryptoTransform decryptor = tripleDES.CreateDecryptor();
            // The input length must be a multiple of 8. A wrong key usually fails the padding
            // check and throws CryptographicException.
            return decryptor.TransformFinalBlock( data, 0, data.Length );
        }

        public static byte[] Decrypt( string data, string key )
        {
            // Expects Base64 text such as EncryptToBase64 output; FromBase64String throws
            // FormatException on other text.
            return Decrypt( Convert.FromBase64String( data ), key );
        }

        public static string DecryptBase64ToString( string data, string key )
        {
            byte[] temp = Decrypt( Convert.FromBase64String( data ), key );
            // Bytes above 127 decode as '?', so only ASCII plaintext comes back unchanged.
            return ASCIIEncoding.ASCII.GetString( temp, 0, temp.Length );
        }
    }
}
