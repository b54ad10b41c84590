/*
 * Looks up a nine-digit taxpayer number in a registry service and maps the JSON reply into an
 * UnpResult. The JSON is not parsed as a whole: each field is pulled out separately with a regular
 * expression. Lookup blocks the caller for up to the request timeout, and every failure comes back
 * as a result with Success false and an ErrorMessage instead of an exception.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GovPortalsApp
{
    /// <summary>
    /// When Success is false, only ErrorMessage is set; when it is true, the data fields hold the
    /// extracted values, with "" for any field that was missing.
    /// </summary>
    public class UnpResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        
        public string Unp { get; set; }
        public string FullName { get; set; }
        public string ShortName { get; set; }
        public string Address { get; set; }
        public string RegDate { get; set; }
        public string TaxOffice { get; set; }
        public string StatusCode { get; set; }
        public string StatusName { get; set; }
        public string LiqDate { get; set; }
    }

    public static class UnpChecker
    {
        /// <summary>
        /// Matches only a quoted string value, allowing escaped characters inside it, so a number
        /// or null value gives "". Only the escapes \", \\ and \/ are turned back into characters,
        /// and the result is trimmed.
        /// </summary>
        private static string ExtractJsonField(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return "";
            string val = m.Groups[1].Value;
            val = val.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\/", "/");
            return val.Trim();
        }

        public static UnpResult Lookup(string rawUnp)
        {
            UnpResult res = new UnpResult { Success = false };
            
            // Every non-digit is stripped first, so "191 771-556" becomes 191771556 and passes,
            // while input with eight or ten digits, or null, is rejected before any request is
            // made.
            string unp = Regex.Replace(rawUnp ?? "", @"\D", "");
            if (unp.Length != 9)
            {
                res.ErrorMessage = "Введите ровно 9 цифр УНП (например: 191771556)";
                return res;
            }
            
            try
            {
                Program.ConfigureSafeTls();
                // An environment variable can replace the service address; the query string is
                // always appended to it.
                string url = (Environment.GetEnvironmentVariable("GOVPORTALS_GRP_URL") ?? "https://www.portal.nalog.gov.by/grp/getData") + "?unp=" + unp + "&charset=UTF-8&type=json";
                
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 4500;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
                
                string json = "";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                }
                
                string vunp = ExtractJsonField(json, "vunp");
                // A reply without the vunp field is treated as not found, even when the request
                // itself succeeded.
                if (string.IsNullOrEmpty(vunp))
                {
                    res.ErrorMessage = "УНП " + unp + " не найден в базе МНС ГРП.";
                    return res;
                }
                
                res.Success = true;
                res.Unp = vunp;
                res.FullName = ExtractJsonField(json, "vnaimp");
                res.ShortName = ExtractJsonField(json, "vnaimk");
                res.Address = ExtractJsonField(json, "vpadres");
                res.RegDate = ExtractJsonField(json, "dreg");
                res.TaxOffice = ExtractJsonField(json, "vmns");
                res.StatusCode = ExtractJsonField(json, "ckodsost");
                res.StatusName = ExtractJsonField(json, "vkods");
                res.LiqDate = ExtractJsonField(json, "dlikv");

                return res;
            }
            catch (WebException ex)
            {
                HttpWebResponse exResp = ex.Response as HttpWebResponse;
                // An HTTP 400 reply is reported as an unknown number; any other web failure,
                // including a timeout, is reported as the server being unavailable. The error
                // response is closed so its connection is released.
                if (exResp != null && exResp.StatusCode == HttpStatusCode.BadRequest)
                {
                    res.ErrorMessage = "УНП " + unp + " не найден в государственном реестре плательщиков (ГРП МНС).";
                }
                else
                {
                    res.ErrorMessage = "Сервер ГРП МНС временно недоступен: " + ex.Message;
                }
                if (exResp != null) exResp.Close();
                return res;
            }
            catch (Exception ex)
            {
                res.ErrorMessage = "Ошибка запроса: " + ex.Message;
                return res;
            }
        }
    }
}
