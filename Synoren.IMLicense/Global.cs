/*
 * Provides small string helpers: URL encoding through HttpUtility, and pulling out the text that
 * lies between a start marker and an end marker.
 */
using System;
using System.Text;
using System.Web;

namespace Synoren.IMLicense
{
    public class Global
    {
        public static string UrlEncode(string str,Encoding encoding)
        {
            return HttpUtility.UrlEncode(str, encoding);
        }

        /// <summary>
        /// Returns the text after the first b, up to the next e. For example, src "a=1;b=2;" with b
        /// "b=" and e ";" gives "2". If b is missing, or e is missing or directly follows b, the
        /// result is empty.
        /// </summary>
        public static string GetValueByKey(string src, string b, string e)
        {
            int index = src.IndexOf(b);
            int first = src.IndexOf(e);

            if (b == "" && first >= 0)
            {
                return src.Substring(0, first);
            }

            if (index < 0)
            {
                return "";
            }

            if (e == "")
            {
                return src.Substring(index + b.Length, src.Length - (index + b.Length));
            }

            String temp = src.Substring(index + b.Length, src.Length - (index + b.Length));
            int end = temp.IndexOf(e);

            if (end <= 0)
            {
                return "";
            }
            return temp.Substring(0, end);
        }
    }
}
