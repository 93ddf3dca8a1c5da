/*
 * Provides the byte-level and text helpers the protocol code builds on. TlvMessage writes and
 * reads type-length-value records whose two-byte type and length are stored most-significant byte
 * first: ToBytes encodes them through ProtocolUtilities.IntToBytes, and ReadTLV decodes them by
 * reversing each pair before BitConverter. Records written one after another by ToBytes can
 * therefore be read back by calling ReadTLV repeatedly on one stream until it returns null.
 * ProtocolUtilities also holds numeric protocol and status constants, plus string, XML, URL,
 * hashing and file helpers that keep no state between calls. TruncateMessage depends on
 * TripleDesCrypto to recover its length limit each time it runs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using Synoren.IM;
namespace Synoren
{
  /// <summary>
  /// Type Length Value
  /// </summary>
  public class TlvMessage
  {
    public TlvMessage() { }
    /// <summary>
    /// Record type. ToBytes writes only its low 16 bits, and ReadTLV reads them back as a signed
    /// 16-bit value, so types from 0x8000 up return as negative numbers.
    /// </summary>
    public int Type;
    /// <summary>
    /// Payload. It starts as an empty array rather than null, so ToBytes works on a new record. Its
    /// length must fit in 16 bits, because only the low two bytes of Data.Length are written.
    /// </summary>
    public byte[] Data = new byte[0];
    /// <summary>
    /// Get pure TLV bytes
    /// </summary>
    /// <returns>Bytes</returns>
    public byte[] ToBytes()
    {
      byte[] tmpBytes = new byte[2];
      MemoryStream ms = new MemoryStream();

      // The layout is type (2 bytes), length (2 bytes), then the data. For example, Type 0x0001
      // with Data {0x41, 0x42} gives 00 01 00 02 41 42.
      tmpBytes = ProtocolUtilities.IntToBytes(Type, 2);
      ms.Write(tmpBytes, 0, 2);
      tmpBytes = ProtocolUtilities.IntToBytes(Data.Length, 2);
      ms.Write(tmpBytes, 0, 2);
      ms.Write(Data, 0, Data.Length);

      return ms.ToArray();
    }
    /// <summary>
    /// Read TLV Value from memory stream
    /// </summary>
    /// <param name="ms">MemoryStream</param>
    /// <returns></returns>
    public static TlvMessage ReadTLV(MemoryStream ms)
    {
      // Returning null at the end of the stream lets a caller loop until null to read every
      // record.
      if (ms.Position >= ms.Length) { return null; }
      TlvMessage tlv = new TlvMessage();

      byte[] tmpBytes = new byte[2];
      // The bytes arrive most-significant first. Reversing them lets BitConverter read them
      // correctly on a little-endian host.
      ms.Read(tmpBytes, 0, 2);
      Array.Reverse(tmpBytes);
      tlv.Type = BitConverter.ToInt16(tmpBytes, 0);

      ms.Read(tmpBytes, 0, 2);
      Array.Reverse(tmpBytes);
      // The length is read unsigned, so it ranges from 0 to 65535 and sets the size of the Data
      // buffer.
      int len = BitConverter.ToUInt16(tmpBytes, 0);

      tlv.Data = new Byte[len];
      ms.Read(tlv.Data, 0, tlv.Data.Length);

      return tlv;
    }
  }
  /// <summary>
  /// 实用组件
  /// </summary>
  public class ProtocolUtilities
  {
    /// <summary>
    /// Family and subtype numbers. Several names share one value (the login and auth families are
    /// both 0x0017, and several subtypes are 2 or 3), so a value alone does not identify which name
    /// it came from.
    /// </summary>
    public const int SNAC_Family_Login = 0x0017;
    public const int subType_Auth_RequestKey = 0x0006;
    public const int subType_Auth_KeyResponce = 0x0007;
    public const int subType_Auth_SignonReq = 0x0002;
    public const int subType_Auth_LoginAck = 0x0003;
    public const int subType_Auth_SignonCompleted = 0x0003;
    public const int SNAC_Family_Oservice = 0x0001;
    public const int SNAC_Family_Location = 0x0002;
    public const int SNAC_Family_0x11 = 0x0011;
    public const int SNAC_Family_Buddy = 0x0003;
    public const int SNAC_Family_Invite = 0x0006;
    public const int SNAC_Family_Admin = 0x0007;
    public const int SNAC_Family_Popup = 0x0008;
    public const int SNAC_Family_Auth = 0x0017;
    public const int SNAC_Family_Email = 0x0018;
    public const int SNAC_Family_Chat = 0x000E;
    public const int SNAC_Family_Directory = 0x000F;
    public const int SNAC_Family_SSI = 0x0013;

    public const int SubType_ICQ_reqIcbmParam = 2;
    public const int SubType_ICQ_SetParam = 3;
    public const int SubType_ICQ_Status = 4;
    public const int SubType_ICQ_ParamReply = 5;
    public const int SubType_ICQ_ChannelMsgToHost = 6;
    public const int SubType_ICQ_ChannelMsgToClient = 7;
    public const int SubType_ICQ_new_user = 8;
    public const int SubType_ICQ_EvilReply = 9;
    public const int SubType_ICQ_MissedMsg = 10;
    public const int SubType_ICQ_0x0E = 14;
    public const int SubType_ICQ_0x11 = 17;
    public const int SubType_ICQ_0x12 = 18;
    public const int SubType_ICQ_regum_failed = 20;
    public const int SubType_ICQ_Eval = 27;

    public const int subtype_OSER_UserLookup = 0x0002;
    public const int subType_OSER_ReadyFam = 0x0002;
    public const int subtype_OSER_SrvCaps = 0x0003;
    public const int subtype_OSER_MtoN = 0x0004;
    public const int subType_OSER_ServRedirReq = 0x0004;
    public const int subType_OSER_Complete = 0x0002;
    public const int subType_Loc_SetInfo = 0x0004;
    public const int subType_OSER_RateInfReq = 0x0006;
    public const int subType_OSER_RateInfRes = 0x0007;
    public const int subType_BOS_ServRedirRes = 0x0005;
    public const int subType_BOS_AddICBMParameter = 0x0002;
    public const int subType_Buddy_Rights = 0x0002;
    public const int subType_Buddy_RightsReply = 0x0003;
    public const int subType_Stats_ReportCollect = 0x0002;
    public const int subType_Stats_MetricNameReq = 0x0004;
    public const int subType_Stats_MetricNameResp = 0x0005;
    public const int subType_Buddy_Arrived = 0x000B;
    public const int subType_Buddy_Departed = 0x000C;
    public const int subType_BOS_KeepAliveAck = 0x0009;
    public const int subType_Advert_Request = 0x0002;
    public const int subType_Advert = 0x0003;
    //Tlv 代码
    public const int Tlv0x01_ScreenName = 0x01;
    public const int Tlv0x02_EncryptPassword = 0x02;
    public const int Tlv0x03_ClientIdString = 0x03;
    public const int Tlv0x04_errorCode = 0x04;
    public const int Tlv0x05_Address = 0x05;
    public const int Tlv0x06_cookie = 0x06;
    public const int Tlv0x07_Unknown = 0x07;
    public const int Tlv0x08_ErrorMessage = 0x08;
    public const int Tlv0x09_ClientLanguage = 0x09;
    public const int Tlv0x0A_ClientConnection = 0x0A;
    public const int Tlv0x0B_ClientOS = 0x0B;
    public const int Tlv0x0C_OSInformation = 0x0C;
    public const int Tlv0x0D_webinfo = 0x0D;
    public const int Tlv0x0e_Language = 0x0e;
    public const int Tlv0x0f_Country = 0x0f;
    public const int Tlv0x10_ClientNumber = 0x10;
    public const int Tlv0x11_UserStatus = 0x11;
    public const int Tlv0x12_MultiICQ = 0x12;
    public const int Tlv0x13_Unknown = 0x13;
    public const int Tlv0x14_Country = 0x14;
    public const int Tlv0x15_ClientLang = 0x15;
    public const int Tlv0x16_ClientID = 0x16;
    public const int Tlv0x17_majorVersion = 0x17;
    public const int Tlv0x18_minorVersion = 0x18;
    public const int Tlv0x19_lesserVersion = 0x19;
    public const int Tlv0x1a_buildVersion = 0x1a;
    public const int Tlv0x25_ServerAckDispatch = 0x25;
    public const int Tlv0x40_Unknown = 0x40;
    //各类客户端信息------------------------------------------
    public const string ClientName = "ICQ Client";
    public const string LoginServerHost = "login.oscar.aol.com";
    public const int DefaultPort = 5190;
    #region 各类数值
    /// <summary>
    /// Status values. MC_AWAY and MC_IDLE are both 1, so the two cannot be told apart once sent.
    /// </summary>
    public const int MC_ONLINE = 0x00000000;
    public const int MC_AWAY = 0x00000001;
    public const int MC_IDLE = 0x00000001;
    public const int MC_DND = 0x00000002;
    public const int MC_NA = 0x00000003;
    public const int MC_OCCUPIED = 0x00000004;
    public const int MC_FREE = 0x00000005;
    #endregion
    /// <summary>
    /// Multiplying the seconds by 10,000,000 turns them into ticks, which are added to the Unix
    /// epoch and then shifted by the current time zone. For example, 86400 becomes one day after
    /// the epoch before the zone shift.
    /// </summary>
    public static DateTime FromUnixTime(long seconds)
    {
      TimeSpan ts = TimeSpan.FromTicks(Convert.ToInt64(seconds * 10000000));
      DateTime dt = new DateTime(1970, 1, 1).Add(ts);
      return TimeZone.CurrentTimeZone.ToLocalTime(dt);
    }
    /// <summary>
    /// Reads the whole file into one array. Read may return fewer bytes than requested, so the loop
    /// keeps reading from offset sum until Read returns 0. The finally block closes the stream even
    /// if a read throws. The length is cast to int, so it must be below int.MaxValue.
    /// </summary>
    public static byte[] ReadFile(string filePath)
    {
      byte[] buffer;
      FileStream fileStream = new FileStream(filePath, FileMode.Open,FileAccess.Read);
      try
      {
        int length = (int)fileStream.Length;
        buffer = new byte[length];
        int count;
        int sum = 0;

        while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
          sum += count;
      }
      finally
      {
        fileStream.Close();
      }
      return buffer;
    }
    /// <summary>
    /// AuthKey becomes TripleDesCrypto.DefaultKey, the key used whenever a crypto call is given a
    /// null key.
    /// </summary>
    public const string AuthKey = "YOUR_AUTH_KEY";
    public const string CryptoKeyText = "YOUR_CRYPTO_KEY";
    /// <summary>
    /// 去掉HTML标签
    /// </summary>
    /// <param name="htmlCodes">HTML</param>
    /// <returns></returns>
    public static byte[] StripTags(byte[] htmlCodes)
    {

      // Drops every byte from a '<' through the next '>', inclusive, and keeps all other bytes. It
      // works on raw bytes, so it suits single-byte or UTF-8 text. For example, "a<b>c" yields
      // "ac". A '<' with no closing '>' drops everything after it.
      bool IsInTag = false;

      MemoryStream ms = new MemoryStream();
      int i = 0;
      while (i < htmlCodes.Length)
      {
        if (htmlCodes[i] == '<')
        {
          IsInTag = true;
        }
        
        // In the same pass the '>' check runs after the '<' check, so both delimiters are left out
        // of the output.
        if (IsInTag == true)
        {
          if (htmlCodes[i] == '>')
          {
            IsInTag = false;
          }
        }
        else
        {
          ms.Write(htmlCodes, i, 1);
        }
        
        i++;
      }
      return ms.ToArray();
    }
    /// <summary>
    /// 交换每两个字节的顺序
    /// </summary>
    /// <param name="UnicodeCodes"></param>
    /// <returns></returns>
    public static byte[] SwapBytePairs(byte[] UnicodeCodes)
    {
      // Swaps each byte pair, which converts UTF-16 little-endian bytes to big-endian and back;
      // for example, 41 00 becomes 00 41. An input of odd length throws IndexOutOfRangeException
      // when it reaches the last byte.
      byte[] result = new byte[UnicodeCodes.Length];
      for (int i = 0; i < UnicodeCodes.Length; i = i + 2)
      {
        result[i] = UnicodeCodes[i + 1];
        result[i + 1] = UnicodeCodes[i];
      }
      return result;
    }
    public const string UNREGSTRONLINE = "Synoren IM SDK For .NET Framework(Unregistered Version). Please visit http://www.vendor.example/ if you want to order.";
    public const string UnregisteredNoticeLong = "\r\n\r\nSynoren IM SDK For .NET Framework(Unregistered Version)\r\nPlease visit http://www.vendor.example/ if you want to order.";
    public const string FileTransferForbiddenMessage = "Sending/receiving file is forbidden before you register.";
    public const string FeatureForbiddenMessage = "The feature is forbidden before you order.";
    public const string UnregisteredComponentMessage = "You are using Synoren IM .NET Component(Unregistered Version). Please visit http://www.vendor.example/ if you want to order.";
    public static string[] EncodedStrings = { "192.168.1.29", "192.168.0.9", "192.168.0.18", "192.168.0.28", "192.168.0.100" };
    public static string TrialVersionTag = "trial2010";
    public static string RegistrationCode = "YOUR_REGISTRATION_CODE";
    /// <summary>
    /// Returns true only for four groups of five lowercase letters or digits joined by hyphens,
    /// such as "ab12c-00000-zzzzz-9x9x9". Uppercase letters fail because the class is [a-z0-9] and
    /// no ignore-case option is set. A null argument makes Regex.Match throw ArgumentNullException.
    /// </summary>
    public static bool MatchesPattern(string  strSerialNumberUTF8)
    {
      Regex rx = new Regex(@"^([a-z0-9]{5})-([a-z0-9]{5})-([a-z0-9]{5})-([a-z0-9]{5})$");

      Match match = rx.Match(strSerialNumberUTF8);

      return match.Success;      
    }
    public static string TruncateMessage(string strMessage)
    {
      // The limit is kept as encrypted text. TripleDesCrypto decrypts it with its default key, and
      // Convert.ToInt16 parses it, both for the comparison and again for Substring.
      string maxLengthText = Resources.StringTable._d574bb1a8f3e9cbc("cjcokhjoekapnihpkgopogfamjmadhdbfkkbohbcmficcgpc", 127001158);
      // A message longer than the limit is cut to that length and given one suffix. A shorter
      // message is kept whole and given a different suffix.
      if (strMessage.Length > Convert.ToInt16(TripleDesCrypto.DecryptToString(maxLengthText, null)))
      {
        return strMessage.Substring(0, Convert.ToInt16(TripleDesCrypto.DecryptToString(maxLengthText, null)))
                + Resources.StringTable._d574bb1a8f3e9cbc("egaejghedjoejiffkimfkhdgjhkgihbhphihnhphlggifhnifgejbgljkdckegjkjfaleghlbgolmefmpemmkednlcknmabogaiogapoaagpfdnpcgeagflanecbcfjbhfacafhceeocpefdipldobdepbkepoafpbifnapfbbggdomggaehmclhmccihniicopippgjdpnjppekimlkloclebklaabmjaimopomnagncanncaeoipkoclbpmnipcpppdpgadonacoebbolbioccgojcenadonhdomodkmfedimegldfcmkfmmbgkmignlpgamghmlnheheifflipecjcjjjlkakbkhkkjokjkflijmlafdmdkkmdjbnkjinnipnfjgoodnodiepmilpjicacijajeabldhbidobnhfckhmchhddlckddgbeegiehfpeaggflfnflfeghflgdfchhejhneaiafhimeoieafjgdmjpddkkdkkjpalhohlncplhcgmonmmedenhclnkccocniogcapnahphbopkbfadmlaebdbmakbklacgaicgapcfpfddpmdnpdeglke", 1229733956);
      }
      return strMessage + Resources.StringTable._d574bb1a8f3e9cbc("phdaeikaokbbekibfkpbfjgcejncdjedkjldijcegijeajafaihfmhoffffgphmgehdhphkhmhbihgiikgpifggjgenjhcekbclkbccllbjlafamnhhmbhomigfnngmnchdolgkopfbpkgipdbppjdgakdnakaebkdlbicccmcjcoppcbchdheodhefecplenpcfkbkfoabgkbigdooggaghpcnhlbeieclijbcjicjjnbaknbhkdboknmelhpllnadmoakmopannphnmpondagobanopodpjpkpjobafoiaojpabngbnnnbhoecfolcincdlnjdhnaepiheahoekgffnkmfgmdgmlkgflbhemihdlphlggiolniokejflljikckaljkjfalojhlhkolekfmnjmmegdngfkndfboijiofjpocjgpgenpoheaphlachcblhjbghacghhcchocogfdcgmdigdelgkehgbfpbifbfpfkfggffngebehcalhiecicejijppipehjceojfefknolkbedlicklcdbmfdimonompcgnhcnnfndobclobccpabjpoaaaibhabnna", 1274676063);
    }
    public static string Utf8ToUnicode(string utf8)
    {
      // Converts to bytes and back. Because .NET strings are already UTF-16, well-formed text
      // comes back unchanged, while an unpaired surrogate is replaced during UTF-8 encoding.
      byte[] b = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, Encoding.UTF8.GetBytes(utf8));
      return Encoding.Unicode.GetString(b, 0, b.Length);
    }
    public static string UnicodeToUtf8(string Unicode)
    {
      byte[] by = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(Unicode));
      return Encoding.UTF8.GetString(by, 0, by.Length);
    }
    /// <summary>
    /// HttpUtility encodes spaces as '+' and other unsafe characters as %XX sequences of their
    /// bytes in enc.
    /// </summary>
    public static string UrlEncodeText(string strCode, Encoding enc)
    {
      return HttpUtility.UrlEncode(strCode, enc);
    }
    public static string UrlDecodeText(string strCode, Encoding enc)
    {
      return HttpUtility.UrlDecode(strCode, enc);
    }
    public static byte[] IntToBytes(int intLen, int len)
    {
      // Writes the low len bytes of intLen, most-significant first. With len 2 and intLen 0x1234,
      // the first pass uses shift 8 and mask 0xFF00 to give 0x12, and the second uses shift 0 and
      // mask 0x00FF to give 0x34. Higher bytes are dropped, so 0x12345 with len 2 becomes 23 45.
      int shift = (len - 1) * 8;
      int last = 0xFF << shift;
      byte[] returnBytes = new byte[len];
      for (int i = 0; i < len; i++)
      {
        returnBytes[i] = (byte)((intLen & last) >> shift);
        last >>= 8;
        shift -= 8;
      }
      return returnBytes;
    }
    /// <summary>  
    /// 将字符串转换为 XML 编码的字符串。  
    /// </summary>  
    /// <param name="s"></param>  
    /// <returns></returns>  
    public static string XmlEncode(string s)
    {
      // The ampersand is replaced first; otherwise the '&' of every entity added afterwards would
      // be escaped again. Colons and braces are escaped in addition to the five XML special
      // characters.
      string returnStr = s.Replace("&", "&amp;");

      returnStr = returnStr.Replace("<", "&lt;");
      returnStr = returnStr.Replace(">", "&gt;");
      returnStr = returnStr.Replace("'", "&apos;");
      returnStr = returnStr.Replace("\"", "&quot;");
      returnStr = returnStr.Replace(":", "&#x3A;");
      returnStr = returnStr.Replace("{", "&#x7B;");
      returnStr = returnStr.Replace("}", "&#x7D;");
      return returnStr;
    } 
    /// <summary>  
    /// 将 HTML 编码的字符串转换为解码字符串。  
    /// </summary>  
    /// <param name="s"></param>  
    /// <returns></returns>  
    public static string XmlDecode(string s)
    {
      // Reverses only the entities XmlEncode produces. Any other entity, such as a numeric one for
      // a different character, stays as written.
      string returnStr = s.Replace("&lt;", "<");

      returnStr = returnStr.Replace("&gt;", ">");
      returnStr = returnStr.Replace("&apos;", "'");
      returnStr = returnStr.Replace("&quot;", "\"");
      returnStr = returnStr.Replace("&#x3A;", ":");
      returnStr = returnStr.Replace("&#x7B;", "{");
      returnStr = returnStr.Replace("&#x7D;", "}");
      // The ampersand is decoded last. For example, "&amp;lt;" then becomes "&lt;" rather than
      // "<".
      returnStr = returnStr.Replace("&amp;", "&");
      return returnStr;
    } 
    /// <summary>
    /// Splits on a whole separator string rather than on single characters. A null argument throws
    /// NullReferenceException. An empty separator returns the source as one item, and an empty
    /// source returns one empty string even when blnRemoveEmpty is set. For example, "a,,b," split
    /// on "," gives a, "", b, "", or a, b when empties are removed.
    /// </summary>
    public static string[] SplitString(string strSource, string strSeparator, bool blnRemoveEmpty)
    {
      List<string> lstStr;
      int intSourceLen;
      int intSeparatorLen;
      int intPosition;
      int intStartPos;
      int intNewStrLen;
      if (strSource == null)
        throw new NullReferenceException();
      if (strSeparator == null)
        throw new NullReferenceException();
      if (strSeparator.Length == 0)
        return new string[1] { strSource };
      if (strSource.Length == 0)
        return new string[1] { "" };
      lstStr = new List<string>();
      intSourceLen = strSource.Length;
      intSeparatorLen = strSeparator.Length;
      intStartPos = 0;
      while (intStartPos < intSourceLen)
      {
        // Each search restarts just past the separator just found, so matches never overlap.
        intPosition = strSource.IndexOf(strSeparator, intStartPos);
        if (intPosition == -1)
          break;
        intNewStrLen = intPosition - intStartPos;
        if (!blnRemoveEmpty || intNewStrLen != 0)
          lstStr.Add(strSource.Substring(intStartPos, intNewStrLen));
        intStartPos = intPosition + intSeparatorLen;
      }
      // The text after the last separator, which may be empty, is added once the loop ends.
      intNewStrLen = strSource.Length - intStartPos;
      if (!blnRemoveEmpty || intNewStrLen != 0)
        lstStr.Add(strSource.Substring(intStartPos, intNewStrLen));
      return lstStr.ToArray();
    }
    /// <summary>
    /// 获取匹配标签的内容
    /// </summary>
    /// <param name="source"></param>
    /// <param name="tagName"></param>
    /// <returns></returns>
    public static string GetValueAfterPrefix(string[] source, string tagName)
    {
      // Returns the text after the first occurrence of tagName in the first item that contains it,
      // or "" if no item does. For example, the item "name=bob" with tagName "name=" gives "bob".
      // An empty tagName matches at position 0 of the first item and returns that item whole.
      int _id;
      string returnStr = "";
      foreach (string item in source)
      {
        _id = item.IndexOf(tagName);
        if (_id >= 0)
        {
          returnStr = item.Substring(_id + tagName.Length);
          break;
        }
      }
      return returnStr;
    }
    /// <summary>
    /// Get MD5 hash as hex string
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string ComputeHexHash(string input)
    {
      // Hashes the UTF-8 bytes of input and writes each of the 16 digest bytes as two lowercase
      // hex digits, giving a 32-character string.
      MD5 md5Hasher = MD5.Create();
      byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(input));
      StringBuilder sBuilder = new StringBuilder(16);

      for (int i = 0; i < data.Length; i++)
      {
        sBuilder.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
      }
      return sBuilder.ToString();
    }
    /// <summary>
    /// Only xmlns-prefixed attributes on the document element are registered. Default
    /// namespaces declared without a prefix, and those declared on deeper elements, are not added.
    /// </summary>
    public static XmlNamespaceManager AddXmlNamespaces(XmlDocument xmlDoc)
    {
      // Each prefix is registered under the attribute's local name, so an attribute xmlns:a makes
      // prefix "a" usable in XPath queries against the manager.
      XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
      foreach (XmlAttribute attr in xmlDoc.DocumentElement.Attributes)
      {
        if (attr.Prefix == "xmlns")
          ns.AddNamespace(attr.LocalName, attr.Value);
      }
      return ns;
    }
  }
}
