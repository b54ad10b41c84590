/*
 * Fetches two official exchange rates in the background and hands a single formatted line to the
 * callback, but only when both rates were read. Any network or parsing failure is swallowed and
 * the callback is never called. The base address can be replaced through an environment variable.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace GovPortalsApp
{
    public static class NbrbRatesHelper
    {
        // Адрес API курсов НБРБ; переменная среды GOVPORTALS_NBRB_API задаёт другой (например, локальный сервер-заглушку)
        public static readonly string ApiUrl = Environment.GetEnvironmentVariable("GOVPORTALS_NBRB_API") ?? "https://www.nbrb.by/api/exrates/rates/";

        private static string ExtractRate(string json)
        {
            // Takes the digits and dots after the Cur_OfficialRate key as raw text, without
            // converting them to a number; it returns null when the key is missing or the input is
            // null.
            Match m = Regex.Match(json ?? "", "\"Cur_OfficialRate\"\\s*:\\s*([0-9.]+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static void FetchRatesAsync(Action<string> onLoaded)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Program.ConfigureSafeTls();
                    string usd = null;
                    string rub = null;
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        // The two ids are appended to the base address; the first response's rate
                        // is shown as USD and the second as 100 RUB.
                        usd = ExtractRate(client.DownloadString(ApiUrl + "431"));
                        rub = ExtractRate(client.DownloadString(ApiUrl + "456"));
                    }
                    // The callback runs on the pool thread, so a UI caller has to marshal it to
                    // its own thread.
                    if (!string.IsNullOrEmpty(usd) && !string.IsNullOrEmpty(rub) && onLoaded != null)
                    {
                        onLoaded("НБРБ: USD " + usd + "  •  100 RUB " + rub);
                    }
                }
                catch { }
            });
        }
    }
}
