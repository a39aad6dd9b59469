/*
 * Sends and fetches data over HTTP, with every URL, form field name and header taken from
 * StringTable lookups. EventTracker and RemoteApi build a formatted URL or a form collection and
 * pass it to HttpHelper. HttpHelper makes a new WebClient for each call and either fetches a
 * string or posts form values and decodes the reply. The EventTracker and RemoteApi methods catch
 * their own exceptions and return a fallback value instead of throwing.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using GarviDor;
using SmcbnvLib;
using System.Windows;

namespace App
{
    internal partial class Reporting
    {
        public Reporting() { }

        #region ◎◎◎◎ USD 설비이벤트 BLL
        internal partial class EventTracker
        {
            public EventTracker() { }

            public static int EventAction { get; set; }
            public static string EventId { get; set; }

            /// <summary>
            /// Puts cProcessJob into {0} and cStatus into {1} of the template and fetches the
            /// result; a failure returns an empty string, so callers cannot tell it apart from an
            /// empty reply.
            /// </summary>
            internal static string FetchUrl(string cProcessJob, string cStatus)
            {
                string lRtn;
                try
                {
                    string uri = string.Format(StringTable.GetString(18589), cProcessJob, cStatus);
                    lRtn = HttpHelper.DownloadString(uri);
                }
                catch
                {
                    lRtn = string.Empty;
                }
                return lRtn;
            }

            internal static void SendEvent()
            {
                // Does nothing when the counter is below 1 or when VarFunc.IsNull reports the
                // recipe name as null.
                if (CPUBuf.NXIDAlCnt < 1 || VarFunc.IsNull(TractRecipeName)) return;
                try
                {
                    string rtn_data = RemoteApi.SubmitEvent(TractRecipeName, StringTable.GetString(13114), App2.LicenseText, eREL.TractQcResults.ToString(), CPUBuf.NXIDAlCnt);
                    // SubmitEvent catches its own exceptions, so this reset runs even when the
                    // request failed, and that event is not sent again.
                    TractResultQC = 0;
                    TractRecipeName = "";
                }
                catch
                {
                }
            }
        }

        internal class RemoteApi
        {
            public RemoteApi() { }

            /// <summary>
            /// Posts the key under a single form field; on failure the key itself comes back, so
            /// callers receive it as the setting's value.
            /// </summary>
            internal static string GetSetting(string pKey)
            {
                string lRtn;
                try
                {
                    NameValueCollection Param = new NameValueCollection();
                    Param.Add(StringTable.GetString(18712), pKey);
                    string uri = StringTable.GetString(18729);
                    lRtn = HttpHelper.DownloadLines(uri, Param);
                }
                catch
                {
                    lRtn = pKey;
                }
                return lRtn;
            }

            /// <summary>
            /// Uses the same form field as GetSetting but a different endpoint; on failure it
            /// returns a fixed StringTable text instead of the key.
            /// </summary>
            internal static string GetStatus(string pKey)
            {
                string lRtn;
                try
                {
                    NameValueCollection Param = new NameValueCollection();
                    Param.Add(StringTable.GetString(18712), pKey);
                    string uri = StringTable.GetString(18814);
                    lRtn = HttpHelper.DownloadLines(uri, Param);
                }
                catch
                {
                    lRtn = StringTable.GetString(13280);
                }
                return lRtn;
            }

            /// <summary>
            /// Posts five form fields; the count is sent as its decimal text, for example 3 becomes
            /// "3".
            /// </summary>
            internal static string SubmitEvent(string pRecipe, string pCommand, string pResult, string pQcResults, int pCount)
            {
                string lRtn;
                try
                {
                    NameValueCollection Param = new NameValueCollection();
                    Param.Add(StringTable.GetString(1343), pRecipe);
                    Param.Add(StringTable.GetString(6951), pCommand);
                    Param.Add(StringTable.GetString(18901), pResult);
                    Param.Add(StringTable.GetString(18914), pQcResults);
                    Param.Add(StringTable.GetString(18923), pCount.ToString());
                    string uri = StringTable.GetString(18936);
                    lRtn = HttpHelper.DownloadLines(uri, Param);
                }
                catch (Exception)
                {
                    lRtn = string.Empty;
                }
                return lRtn;
            }
        }
        #endregion

        internal class HttpHelper
        {
            public HttpHelper() { }

            /// <summary>
            /// Has no catch, so exceptions reach the caller; the using block still disposes the
            /// client when a call throws.
            /// </summary>
            internal static string DownloadString(string pUri)
            {
                using (System.Net.WebClient lWebCli = USDWebClient())
                {
                    return lWebCli.DownloadString(pUri);
                }
            }

            /// <summary>
            /// Posts with the method from StringTable and decodes the reply with Encoding.Default,
            /// then trims only '\n' from both ends: "OK\n" becomes "OK", but "OK\r\n" becomes
            /// "OK\r".
            /// </summary>
            internal static string DownloadLines(string pUri, NameValueCollection pValues)
            {
                using (System.Net.WebClient lWebCli = USDWebClient())
                {
                    byte[] retData;
                    retData = lWebCli.UploadValues(pUri, StringTable.GetString(19198), pValues);
                    return Encoding.Default.GetString(retData).Trim(new char[] { '\n' });
                }
            }

            /// <summary>
            /// Sets the User-Agent to the current local time, so it differs between calls; the
            /// Encoding setting is what DownloadString uses to decode replies.
            /// </summary>
            static WebClient USDWebClient()
            {
                WebClient lWebClient = new WebClient();
                lWebClient.Encoding = Encoding.Default;
                lWebClient.Headers.Add(StringTable.GetString(19019), StringTable.GetString(19040));
                lWebClient.Headers.Add(HttpRequestHeader.UserAgent, DateTime.Now.ToString());
                return lWebClient;
            }
        }
    }
}
