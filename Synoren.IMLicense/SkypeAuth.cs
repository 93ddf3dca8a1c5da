/*
 * Sends a Skype account login through the imo.im web gateway, but only after the licence passes
 * both a local check and a check with the licence server. The login is a JSON message that asks
 * the gateway to forward an account_login call, sent as a form-encoded POST. The gateway's reply
 * text is returned unchanged. A refusal or any exception comes back as a string starting with
 * "Error:", so the method never throws to its caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Synoren.IMLicense
{
    /// <summary>
    /// Logs a Skype account in through the web gateway of the Skype client, once the licence is
    /// accepted. Returns the gateway's reply, or a text holding "Error:" when the licence is
    /// refused or the request fails.
    /// </summary>
    public class SkypeAuth
    {
        public static string SkypeAuthString(string ls, string lu, string lp, string xid, string iat, string ssid, int seq, string account, string password)
        {
            // Both values are stored before ValidateLicenseData, which takes no arguments of its
            // own.
            LicenseChecker.LicenseCode = ls;
            LicenseChecker.LicenseData = lu;
            // The || short-circuits, so the licence server is only contacted once the local check
            // has passed.
            if (LicenseChecker.ValidateLicenseData() == false || LicenseChecker.SendLicenseRequest(ls, lu, lp, "skypenet") == false)
            {
                return "Error: Invalid license user/password. Please contact support@vendor.example.";
            }

            // The JSON is built by concatenation. Account and password go through
            // JavaScriptStringEncode so that quotes or backslashes in them cannot end their JSON
            // strings early. ssid appears three times: top level, in "from", and in the login
            // data.
            string json = "{" +
                "\"ack\":0," +
                "\"ssid\":\"" + ssid + "\"," +
                "\"messages\":[{" +
                    "\"seq\":" + seq + "," +
                    "\"to\":{\"system\":\"im\"}," +
                    "\"from\":{\"system\":\"client\",\"ssid\":\"" + ssid + "\"}," +
                    "\"data\":{" +
                        "\"method\":\"account_login\"," +
                        "\"data\":{" +
                            "\"uid\":\"" + HttpUtility.JavaScriptStringEncode(account) + "\"," +
                            "\"passwd\":\"" + HttpUtility.JavaScriptStringEncode(password) + "\"," +
                            "\"proto\":\"prpl-skype\"," +
                            "\"ssid\":\"" + ssid + "\"" +
                        "}" +
                    "}" +
                "}]" +
            "}";

            try
            {
                HttpWebRequest Req = (HttpWebRequest)WebRequest.Create("https://imo.im/imo");
                // The xid and iat values are passed only as cookies, not in the body.
                Req.Headers.Set("Cookie", "xid=" + xid + "; iat=" + iat);
                Req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                Req.Accept = "text/plain, */*; q=0.01";
                Req.KeepAlive = false;
                Req.Method = "POST";
                Req.ProtocolVersion = HttpVersion.Version11;

                // The JSON is URL-encoded as the value of the data form field. For example, its
                // "{" becomes "%7B" in the body.
                byte[] bytes = Encoding.UTF8.GetBytes("method=forward_to_server&data=" + LicenseChecker.UrlEncodeText(json, Encoding.UTF8));
                // ContentLength must be set before GetRequestStream is called.
                Req.ContentLength = bytes.Length;
                Stream stream = Req.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();

                // GetResponse throws a WebException for an HTTP error status, so such replies end
                // in the catch below rather than being returned.
                HttpWebResponse Resp = (HttpWebResponse)Req.GetResponse();
                StreamReader Sr = new StreamReader(Resp.GetResponseStream(), Encoding.UTF8);
                string reply = Sr.ReadToEnd();
                Resp.Close();
                return reply;
            }
            catch (Exception ex)
            {
                return "Error: account_login: " + ex.Message;
            }
        }
    }
}
