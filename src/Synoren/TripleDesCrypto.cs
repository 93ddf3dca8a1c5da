/*
 * Encrypts and decrypts with TripleDES in ECB mode, using the MD5 hash of the key string's ASCII
 * bytes as the key. A null key falls back to DefaultKey. The string overloads convert through
 * ASCII and Base64, so EncryptToBase64 output can be passed straight to DecryptToString.
 */
using System;
using System.Text;
using System.Security.Cryptography;
namespace Synoren
{
  public class TripleDesCrypto
  {
    /// <summary>
    /// Initialised from ProtocolUtilities.AuthKey. Because it is public and not read-only,
    /// reassigning it changes the key for every call that passes a null key.
    /// </summary>
    public static string DefaultKey = ProtocolUtilities.AuthKey;
    public static byte[] Encrypt(byte[] source, string strKey)
    {
      if (strKey == null)
        strKey = DefaultKey;
      TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
      MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();
      // MD5 yields 16 bytes, which TripleDES accepts as a two-part key. ECB mode encrypts each
      // 8-byte block on its own, with the provider's default padding.
      des.Key = hashMD5.ComputeHash(Encoding.ASCII.GetBytes(strKey));
      des.Mode = CipherMode.ECB;
      ICryptoTransform DESEncrypt = des.CreateEncryptor();

      byte[] Buffer = source;
      return (DESEncrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
    }
    public static byte[] Encrypt(String source, string strKey)
    {
      return Encrypt(Encoding.ASCII.GetBytes(source), strKey);
    }
    public static string EncryptToBase64(String source, string strKey)
    {
      return Convert.ToBase64String(TripleDesCrypto.Encrypt(Encoding.ASCII.GetBytes(source), strKey));
    }

    public static byte[] Decrypt(byte[] source, string strKey)
    {
      if (strKey == null)
        strKey = DefaultKey;
      TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
      MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();
      // The key and mode must be derived exactly as in Encrypt; otherwise the final block usually
      // fails its padding check and throws CryptographicException.
      DES.Key = hashMD5.ComputeHash(Encoding.ASCII.GetBytes(strKey));
      DES.Mode = CipherMode.ECB;
      ICryptoTransform DESDecrypt = DES.CreateDecryptor();
      return DESDecrypt.TransformFinalBlock(source, 0, source.Length);
    }
    public static byte[] Decrypt(string source, string strKey)
    {
      return Decrypt(Convert.FromBase64String(source), strKey);
    }
    public static string DecryptToString(string source, string strKey)
    {
      byte[] outBuffer = TripleDesCrypto.Decrypt(Convert.FromBase64String(source), strKey);
      return Encoding.ASCII.GetString(outBuffer, 0, outBuffer.Length);
    }
  }
}
