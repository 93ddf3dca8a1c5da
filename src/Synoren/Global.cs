/*
 * Shared constants and static helpers for the messaging client. The constants name SNAC family and
 * subtype numbers, TLV type codes, FLAP frame types, a default server and port, and the notice
 * texts for unregistered use. The helpers are stateless and independent of each other: byte-array
 * splicing and concatenation, big-endian integer packing, delimiter-based string splitting and key
 * lookup, HTML-tag stripping, XML entity escaping, MD5 hex hashing and file reading. Two trial
 * helpers cut message text to a limit and append the unregistered notice; the limit comes from
 * TripleDesCipher. ICQStatusLabel is the only static field that can be changed.
 */
using System.IO;
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Web;
namespace Synoren
{
    /// <summary>
    /// Every member is static, so callers use Global.Name and need no instance.
    /// </summary>
    public class Global
    {
        #region SNAC的长度
        /// <summary>
        /// Authorization
        /// </summary>
        public const int SNAC_FAMILY_AUTH = 0x17;
        /// <summary>
        /// Auth MD5 and OSCAR login RESPONSE
        /// </summary>
        public const int SNAC_FAMILY_AUTH_KEY_REQUEST = 6;
        public const int SNAC_FAMILY_AUTH_KEY_RESPONSE = 7;
        /// <summary>
        /// OSCAR login request
        /// </summary>
        public const int SNAC_FAMILY_AUTH_REQUEST = 2;
        /// <summary>
        /// Subtype numbers are only meaningful together with their family, so equal values such as
        /// AUTH_RESPONSE and AUTH_SLR, both 3, can coexist.
        /// </summary>
        public const int SNAC_FAMILY_AUTH_RESPONSE = 3;
        public const int SNAC_FAMILY_AUTH_SLR = 3;
        /// <summary>
        /// Oscar Service Control such like idle
        /// </summary>
        public const int SNAC_FAMILY_GSC = 1;
        public const int SNAC_FAMILY_GSC_CLIENTREADY = 2;
        public const int SNAC_FAMILY_GSC_SETIDLETIME = 0x11;
        /// <summary>
        /// Service granted (I'm in)
        /// </summary>
        public const int SNAC_FAMILY_GSC_SERVER_SNAC_LIST = 3;
        public const int SNAC_FAMILY_GSC_RATE_INFO = 6;
        public const int SNAC_FAMILY_GSC_RATE_INFO_RESPONSE = 7;
        public const int SNAC_FAMILY_GSC_ACK = 8;
        /// <summary>
        /// Request verseion
        /// </summary>
        public const int SNAC_FAMILY_GSC_REQUEST_SERVER_VER = 23;
        public const int SNAC_FAMILY_GSC_SERVER_SERVICES_VER = 24;
        public const int SNAC_FAMILY_GSC_REQUEST_OWN_ONLINE_INFO = 14;
        public const int SNAC_FAMILY_GSC_REQUEST_ONLINE_INFO_RESPONSE = 15;
        /// <summary>
        /// Server Stored ServerInfo(SSI) Service
        /// </summary>
        public const int SNAC_FAMILY_SSIS = 19;
        public const int SNAC_FAMILY_SSIS_SSIR = 2;
        public const int SNAC_FAMILY_SSIS_SSIRR = 3;
        /// <summary>
        /// Requst Time Limits Setting
        /// </summary>
        public const int SNAC_FAMILY_SSIS_RCL = 4;
        public const int SNAC_FAMILY_SSIS_SSII = 5;
        public const int SNAC_FAMILY_SSIS_SCLR = 6;
        public const int SNAC_FAMILY_SSIS_ASSI = 7;
        /// <summary>
        /// Add new buddy to SSI
        /// </summary>
        public const int SNAC_FAMILY_SSIS_ADD_ITEM = 8;
        /// <summary>
        /// Update group name
        /// </summary>
        public const int SNAC_FAMILY_SSIS_UPDATE_GROUP_HEADER = 9;
        public const int SNAC_FAMILY_SSIS_DELETE_ITEM = 10;
        public const int SNAC_FAMILY_SSIS_ACK = 14;
        /// <summary>
        /// Lock SSI and allow add new buddy or other modification.
        /// </summary>
        public const int SNAC_FAMILY_SSIS_CONTACT_EDIT_START = 17;
        /// <summary>
        /// Unloce SSI and allow add new buddy or other modification.
        /// </summary>
        public const int SNAC_FAMILY_SSIS_CONTACT_EDIT_END = 18;
        public const int SNAC_FAMILY_SSIS_FUTURExAUTHxGRANT = 20;
        public const int SNAC_FAMILY_SSIS_AUTH_REPLY = 27;
        /// <summary>
        /// Oscar Server Limits
        /// </summary>
        public const int SNAC_FAMILY_CLI = 2;
        public const int SNAC_FAMILY_CLI_REQUEST_LIMIT = 2;
        public const int SNAC_FAMILY_CLI_REQUEST_LIMIT_RESPONSE = 3;
        public const int SNAC_FAMILY_CLI_SETUSERINFO = 4;
        /// <summary>
        /// Oscar ICBM Service
        /// </summary>
        public const int SNAC_FAMILY_ICBM = 4;
        public const int SNAC_FAMILY_ICBM_SETICBM = 2;
        public const int SNAC_FAMILY_ICBM_LR = 4;
        public const int SNAC_FAMILY_ICBM_SENDIM = 6;
        /// <summary>
        /// Receive nessage from others
        /// </summary>
        public const int SNAC_FAMILY_ICBM_RECEIVEIM = 7;
        public const int SNAC_FAMILY_ICBM_REQUEST_PARAM_INFO_RESPONSE = 5;
        /// <summary>
        /// Location Service
        /// </summary>
        public const int SNAC_FAMILY_LS = 2;
        public const int SNAC_FAMILY_LS_LR = 2;
        /// <summary>
        /// BuddlyNotice Service
        /// </summary>
        public const int SNAC_FAMILY_BLMS = 3;
        public const int SNAC_FAMILY_BLMS_LR = 2;
        public const int SNAC_FAMILY_BLMS_ADD_BUDDY = 4;
        public const int SNAC_FAMILY_BLMS_DEL_BUDDY = 5;
        public const int SNAC_FAMILY_BLMS_USERONLINE = 0xb;
        public const int SNAC_FAMILY_BLMS_USEROFFLINE = 0xc;
        /// <summary>
        /// Several families and subtypes share the same number, for example CLI, LS and the various
        /// _LR subtypes all equal 2. The family code and the subtype code must both be checked when
        /// a packet is dispatched.
        /// </summary>
        public const int SNAC_FAMILY_BOS = 9;
        public const int SNAC_FAMILY_BOS_LR = 2;
        public const int SNAC_FAMILY_BOS_SR = 3;
        #endregion

        #region 协议编号

        //OSCAR 外围协议规范，数值包含大端序
        public const int TLV_SCREEN_NAME = 0x01;
        /// <summary>
        /// TLV type codes identify the tag in each type-length-value field of a packet; the comment
        /// above them says the values are carried big-endian.
        /// </summary>
        public const int TLV_NEW_PASSWORD = 0x02;
        public const int TLV_CLIENT_ID_STRING = 0x03;
        public const int TLV_ERROR_DESC_URL = 0x04;
        public const int TLV_RECONNECT = 0x05; //DEPRECATED

        //AIM Auth TLV
        public const int TLV_AUTH_COOKIE = 0x06; //AUTH RESPONSE
        public const int TLV_SNC_VER = 0x07;
        public const int TLV_ERROR_SUBCODE = 0x08;
        public const int TLV_DISCONNECT_REASON = 0x09;
        public const int TLV_RECONNECT_HOSTNAME = 0x0a;
        public const int TLV_URL = 0x0b;
        public const int TLV_DEBUG_DATA = 0x0c;
        public const int TLV_SERVICE_ID = 0x0d;
        public const int TLV_CLIENT_COUNTRY = 0x0e;
        public const int TLV_CLIENT_LANGUAGE = 0x0f;
        public const int TLV_SCRIPT = 0x10; //For MD5 Login

        public const int TLV_USER_EMAIL = 0x11;
        public const int TLV_OLD_PASSWORD = 0x12;

        public const int TLV_REGISTRATION_STATUS = 0x13;
        public const int TLV_DISTRIBUTION_NUMBER = 0x14;
        public const int TLV_PERSON_TEXT = 0x15;

        public const int TLV_CLIENT_ID = 0x16;//AUTH REQUEST
        public const int TLV_CLIENT_MAJOR_VER = 0x17;
        public const int TLV_CLIENT_MINOR_VER = 0x18;
        public const int TLV_CLIENT_LESSER_VER = 0x19;
        public const int TLV_CLIENT_BUILD_NUMBER = 0x1a;
        public const int TLV_PASS_HASH_MD5 = 0X25;
        public const int TLV_LAST_BETA_BUILD_NUMBER = 0x40;
        #endregion

        #region Oscar 连接参数
        //Oscar 登录信息
        public const string OSCAR_CLIENTIDSTRING = "Pidgin/2.11.0";
        #endregion

        #region Oscar 服务器
        /// <summary>
        /// Default host and port for the initial login connection.
        /// </summary>
        public const string OSCAR_SERVER = "login.oscar.aol.com";
        public const int OSCAR_SERVER_PORT = 5190;
        //OSCAR 服务类型
        public const int OSCAR_SM_AUTH = 0;
        /// <summary>
        /// Two service kinds, 0 for the authentication stage and 1 for the BOS stage.
        /// </summary>
        public const int OSCAR_SM_BOS = 1;
        #endregion

        #region MSNP 状态变量
        /// <summary>
        /// FLAP frame types one to five: signon, data, error, signoff and keepalive.
        /// </summary>
        public const int FLAP_TYPE_SIGNON = 1;
        public const int FLAP_TYPE_DATA = 2;
        public const int FLAP_TYPE_ERROR = 3;
        public const int FLAP_TYPE_SIGNOFF = 4;
        public const int FLAP_TYPE_KEEPALIVE = 5;
        public const string MSNClientAbility = "2751496224:169008";

        public const string MSNP15PRODUCTID = "YOUR_MSNP15_PRODUCT_ID";
        public const string MSNP15CHALLENGE = "YOUR_MSNP15_CHALLENGE_KEY";
        #endregion

        #region About 显示及错误
        /// <summary>
        /// MessageAsTrial and MessageCheckRegister append this text, with its leading blank lines,
        /// to every outgoing message.
        /// </summary>
        public const string UNREGSTR = "\r\n\r\nSynoren IM SDK For .NET Framework(Unregistered Version)\r\nPlease visit http://www.vendor.example/ if you want to order.";

        public const string UNREGSTRONLINE = "Synoren IM SDK For .NET Framework(Unregistered Version). Please visit http://www.vendor.example/ if you want to order.";

        public const string UNREG_FORBID_FILE = "Sending/receiving file is forbidden before you register.";

        public const string FEATUREFORBID = "The feature is forbidden before you order.";

        public const string UNREGWARN = "You are using Synoren IM .NET Component(Unregistered Version). Please visit http://www.vendor.example/ if you want to order.";
        #endregion
        #region Util Functions!!!
        /// <summary>
        /// AIM系统中的CTime转换
        /// </summary>
        /// <param name="CTime"></param>
        /// <returns></returns>
        public static DateTime CTimeToDate(long CTime)
        {
            // CTime counts seconds since 1970, and one second is 10,000,000 ticks. For example,
            // 86400 adds exactly one day to the epoch. The sum is treated as UTC and then
            // converted to the machine's local time zone.
            TimeSpan diff = TimeSpan.FromTicks(CTime * 10000000);
            DateTime local = new DateTime(1970, 1, 1).Add(diff);
            return TimeZone.CurrentTimeZone.ToLocalTime(local);
        }

        /// <summary>
        /// Returns a new array without the range [startpos, startpos+length). For example, with 10
        /// bytes, startpos 2 and length 3, it keeps bytes 0–1 and 5–9, giving 7 bytes. Array sizing
        /// or Array.Copy throws if the range runs past the source.
        /// </summary>
        public static byte[] ArrayDelete(byte[] source, int startpos, int length)
        {
            byte[] tmpF = new byte[startpos];
            byte[] tmpS;
            tmpS = new byte[source.Length - (startpos + length)];

            System.Array.Copy(source, 0, tmpF, 0, startpos);
            System.Array.Copy(source, startpos + length, tmpS, 0, source.Length - (startpos + length));

            byte[] btRet = new byte[tmpF.Length + tmpS.Length];

            for (int i = 0; i < tmpF.Length; i++)
            {
                btRet[i] = tmpF[i];
            }

            for (int i = 0; i < tmpS.Length; i++)
            {
                btRet[tmpF.Length + i] = tmpS[i];
            }

            return btRet;
        }
        /// <summary>
        /// 数组连接
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        public static byte[] ArrayCat(byte[] a1, int a1_len, byte[] a2, int a2_len)
        {
            // Only the first a1_len bytes of a1 and the first a2_len bytes of a2 are copied. Each
            // length must not exceed its array, or indexing throws.
            byte[] tmpArray = new byte[a1_len + a2_len];

            for (int i = 0; i < a1_len; i++)
            {
                tmpArray[i] = a1[i];
            }

            for (int i = 0; i < a2_len; i++)
            {
                tmpArray[a1_len + i] = a2[i];
            }

            return tmpArray;

        }
        /// <summary>
        /// 数组连接
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        public static byte[] ArrayCat(byte[] a1, byte[] a2)
        {
            // The result holds all of a1 followed by all of a2. Neither input is modified.
            byte[] tmpArray = new byte[a1.Length + a2.Length];

            for (int i = 0; i < a1.Length; i++)
            {
                tmpArray[i] = a1[i];
            }

            for (int i = 0; i < a2.Length; i++)
            {
                tmpArray[a1.Length + i] = a2[i];
            }

            return tmpArray;

        }

        #region 数组操作相关
        /// <summary>
        /// 移除数组中的空字符串
        /// </summary>
        /// <param name="ss"></param>
        /// <returns></returns>
        public static string[] StringRemoveEmptyEntries(string[] ss)
        {
            // Two passes are made: the first counts the non-empty entries to size the result, the
            // second copies them in order. Null entries compare unequal to "" and are kept.
            string[] tmpStr = null;
            int j = 0;
            if (ss.Length > 0)
            {
                for (int i = 0; i < ss.Length; i++)
                {
                    if (ss[i] != "") j++;
                }

                tmpStr = new string[j];

                j = 0;
                for (int i = 0; i < ss.Length; i++)
                {
                    if (ss[i] != "")
                    {
                        tmpStr[j++] = ss[i];
                    }
                }
                return tmpStr;
            }
            else
            {
                return new String[] { };
            }
        }//end method 
        #endregion

        #region 字符串操作
        /// <summary>
        /// 根据key获取对应的值
        /// </summary>
        /// <param name="src"></param>
        /// <param name="b"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public static string GetValueByKey(string src, string b, string e)
        {
            string tmp = "";
            int bIndex = src.IndexOf(b);
            int eIndex = src.IndexOf(e);

            // An empty begin key means the text from the start up to the first occurrence of e.
            if (b == "" && eIndex >= 0)
                return src.Substring(0, eIndex);

            // This loop runs at most once and acts as an if: when b is absent, the result is "".
            while (bIndex < 0)
                return "";

            // tmp is everything after the first occurrence of b. e is searched again only in this
            // tail, so an e that appears before b is ignored.
            tmp = src.Substring(bIndex + b.Length, src.Length - (bIndex + b.Length));
            eIndex = tmp.IndexOf(e);
            // An empty end key returns the whole remainder after b.
            while (e == "")
                return src.Substring(bIndex + b.Length, src.Length - (bIndex + b.Length));
            // eIndex must be greater than 0. If e follows b immediately, eIndex is 0 and the
            // result is "". For example, src "id=5;" with b "id=" and e ";" gives "5".
            if (eIndex > 0)
                return tmp.Substring(0, eIndex);
            else
                return "";
        }
        #endregion

        #region 文件操作
        public static byte[] ReadFile(string filePath)
        {
            byte[] buffer;
            // The stream is opened before the try, so a failed open throws without reaching the
            // finally.
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int length = (int)fileStream.Length;
                buffer = new byte[length];
                int count;
                int sum = 0;
                // Read can return fewer bytes than requested, so the loop keeps reading at offset
                // sum until Read returns 0. The finally block closes the stream even if reading
                // throws.
                while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
                    sum += count;
            }
            finally
            {
                fileStream.Close();
            }
            return buffer;
        }
        #endregion

        #region 以字节方式处理数据
        /// <summary>
        /// 移除HTML标记 
        /// </summary>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static byte[] ExtractNonHTML(byte[] bb)
        {
            // This is a byte-level scan with no HTML parsing. Quotes inside tags and entities are
            // not treated specially.
            int i = 0;
            bool inHtmltagFlag = false;
            MemoryStream ms = new MemoryStream();
            for (i = 0; i < bb.Length; i++)
            {
                // The '<' byte sets the flag before the write check below, so the '<' itself is
                // never written.
                if (bb[i] == '<')
                {
                    inHtmltagFlag = true;
                }

                // Any '>' byte is dropped, even one outside a tag, and it ends the tag state. For
                // example, "a<b>c" yields "ac".
                if (bb[i] == '>')
                {
                    inHtmltagFlag = false;
                    continue;
                }

                // This loop runs at most once and acts as an if. Bytes are copied only while
                // outside a tag.
                while (inHtmltagFlag != true)
                {
                    ms.Write(bb, i, 1);
                    break;
                }
            }

            return ms.ToArray();
        }
        /// <summary>
        /// 字节对反转
        /// </summary>
        /// <param name="bb"></param>
        /// <returns></returns>
        public static byte[] UnicodeReverse(byte[] bb)
        {
            // Swaps each adjacent byte pair, turning 12 34 into 34 12, which switches UTF-16 text
            // between byte orders.
            byte[] returnValue = new byte[bb.Length];
            for (int i = 0; i < bb.Length; i++)
            {
                // With an odd length, the final unpaired byte is copied unchanged.
                if (i + 1 >= bb.Length)
                {
                    returnValue[i] = bb[i];
                    break;
                }
                returnValue[i] = bb[i + 1];
                returnValue[i + 1] = bb[i];

                // Together with the loop increment, this advances i by two for each swapped pair.
                i = i + 1;
            }
            return returnValue;
        }



        #endregion

        #region 验证注册
        /// <summary>
        /// 验证数值
        /// </summary>
        /// <param name="theValue"></param>
        /// <returns></returns>
        public static bool IsInteger(string theValue)
        {
            // The pattern allows zero or more digits only. "" returns true, while "-5" and "1.0"
            // return false.
            System.Text.RegularExpressions.Regex reg1 = new System.Text.RegularExpressions.Regex(@"^[0-9]*$");
            System.Text.RegularExpressions.Match m = reg1.Match(theValue);
            return m.Success;
        }

        /// <summary>
        /// The length limit is produced by TripleDesCipher.DecryptBase64ToString from the constant
        /// below and parsed with Convert.ToInt16. Text over that length is cut to it, and UNREGSTR
        /// is always appended.
        /// </summary>
        public static string MessageAsTrial(string message)
        {
            string maxLengthKey = "L7dP07hBwS4=";
            if (message.Length > Convert.ToInt16(TripleDesCipher.DecryptBase64ToString(maxLengthKey, null)))
            {
                return message.Substring(0, Convert.ToInt16(TripleDesCipher.DecryptBase64ToString(maxLengthKey, null))) + UNREGSTR;
            }
            else
            {
                return message + UNREGSTR;
            }
        }

        /// <summary>
        /// This works like MessageAsTrial, but also inserts a " (UNREGISTERED MESSAGE)" marker
        /// between the possibly cut text and UNREGSTR.
        /// </summary>
        public static string MessageCheckRegister(string message)
        {
            string maxLengthKey = "L7dP07hBwS4=";
            if (message.Length > Convert.ToInt16(TripleDesCipher.DecryptBase64ToString(maxLengthKey, null)))
            {
                return message.Substring(0, Convert.ToInt16(TripleDesCipher.DecryptBase64ToString(maxLengthKey, null))) + " (UNREGISTERED MESSAGE)" + UNREGSTR;
            }
            else
            {
                return message + " (UNREGISTERED MESSAGE)" + UNREGSTR;
            }
        }
        #endregion

        #region URL操作

        /// <summary>
        /// UTF8->Unicode编码转换 
        /// </summary>
        /// <param name="utf8"></param>
        /// <returns></returns>
        public static string Utf8ToUnicode(string utf8)
        {
            // The string is encoded as UTF-8, the bytes are converted to UTF-16 and decoded again.
            // A .NET string is already UTF-16, so the characters come back unchanged.
            byte[] unicodeBytes = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, Encoding.UTF8.GetBytes(utf8));
            return Encoding.Unicode.GetString(unicodeBytes, 0, unicodeBytes.Length);
        }

        /// <summary>
        /// Unicode->UTF8编码转换 
        /// </summary>
        /// <param name="Unicode"></param>
        /// <returns></returns>
        public static string UnicodeToUtf8(string Unicode)
        {
            // This is the reverse round trip of Utf8ToUnicode, through UTF-16 bytes to UTF-8 bytes
            // and back to a string.
            byte[] utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(Unicode));
            return Encoding.UTF8.GetString(utf8Bytes, 0, utf8Bytes.Length);
        }
        #endregion
        #region URL安全性编码

        /// <summary>
        /// 按网页传统的表单方式URL Encode 
        /// </summary>
        /// <param name="str"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string UrlEncode(string str, Encoding encoding)
        {
            // HttpUtility.UrlEncode encodes in form style, so spaces become '+'. Other reserved
            // bytes are percent-encoded using the given encoding.
            return HttpUtility.UrlEncode(str, encoding);
        }

        /// <summary>
        /// URLDecode解码
        /// </summary>
        /// <param name="str"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string UrlDecode(string str, Encoding encoding)
        {
            return HttpUtility.UrlDecode(str, encoding);
        }

        //整型转字节
        public static byte[] IntToBytes(int num, int len)
        {
            // Packs num into len bytes, most significant byte first. For example, num 0x1234 with
            // len 2 gives shr 8 and mask 0xFF00. Byte 0 becomes 0x12 and byte 1 becomes 0x34.
            int shr;
            long and;

            byte[] field_bytes = new byte[len];
            //大端 Oscar
            shr = (len - 1) * 8;
            // The mask starts at the highest requested byte. The loop shifts it and shr down by 8
            // bits each step.
            and = 0xFFL << shr;

            for (int i = 0; i < len; i++, shr -= 8, and >>= 8)
            {
                // Each byte is taken by masking num, shifting it down, and keeping the low 8 bits.
                field_bytes[i] = (byte)(((num & (uint)and) >> shr) & 0xFF);
            }
            return field_bytes;
        }

        /// <summary>
        /// 编码特殊字符
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string XmlEncode(string s)
        {
            // '&' must be replaced first. Otherwise the '&' inside the entities added later would
            // be escaped again.
            string r = s.Replace("&", "&amp;");
            r = r.Replace("<", "&lt;");
            r = r.Replace(">", "&gt;");
            r = r.Replace("'", "&apos;");
            r = r.Replace("\"", "&quot;");
            return r;
        }


        /// <summary>
        /// 解码特殊字符
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string XmlDecode(string s)
        {
            string r = s.Replace("&lt;", "<");
            r = r.Replace("&gt;", ">");
            r = r.Replace("&apos;", "'");
            r = r.Replace("&quot;", "\"");
            // "&amp;" is decoded last, so "&amp;lt;" becomes the literal "&lt;" rather than "<".
            r = r.Replace("&amp;", "&");
            return r;
        }

        /// <summary>
        /// 分割字符串
        /// </summary>
        /// <param name="stringToBeSplited"></param>
        /// <param name="delimeter"></param>
        /// <returns></returns>
        public static string[] SplitString(string stringToBeSplited, string delimeter, bool removeEmpty)
        {

            // Null input or a null delimiter throws NullReferenceException rather than
            // ArgumentNullException.
            if (stringToBeSplited == null)
                throw new NullReferenceException("Input string can not be null");
            else
                if (delimeter == null)
                throw new NullReferenceException("delimeter can not be null");

            // An empty delimiter leaves the string whole and returns it as a single element.
            if (delimeter.Length == 0)
            {
                return new String[] { stringToBeSplited };
            }

            // An empty input returns an empty array, even when removeEmpty is false.
            if (stringToBeSplited.Length == 0)
            {
                return new String[] { };
            }

            List<string> al = new List<string>();
            int strLength = stringToBeSplited.Length; // 输入字符串的总长度
            int delimeterLength = delimeter.Length;
            int offsetLength = 0;
            int beginIdx = 0;
            int endIdx = 0;

            while (offsetLength < strLength)
            {
                // Finds the next delimiter from offsetLength. endIdx is the length of the piece
                // before that delimiter.
                beginIdx = stringToBeSplited.IndexOf(delimeter, offsetLength);
                if (beginIdx == -1)
                    break;
                endIdx = beginIdx - offsetLength;
                if (removeEmpty)
                {
                    if (endIdx != 0)
                        al.Add(stringToBeSplited.Substring(offsetLength, endIdx));
                }
                else
                {
                    if (!removeEmpty)
                        al.Add(stringToBeSplited.Substring(offsetLength, endIdx));
                }
                // Moves offsetLength past the piece and the delimiter. For example, "a,,b" split
                // on "," yields "a", "", "b", or "a", "b" with removeEmpty.
                offsetLength += endIdx + delimeterLength;
            }

            // Whatever follows the last delimiter is the final piece. For example, "a," yields a
            // trailing "" unless removeEmpty is set.
            endIdx = stringToBeSplited.Length - offsetLength;

            if (removeEmpty)
            {
                if (endIdx != 0)
                    al.Add(stringToBeSplited.Substring(offsetLength, endIdx));
            }
            else
            {
                if (!removeEmpty)
                    al.Add(stringToBeSplited.Substring(offsetLength, endIdx));
            }

            return al.ToArray();
        }//end method

        /// <summary>
        /// Returns the text after key in the first entry that contains key, or "" if no entry does.
        /// For example, entries "Name: x" and "Id: 5" with key "Id: " give "5". An empty key
        /// matches the first entry and returns it whole.
        /// </summary>
        public static string getValueInStringList(string[] strList,string key)
        {
            string value = "";
            foreach (string str in strList)
            {
                int index = str.IndexOf(key);
                if (index >= 0)
                {
                    value = str.Substring(index + key.Length);
                    break;
                }
            }
            return value;
        }
        #endregion

        #region 字符串操作
        /// <summary>
        /// 计算MD5 哈希值
        /// </summary>
        /// <param name="input">用于计算 MD5 哈希值的字符串</param>
        /// <returns>返回输入字符串的MD5 哈希值</returns>
        public static string HashMD5(string input)
        {
            // The input is hashed as UTF-8 bytes. The 16-byte digest is then written as 32
            // lowercase hex digits, two per byte.
            byte[] result = (System.Security.Cryptography.CryptoConfig.CreateFromName("MD5") as System.Security.Cryptography.HashAlgorithm).ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            StringBuilder sb = new StringBuilder(16);
            for (int i = 0; i < result.Length; i++)
                sb.Append(result[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        #endregion

       
        /// <summary>
        /// 创建XML的命名空间
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static XmlNamespaceManager CreateNsMgr(XmlDocument doc)
        {
            // Only prefixes declared on the document's root element are registered. Declarations
            // on deeper elements are not seen.
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);

            foreach (XmlAttribute attr in doc.SelectSingleNode("/*").Attributes)
            {
                // A default namespace declaration (xmlns="...") has an empty prefix, so it is
                // skipped. That namespace can only be addressed with an explicit prefix.
                if (attr.Prefix == "xmlns")
                {
                    nsMgr.AddNamespace(attr.LocalName, attr.Value);
                }
            }
            return nsMgr;
        }

        /// <summary>
        /// Five label slots, all empty. The array is public and static, so any code can change it.
        /// </summary>
        public static string[] ICQStatusLabel = new string[] { "", "", "", "", "" };

        #endregion
    }//end class
}//end namespace

namespace Synoren
{
    /// <summary>
    /// A contact entry: Account holds the screen name, BuddyID and GroupID hold numeric ids, and
    /// Tag is a free slot for caller data.
    /// </summary>
    public class OSCARBuddy
    {
    
            public string Account;
            public int BuddyID;
            public int GroupID;
            public object Tag;

            public OSCARBuddy()
            {
                // Account starts as "" so a new instance never has a null account.
                this.Account = "";
            }
        }
    

}

namespace Synoren.IM.AIM
{
    /// <summary>
    /// Extends OSCARBuddy with a Status field of type AIMStatus. The field has no initializer.
    /// </summary>
    public class AIMBuddy : OSCARBuddy
        {
            public AIMStatus Status;
        }
}
