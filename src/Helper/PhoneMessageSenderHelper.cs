/*
 * Sends a text message and checks its status with plain HTTP GET requests to the configured
 * gateway, passing credentials and data in the query string. Both methods return null and hand
 * back the raw reply text unparsed through the out parameter; WebClient exceptions propagate to
 * the caller.
 */
using System.Globalization;
using System.Text;
using System.Net;
using System.Web;

namespace CounsellorBL.Helper
{
    public static class PhoneMessageSenderHelper
    {
        // The gateway's address, from the SMSURL setting.
        private static string _sGateway => CustomizeDBMgr.SettingData.ContainsKey("SMSURL") ? CustomizeDBMgr.SettingData["SMSURL"] : "https://api.kotsms.com.tw/";

        public static string SendPhoneMessage(string i_sAccount, string i_sPass, string i_sMsg, string i_sPhoneNumber,
            out string o_sServerResult)
        {
            string sResult = null;
            using (var wc = new WebClient())
            {
                // Account, password and number are URL-encoded with UrlEncode's default UTF-8, but
                // the message body with code page 950.
                string sAddr =
                    string.Format(CultureInfo.CurrentCulture, _sGateway + "kotsmsapi-1.php" +
                                                              "?username={0}" +
                                                              "&password={1}" +
                                                              "&dstaddr={2}" +
                                                              "&smbody={3}" +
                                                              "", HttpUtility.UrlEncode(i_sAccount), HttpUtility.UrlEncode(i_sPass),
                        HttpUtility.UrlEncode(i_sPhoneNumber),
                        HttpUtility.UrlEncode(i_sMsg, Encoding.GetEncoding(950)));
                // Blocking call; the gateway's response is returned verbatim.
                o_sServerResult = wc.DownloadString(sAddr);
                return sResult;
            }
        }

        public static string CheckPhoneMessageResult(string i_sAccount, string i_sPass, string i_kmsgid, out string o_sServerResult)
        {
            string sResult = null;
            using (var wc = new WebClient())
            {
                // The message id is appended after "&" without encoding or a parameter name, so
                // the caller must pass a ready query fragment.
                string sAddr =
                    string.Format(CultureInfo.CurrentCulture, _sGateway + "msgstatus.php?username=" + HttpUtility.UrlEncode(i_sAccount) + "&password=" +
                                                              HttpUtility.UrlEncode(i_sPass) + "&" + i_kmsgid);
                var str = wc.DownloadString(sAddr);
                o_sServerResult = str;
            }

            return sResult;
        }
    }
}
