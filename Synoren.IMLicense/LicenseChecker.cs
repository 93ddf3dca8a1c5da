/*
 * Checks a license payload locally and then confirms it with a remote server. ValidateLicenseData
 * splits LicenseData on "#####", passes each piece through TextCodec.xcc381ffa3ede662f and joins
 * the results. It then splits that text on ";" and stores fields 1 to 3 in the private static
 * user, password and host fields. SendLicenseRequest reads those fields, so ValidateLicenseData
 * must succeed before it is called. All state is static and shared by every caller.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web;

namespace Synoren.IMLicense
{
    public class LicenseChecker
    {
        /// <summary>
        /// Returns true only when the whole string is one or more digits; an empty string fails
        /// because the pattern needs at least one digit.
        /// </summary>
        public static bool IsAllDigits( string text )
        {
            Regex digitsRegex = new Regex( "^\\d+$" );
            Match match = digitsRegex.Match( text );
            return match.Success;
        }

        /// <summary>
        /// Reads the whole file, looping because Stream.Read may return fewer bytes than asked for;
        /// the loop ends when Read returns 0. The finally block closes the stream even if reading
        /// throws.
        /// </summary>
        private static byte[] ReadFileBytes( string path )
        {
            FileStream stream =
			new FileStream( path, FileMode.Open,
					 FileAccess.Read );
            byte[] data;
            try{
            int length = (int)stream.Length;
            data = new byte[length];
            int bytesRead; int offset = 0;
            while( (bytesRead = stream.Read( data,
					      offset,
					      length - offset ) ) > 0 )
            {
            offset += bytesRead;
            }
            }
            finally
            {
            stream.Close();
            }
            return data;
        }

        /// <summary>
        /// A null string or null delimiter throws NullReferenceException. With removeEmpty, runs of
        /// adjacent delimiters collapse and a trailing empty token is dropped, but a leading one is
        /// kept because the first token is added before skipping. Example with ";": "a;;b;" gives
        /// ["a","b"], or ["a","","b",""] without removeEmpty.
        /// </summary>
        public static string[] SplitString( string stringToBeSplitted,
		     string delimiter, bool removeEmpty )
        {
            if ( stringToBeSplitted == null ){
            throw new NullReferenceException( "stringToBeSplitted is null." );
            }
            if ( delimiter != null && delimiter.Length == 0 ){
            if( stringToBeSplitted.Length != 0 ){
            List<string> characters = new
				 List<string>();
            for( int index = 0; index <
				  stringToBeSplitted.Length; index++ ){
            characters.Add( stringToBeSplitted.Substring( index, 1 ) );
            }
            return characters.ToArray();
            }else{
            // An empty string split by an empty delimiter yields a one-element array whose element
            // is null.
            return new string[1];
            }
            }else if( delimiter == null ){
            throw new NullReferenceException( "delimeter is null." );
            }

            List<string> result = new List<string>();

            int length_string = stringToBeSplitted.Length;
            int length_delimiter = delimiter.Length;
            int index_token = 0;
            int index_delimiter = 0;

            while ( index_token < length_string ){
            index_delimiter = stringToBeSplitted.IndexOf(
                      delimiter, index_token);
            if( index_delimiter == -1 ){
            break;
            }
            int length_current_token =
                        index_delimiter - index_token;
            result.Add(stringToBeSplitted.Substring(
				    index_token, length_current_token));
            if ( removeEmpty == true ){
            index_token = index_delimiter + length_delimiter;
            while ( true ){
            if ( index_token >= length_string) {
            break;
            }
            index_delimiter = stringToBeSplitted.IndexOf(
                           delimiter, index_token);
            if( index_delimiter != index_token ){
            break;
            }else{
            index_token = index_delimiter + length_delimiter;
            }
            }
            }else{
            index_token = index_delimiter + length_delimiter;
            }
            }
            // After the loop, index_token points just past the last delimiter consumed, so the
            // remainder is the final token; it is empty when the input ends with a delimiter.
            int length_last_token = length_string - index_token;
            if ( removeEmpty && length_last_token == 0 ){
            return result.ToArray();
            }

            result.Add( stringToBeSplitted.Substring( index_token,
						   length_last_token ) );

            return result.ToArray();
        }

        /// <summary>
        /// Returns false only for the "trial" user paired with a LicenseCode other than the fixed
        /// one. Otherwise it returns true after storing fields 1, 2 and 3; field 0 is not read.
        /// Fewer than four fields after splitting makes the indexing throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static bool ValidateLicenseData()
        {
            bool result = false;

            string[] encodedParts =
			SplitString( LicenseData,
					   "#####", true );

            string decoded = "";
            
            for( int partIndex = 0; partIndex < encodedParts.Length;
					   partIndex++ )
            {
            decoded += TextCodec.xcc381ffa3ede662f(encodedParts[partIndex]);
            }

            string[] fields = SplitString( decoded, ";", true );

            byte[] buffer = ReadFileBytes( Assembly.GetCallingAssembly().Location);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(buffer);
            StringBuilder sb = new StringBuilder();

            for( int byteIndex = 0; byteIndex < hash.Length;
					    byteIndex++ )
            {
            byte hashByte = hash[byteIndex];
            sb.Append( string.Format( "{0:x2}", hashByte) );
            }
            sb.ToString().ToUpper();

            licenseUser = fields[1];
            if( licenseUser == "trial" && LicenseCode != "maAB+u6nveY=" )
            {
            return result;
            }
            licensePassword = fields[2];
            licenseHost = fields[3];
            result = true;
            return result;
        }

        /// <summary>
        /// Returns true only when the reply, passed through TextCodec.xcc381ffa3ede662f, is all
        /// digits and equals, as an integer, the same function applied to an empty string plus the
        /// seed. Network or HTTP failures propagate as WebException, and a digit string too long
        /// for Int32 throws OverflowException.
        /// </summary>
        public static bool SendLicenseRequest( string code,
		string user, string password,
				 string productName )
        {
            bool flag = false; HttpWebRequest request;
            HttpWebResponse response; string postData; byte[] postBytes; Stream requestStream;
            StreamReader reader; string responseText; int seed;

            request = (HttpWebRequest) WebRequest.Create(
			"https://" + licenseHost +
				 "/license.php" );

            request.Accept = "text/*";
            request.UserAgent =
			 "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
            request.ContentType =
			 "application/x-www-form-urlencoded";
            request.KeepAlive = true;

            byte[] randomBytes = new byte[4];
            using( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() )
            {
            rng.GetBytes( randomBytes );
            }
            // The seed falls in 0 to 998: the unsigned value is taken modulo 999, so 1000 gives 1,
            // and the cast to int cannot overflow.
            seed = (int)( BitConverter.ToUInt32( randomBytes, 0 ) % 999 );

            postData = "op=5&lu=" + licenseUser + "&lp=" +
            UrlEncodeText( TextCodec.x246b032720dd4c0d( licensePassword ), Encoding.UTF8 ) + "&pn=" +
            UrlEncodeText( productName, Encoding.UTF8 ) + "&ev=" +
            UrlEncodeText( productName, Encoding.UTF8 ) + "&seed=" +
            seed;

            postBytes = Encoding.UTF8.GetBytes(postData);
            // ContentLength is the UTF-8 byte count of the body, not its character count, and it
            // is set before the body is written.
            request.ContentLength = postBytes.Length;
            request.Method = "POST";
            request.ProtocolVersion = HttpVersion.Version11;
            requestStream = request.GetRequestStream();
            requestStream.Write( postBytes, 0, postBytes.Length );
            requestStream.Close();
            response = (HttpWebResponse)request.GetResponse();

            reader =
			 new StreamReader( response.GetResponseStream(),
						   Encoding.UTF8);
            responseText = reader.ReadToEnd();

            // The reply is decoded twice, once for the digit test and once for the comparison.
            if( IsAllDigits(TextCodec.xcc381ffa3ede662f( responseText ) ) == true )
		{
                if( Convert.ToInt32(TextCodec.xcc381ffa3ede662f( responseText )) ==
			  Convert.ToInt32(TextCodec.xcc381ffa3ede662f( "" )) + seed )
                {
			     flag = true;
		}
            }
            return flag;
        }
        
        /// <summary>
        /// HttpUtility.UrlEncode encodes spaces as "+" and other reserved characters as %XX escapes
        /// in the given encoding.
        /// </summary>
        public static string UrlEncodeText( string text, Encoding encoding )
        {
            return HttpUtility.UrlEncode(text, encoding );
        }

        public static string UrlDecodeText( string text, Encoding encoding )
        {
            return HttpUtility.UrlDecode(text, encoding );
        }
        
        /// <summary>
        /// The caller sets these before ValidateLicenseData; LicenseCode only matters when the user
        /// field is "trial".
        /// </summary>
        public static string LicenseCode = "";
        public static string LicenseData = "";
        
        /// <summary>
        /// Filled by ValidateLicenseData and read by SendLicenseRequest.
        /// </summary>
        static private string licenseUser = "";
        static private string licensePassword = "";
        static private string licenseHost = "";
    }
}
