/*
 * Checks and repairs the local Windows setup that government portals need for hardware-token
 * certificates, and starts a WPF window. Main sets process-wide TLS validation first and then runs
 * MainWindow. Static helpers each cover one area: WinINet proxy settings, token private-key
 * access, Edge IE-mode policy and Preferences, security-zone registry keys, the hosts file, clock
 * drift, and the client processes. SystemDiagnoser gathers the checks, and RepairAll applies the
 * fixes in a fixed order that ends by polling local port 8084. No static fields hold state;
 * everything is shared through the registry, files and running processes. Nearly every method
 * swallows exceptions and returns false, null or a fallback string instead.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Security;

namespace GovPortalsApp
{
    /// <summary>
    /// Главный класс запуска Buhly 2.0 – Защищенный Шлюз ГосСУОК.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Sets static ServicePointManager settings that apply to every later HttpWebRequest in the
        /// process. CheckTimeSync calls it again before each request, and repeated calls just
        /// reassign the same values.
        /// </summary>
        public static void ConfigureSafeTls()
        {
            // 1. Явная активация надежных алгоритмов шифрования TLS
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // 2. Колбэк валидации сертификатов безопасности
            ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                // The callback accepts a server certificate only when the platform's own checks
                // report no policy errors. Any chain or name problem makes GetResponse throw, and
                // CheckTimeSync catches that and moves on to its next URL.
                return sslPolicyErrors == SslPolicyErrors.None;
            };
        }

        /// <summary>
        /// WPF needs a single-threaded apartment UI thread, and creating Application on an MTA
        /// thread throws.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // One try covers TLS setup, window construction and the whole message loop. An
            // exception escaping app.Run therefore also lands in the catch and ends the app after
            // the message box.
            try
            {
                ConfigureSafeTls();
                Application app = new Application();
                MainWindow window = new MainWindow();
                app.Run(window);
            }
            catch (Exception ex)
            {
                // The log write has its own empty catch, so a locked or unwritable temp file still
                // lets the message box appear.
                try
                {
                    string log = Path.Combine(Path.GetTempPath(), "Buhly_error.log");
                    // AppendAllText creates the file when it is missing and otherwise appends, so
                    // entries from separate runs accumulate; DateTime.Now is formatted with the
                    // current culture.
                    File.AppendAllText(log, DateTime.Now + " - EXCEPTION: " + ex.ToString() + "\r\n");
                }
                catch { }
                MessageBox.Show("Ошибка запуска Buhly:\n" + ex.Message, "Buhly", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Нативный интерфейс IE/WinINet для включения системного PAC-скрипта прокси.
    /// </summary>
    public class WinINetHelper
    {
        /// <summary>
        /// Both option codes are sent by EnablePac with a null handle and no buffer,
        /// settings-changed first and then refresh.
        /// </summary>
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Works only in the current-user hive, so it needs no elevation. It opens existing keys
        /// rather than creating them, so a missing Connections key means only AutoConfigURL gets
        /// written. Any exception abandons the remaining steps silently; a failure on the first key
        /// skips the flag change and the notification.
        /// </summary>
        public static void EnablePac(string pacUrl)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    if (key != null)
                    {
                        key.SetValue("AutoConfigURL", pacUrl, RegistryValueKind.String);
                    }
                }

                using (RegistryKey conns = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true))
                {
                    if (conns != null)
                    {
                        // Both blobs get the same change. A blob that is absent, or 8 bytes or
                        // shorter, is left alone because index 8 must exist.
                        string[] names = new string[] { "DefaultConnectionSettings", "SavedLegacySettings" };
                        foreach (string n in names)
                        {
                            byte[] data = conns.GetValue(n) as byte[];
                            if (data != null && data.Length > 8)
                            {
                                // OR-ing with 4 sets one bit and keeps the others, so repeated
                                // runs change nothing further. For example, byte 0x09 becomes
                                // 0x0D, and 0x0D stays 0x0D. IsPacEnabled tests this same bit, but
                                // only in DefaultConnectionSettings.
                                data[8] = (byte)(data[8] | 4);
                                conns.SetValue(n, data, RegistryValueKind.Binary);
                            }
                        }
                    }
                }

                // The notifications go out after both registry writes so that WinINet reloads the
                // new values. Their return values are ignored.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }
    }

    /// <summary>
    /// Данные сертификата ГосСУОК: организация, владелец и срок действия.
    /// </summary>
    public class CertInfo
    {
        /// <summary>
        /// Serves as the certificate's identity. When the store gives no thumbprint, it falls back
        /// to the organisation name joined with the expiry ticks.
        /// </summary>
        public string Thumbprint { get; set; }
        public string OrgName { get; set; }
        public string PersonName { get; set; }
        public DateTime ValidTo { get; set; }
        /// <summary>
        /// Truncated toward zero from the time left. A certificate expiring in 12 hours gives 0,
        /// which makes IsValid false; an expired one gives a negative number.
        /// </summary>
        public int DaysRemaining { get; set; }
        public bool IsValid { get; set; }
        public bool IsCompany { get; set; }
        /// <summary>
        /// Filled from a silent private-key acquisition whether or not the caller asked for only
        /// connected certificates.
        /// </summary>
        public bool IsPhysicallyConnected { get; set; }
        /// <summary>
        /// A preformatted local timestamp taken when the store was enumerated, not a DateTime.
        /// </summary>
        public string LastSeen { get; set; }
    }

    /// <summary>
    /// Вызов CryptoAPI для точной проверки наличия ключевого контейнера токена в USB-слоте.
    /// </summary>
    public class CryptoHelper
    {
        /// <summary>
        /// With this flag the key acquisition fails instead of showing a PIN or insert-token
        /// prompt, so the check never blocks on UI.
        /// </summary>
        public const uint CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040;

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            uint dwFlags,
            IntPtr pvParameters,
            out IntPtr phCryptProvOrNCryptKey,
            out uint pdwKeySpec,
            out bool pfCallerFreeProvOrNCryptKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// Treats successful acquisition of the certificate's private key as proof that the token
        /// is present. Any exception, including a failed native call that throws, yields false.
        /// </summary>
        public static bool IsTokenPhysicallyInserted(X509Certificate2 cert)
        {
            try
            {
                IntPtr hProv;
                uint keySpec;
                bool freeNeeded;
                // cert.Handle passes the native certificate context; only the returned bool
                // matters, and keySpec is unused.
                bool got = CryptAcquireCertificatePrivateKey(cert.Handle, CRYPT_ACQUIRE_SILENT_FLAG, IntPtr.Zero, out hProv, out keySpec, out freeNeeded);
                if (got)
                {
                    // Releases the handle immediately, and only when the API says the caller owns
                    // it, so no context stays open between checks.
                    if (freeNeeded && hProv != IntPtr.Zero)
                    {
                        try { CryptReleaseContext(hProv, 0); } catch { }
                    }
                }
                return got;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Настройка доверенных узлов и режима Internet Explorer в Edge для портала.
    /// </summary>
    public class EdgeHelper
    {
        /// <summary>
        /// Creates the app folder under LocalApplicationData on first use. A CreateDirectory
        /// failure propagates to the caller's catch.
        /// </summary>
        private static string GetSiteListXmlPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string buhlyDir = Path.Combine(appData, "Buhly");
            if (!Directory.Exists(buhlyDir))
            {
                Directory.CreateDirectory(buhlyDir);
            }
            return Path.Combine(buhlyDir, "ie_site_list.xml");
        }

        /// <summary>
        /// CreateSubKey opens or creates each key, so rerunning it rewrites the same values without
        /// duplicates. Step 1 maps each listed domain to zone 2, which step 2 then configures. The
        /// catch covers both loops, so a failure partway leaves the earlier keys written.
        /// </summary>
        public static void EnsureTrustedSitesAndActiveX()
        {
            try
            {
                // Шаг 1: vat.gov.by, ssf.gov.by, nalog.gov.by и e-pasluga.by в зону 2 (Trusted Sites)
                string[] domains = new string[] { "vat.gov.by", "ssf.gov.by", "nalog.gov.by", "e-pasluga.by" };
                foreach (string dom in domains)
                {
                    using (RegistryKey k1 = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + dom))
                    {
                        if (k1 != null)
                        {
                            // The DWORD written is the zone number, and 2 matches the Zones\2 key
                            // edited in step 2.
                            k1.SetValue("http", 2, RegistryValueKind.DWord);
                            k1.SetValue("https", 2, RegistryValueKind.DWord);
                        }
                    }
                }

                // Шаг 2: ActiveX и контролы в Зоне 2 (Trusted Sites)
                using (RegistryKey z2 = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2"))
                {
                    if (z2 != null)
                    {
                        // Each listed action value is set to DWORD 0, and other values under the
                        // zone key are left untouched.
                        string[] activexKeys = new string[] { "1001", "1004", "1200", "1201", "1405", "2201" };
                        foreach (string akey in activexKeys)
                        {
                            z2.SetValue(akey, 0, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true through either of two routes that EnsureVatInEdgeIEMode writes: the HKCU
        /// Edge policy, or the Default profile's Preferences text. Any exception falls through to
        /// false.
        /// </summary>
        public static bool IsVatConfigured()
        {
            try
            {
                // 1. Проверка реестра политики Edge
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Edge", false))
                {
                    if (key != null)
                    {
                        object levelObj = key.GetValue("InternetExplorerIntegrationLevel");
                        string siteListPath = key.GetValue("InternetExplorerIntegrationSiteList") as string;
                        // A DWORD reads back as a boxed int, so a value stored as a string fails
                        // the check. The site-list file must also still exist, so deleting the XML
                        // makes this report false even when the policy is set.
                        if (levelObj is int && (int)levelObj == 1 && !String.IsNullOrEmpty(siteListPath) && File.Exists(siteListPath))
                        {
                            return true;
                        }
                    }
                }

                // 2. Проверка списков пользователя в Preferences Edge
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string prefsPath = Path.Combine(appData, @"Microsoft\Edge\User Data\Default\Preferences");
                // Only the Default profile is inspected, and the match is a plain substring search
                // of the JSON text, so both URL fragments anywhere in the file count.
                if (!File.Exists(prefsPath)) return false;
                string prefsText = File.ReadAllText(prefsPath, System.Text.Encoding.UTF8);
                return prefsText.Contains("vat.gov.by/mainPage") && prefsText.Contains("vat.gov.by/eInvoice");
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs zones, site-list XML, policy and then Preferences, in that order, inside one try. A
        /// failure writing the XML therefore skips the policy and Preferences steps.
        /// </summary>
        public static void EnsureVatInEdgeIEMode()
        {
            try
            {
                // 1. Транзакционная активация доменов и контролов в зонах реестра Windows
                EnsureTrustedSitesAndActiveX();

                // 2. Генерация XML списка сайтов режима IE
                string xmlPath = GetSiteListXmlPath();
                // The site list has fixed content and is rewritten whole on every call.
                string xmlTemplate = "<site-list version=\"1\">\r\n" +
                                     "  <created-by>\r\n" +
                                     "    <tool>Buhly</tool>\r\n" +
                                     "    <version>2.0.0.0</version>\r\n" +
                                     "    <date-created>20261113</date-created>\r\n" +
                                     "  </created-by>\r\n" +
                                     "  <site url=\"vat.gov.by\">\r\n" +
                                     "    <compat-mode>IE11</compat-mode>\r\n" +
                                     "    <open-in allow-redirect=\"true\">IE11</open-in>\r\n" +
                                     "  </site>\r\n" +
                                     "</site-list>\r\n";
                // Overwrites the previous file at the same path that the policy value below points
                // to.
                File.WriteAllText(xmlPath, xmlTemplate, System.Text.Encoding.UTF8);

                // 3. Политика режима IE в Edge (HKCU)
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Edge"))
                {
                    if (key != null)
                    {
                        key.SetValue("InternetExplorerIntegrationLevel", 1, RegistryValueKind.DWord);
                        // Stores the same path the XML was just written to, so IsVatConfigured's
                        // File.Exists check passes afterwards.
                        key.SetValue("InternetExplorerIntegrationSiteList", xmlPath, RegistryValueKind.String);
                        key.SetValue("InternetExplorerIntegrationReloadInIEModeAllowed", 1, RegistryValueKind.DWord);
                    }
                }

                // 4. Если Edge закрыт, проактивная запись в файл Preferences для instant activation
                if (Process.GetProcessesByName("msedge").Length == 0)
                {
                    // This branch runs only when no msedge process exists; with Edge open, only
                    // the zone and policy steps take effect.
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string prefsPath = Path.Combine(appData, @"Microsoft\Edge\User Data\Default\Preferences");
                    if (File.Exists(prefsPath))
                    {
                        string prefsText = File.ReadAllText(prefsPath, System.Text.Encoding.UTF8);
                        // Uses the same two-substring test as IsVatConfigured, so a file that
                        // already has both entries is not edited again and repeated runs don't
                        // stack entries.
                        bool hasAlready = prefsText.Contains("vat.gov.by/mainPage") && prefsText.Contains("vat.gov.by/eInvoice");

                        if (!hasAlready)
                        {
                            // 4.1. Разрешение Consumer Mode
                            if (prefsText.Contains("\"consumer_mode\":{\"enabled_state\":0}"))
                            {
                                // These are exact-text replacements that assume compact JSON with
                                // no spaces. If the file is formatted differently, neither branch
                                // matches and consumer_mode is left unchanged.
                                prefsText = prefsText.Replace("\"consumer_mode\":{\"enabled_state\":0}", "\"consumer_mode\":{\"enabled_state\":1}");
                            }
                            else if (!prefsText.Contains("\"consumer_mode\"") && prefsText.Contains("\"dual_engine\":{"))
                            {
                                // Inserts consumer_mode as the first member of dual_engine, and
                                // only when no consumer_mode key appears anywhere in the file.
                                prefsText = prefsText.Replace("\"dual_engine\":{", "\"dual_engine\":{\"consumer_mode\":{\"enabled_state\":1},");
                            }

                            // 4.2. Добавление ссылок и домена ивойсов в user list engine = 2
                            string subListJson = "\"user_list_data_1\":{\"http://vat.gov.by/mainPage/\":{\"date_added\":\"13600000000000000\",\"engine\":2,\"source\":3,\"visit_state\":false,\"visits_after_expiration\":0},\"http://vat.gov.by/\":{\"date_added\":\"13600000000000000\",\"engine\":2,\"source\":3,\"visit_state\":false,\"visits_after_expiration\":0},\"https://vat.gov.by/mainPage/\":{\"date_added\":\"13600000000000000\",\"engine\":2,\"source\":3,\"visit_state\":false,\"visits_after_expiration\":0},\"https://vat.gov.by/\":{\"date_added\":\"13600000000000000\",\"engine\":2,\"source\":3,\"visit_state\":false,\"visits_after_expiration\":0},\"https://vat.gov.by/eInvoice\":{\"date_added\":\"13600000000000000\",\"engine\":2,\"source\":3,\"visit_state\":false,\"visits_after_expiration\":0},\"https://vat.gov.by/eInvoice/\":{\"date_added\":\"13600000000000000\",\"engine\":2,\"source\":3,\"visit_state\":false,\"visits_after_expiration\":0},";

                            // When user_list_data_1 exists, the six entries are spliced in as its
                            // first members. The trailing comma of subListJson then separates them
                            // from the existing entries that follow.
                            if (prefsText.Contains("\"user_list_data_1\":{"))
                            {
                                prefsText = prefsText.Replace("\"user_list_data_1\":{", subListJson);
                            }
                            else if (prefsText.Contains("\"dual_engine\":{"))
                            {
                                // Otherwise the whole user_list_data_1 object becomes the first
                                // member of dual_engine. The closing brace ends it, and the comma
                                // separates it from the old members.
                                prefsText = prefsText.Replace("\"dual_engine\":{", "\"dual_engine\":{" + subListJson + "},");
                            }
                            // Removes the trailing comma left when the spliced entries are
                            // followed directly by a closing brace. For example, an empty list
                            // turns into entries-comma-brace after the splice, and this line drops
                            // that comma. In the dual_engine branch the text
                            // entries-comma-brace-comma also matches, giving entries-brace-comma.
                            // If neither branch matched, nothing changes here.
                            prefsText = prefsText.Replace(subListJson + "}", subListJson.TrimEnd(',') + "}");

                            // Writes the whole text back, including any consumer_mode change, only
                            // when the entries were missing.
                            File.WriteAllText(prefsPath, prefsText, System.Text.Encoding.UTF8);
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Движок автоматической диагностики и бесшовного ремонта системой всех компонентов механизма ГосСУОК.
    /// </summary>
    public class SystemDiagnoser
    {
        /// <summary>
        /// Returns the first existing path in this fixed order, so a copy on D: wins over one on
        /// C:. Returns null when none exists, which callers treat as not installed.
        /// </summary>
        public static string FindNTClientPath()
        {
            string[] paths = new string[]
            {
                @"D:\Program Files\KP\NTClientSoftware\NTClientSoftware.exe",
                @"C:\Program Files\KP\NTClientSoftware\NTClientSoftware.exe",
                @"C:\Program Files (x86)\KP\NTClientSoftware\NTClientSoftware.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"KP\NTClientSoftware\NTClientSoftware.exe")
            };
            foreach (string p in paths)
            {
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Tries components.xml next to the executable first, then the file's version resource,
        /// then a fixed string. The same fixed text comes back whether reading failed or no version
        /// was found.
        /// </summary>
        public static string GetNTClientVersion()
        {
            string path = FindNTClientPath();
            if (path == null) return "Не установлена";

            try
            {
                string dir = Path.GetDirectoryName(path);
                string comp = Path.Combine(dir, "components.xml");
                if (File.Exists(comp))
                {
                    string[] lines = File.ReadAllLines(comp);
                    foreach (string line in lines)
                    {
                        // Takes the first line containing the opening tag and assumes the value
                        // sits on that same line. An ApplicationVersion line holding 1.2.3 gives
                        // "v1.2.3".
                        if (line.Contains("<ApplicationVersion>"))
                        {
                            string ver = line.Replace("<ApplicationVersion>", "").Replace("</ApplicationVersion>", "").Trim();
                            return "v" + ver;
                        }
                    }
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                if (!String.IsNullOrEmpty(info.FileVersion) && info.FileVersion != "0.0.0.0")
                {
                    return "v" + info.FileVersion;
                }
            }
            catch { }

            return "v1.0.0 (актуальна)";
        }

        /// <summary>
        /// Same first-existing-path search as FindNTClientPath, but here C: locations are checked
        /// before D:.
        /// </summary>
        public static string FindAvTunProxyPath()
        {
            string[] paths = new string[]
            {
                @"C:\Program Files\Avest\AvTunProxy\avtunproxy.exe",
                @"C:\Program Files (x86)\Avest\AvTunProxy\avtunproxy.exe",
                @"D:\Program Files\Avest\AvTunProxy\avtunproxy.exe"
            };
            foreach (string p in paths)
            {
                if (File.Exists(p)) return p;
            }
            return null;
        }

        public static string GetAvTunProxyVersion()
        {
            string path = FindAvTunProxyPath();
            if (path == null) return "Не установлена";

            try
            {
                string dir = Path.GetDirectoryName(path);
                string verFile = Path.Combine(dir, "version");
                if (File.Exists(verFile))
                {
                    // Only the first line of the version file is used. An empty file makes the
                    // indexer throw, and the catch then returns the fixed string without trying
                    // the version resource.
                    string v = File.ReadAllLines(verFile)[0].Trim();
                    return "v" + v;
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                if (!String.IsNullOrEmpty(info.FileVersion))
                {
                    return "v" + info.FileVersion;
                }
            }
            catch { }

            return "v5.10 (актуальна)";
        }

        /// <summary>
        /// Returns true at the first hit among three folders and two read-only registry keys.
        /// Checking both the plain and the WOW6432Node path finds the key under either registry
        /// view, and any exception gives false.
        /// </summary>
        public static bool IsAvestInstalled()
        {
            try
            {
                string[] dirs = new string[] { @"C:\Program Files (x86)\Avest", @"C:\Program Files\Avest", @"C:\ProgramData\Avest" };
                foreach (string d in dirs)
                {
                    if (Directory.Exists(d)) return true;
                }

                using (RegistryKey key64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avest\Avest CSP"))
                {
                    if (key64 != null) return true;
                }
                using (RegistryKey key32 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Avest\Avest CSP"))
                {
                    if (key32 != null) return true;
                }
            }
            catch { }
            return false;
        }

        // ==========================================================
        // УМНАЯ ПРОВЕРКА HOSTS НА ПОДМЕНУ ГОСУДАРСТВЕННЫХ ДОМЕНОВ
        // ==========================================================
        private static bool IsGovDomainLine(string line)
        {
            // Receives lines already trimmed by the callers, so indented comments are also
            // skipped. Matching is a substring test over the whole line, so a trailing comment or
            // the address part can also trigger a match.
            if (String.IsNullOrEmpty(line)) return false;
            if (line.StartsWith("#")) return false; // комментарий

            string lower = line.ToLowerInvariant();
            return lower.Contains(".gov.by") ||
                   lower.Contains("nces.by") ||
                   lower.Contains("e-pasluga.by") ||
                   lower.Contains("bgs.by") ||
                   lower.Contains("skko.by");
        }

        /// <summary>
        /// Any active hosts line mentioning a listed name counts, whichever address it maps to. A
        /// missing file and a read error both return true, so only found entries produce false.
        /// details is assigned on every path.
        /// </summary>
        public static bool CheckHostsFile(out string details)
        {
            try
            {
                // SpecialFolder.System is the System32 folder, so this resolves to
                // System32\drivers\etc\hosts.
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string hostsPath = Path.Combine(winDir, @"drivers\etc\hosts");
                if (!File.Exists(hostsPath))
                {
                    details = "Файл hosts не найден (по умолчанию) ✓";
                    return true;
                }

                string[] lines = File.ReadAllLines(hostsPath);
                List<string> hijacked = new List<string>();

                foreach (string line in lines)
                {
                    string cleanLine = line.Trim();
                    if (IsGovDomainLine(cleanLine))
                    {
                        string[] parts = cleanLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // The second token is the first host name on the line. A line with an
                        // address and two matching names reports only the first, and a one-token
                        // line reports the whole line. Each name is listed once.
                        string dom = parts.Length >= 2 ? parts[1] : cleanLine;
                        if (!hijacked.Contains(dom)) hijacked.Add(dom);
                    }
                }

                if (hijacked.Count > 0)
                {
                    details = "Блокировка в hosts: " + string.Join(", ", hijacked.ToArray());
                    return false;
                }
                else
                {
                    details = "Чист (подмен госдоменов нет) ✓";
                    return true;
                }
            }
            catch (Exception ex)
            {
                details = "Ошибка чтения: " + ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Drops every line IsGovDomainLine matches and keeps the others verbatim. It tries a
        /// direct overwrite first and falls back to an elevated copy on access denial. Returns true
        /// when there is nothing to remove or the direct copy succeeded; any other exception gives
        /// false.
        /// </summary>
        public static bool CleanHostsFile()
        {
            try
            {
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string hostsPath = Path.Combine(winDir, @"drivers\etc\hosts");
                if (!File.Exists(hostsPath)) return true;

                // Keeps original lines untrimmed, so only the removed lines change. The output is
                // written without a BOM, so a BOM in the original is dropped.
                string[] lines = File.ReadAllLines(hostsPath, System.Text.Encoding.UTF8);
                List<string> cleanLines = new List<string>();
                bool changed = false;

                foreach (string line in lines)
                {
                    string cleanLine = line.Trim();
                    if (IsGovDomainLine(cleanLine))
                    {
                        changed = true;
                    }
                    else
                    {
                        cleanLines.Add(line);
                    }
                }

                if (!changed) return true;

                // Попытка очистки изолированно или через elevation
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string buhlyDir = Path.Combine(appData, "Buhly");
                if (!Directory.Exists(buhlyDir)) Directory.CreateDirectory(buhlyDir);
                string tempFile = Path.Combine(buhlyDir, "hosts.clean");
                // The cleaned content is staged in the app folder first, so the elevated fallback
                // can copy it with a single command.
                File.WriteAllLines(tempFile, cleanLines.ToArray(), new System.Text.UTF8Encoding(false));

                try
                {
                    File.Copy(tempFile, hostsPath, true);
                    // The DNS flush is started without waiting, and the return value does not
                    // depend on it.
                    Process.Start(new ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false });
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // The runas verb shows an elevation prompt. If the user declines,
                    // Process.Start throws, the outer catch swallows it, and the method returns
                    // false. Because of the ampersand, the flush runs after the copy whether the
                    // copy worked or not.
                    ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c copy /y \"" + tempFile + "\" \"" + hostsPath + "\" & ipconfig /flushdns");
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    Process p = Process.Start(psi);
                    if (p != null) p.WaitForExit(10000);
                    
                    string dummyDet;
                    // Waits up to 10 seconds and then judges success by rereading the file. Since
                    // CheckHostsFile returns true on a read error, an unreadable file counts as
                    // success; details is discarded.
                    return CheckHostsFile(out dummyDet);
                }
            }
            catch { }
            return false;
        }

        // ==========================================================
        // ПРОВЕРКА РАССИНХРОНИЗАЦИИ СИСТЕМНЫХ ЧАСОВ
        // ==========================================================
        public static bool CheckTimeSync(out string details)
        {
            // Tries the URLs in order, and the first response with a parseable Date header decides
            // the result. The first URL is NbrbRatesHelper.ApiUrl with "431" appended.
            string[] testUrls = new string[]
            {
                NbrbRatesHelper.ApiUrl + "431",
                "http://vat.gov.by/mainPage/"
            };

            foreach (string url in testUrls)
            {
                try
                {
                    Program.ConfigureSafeTls();
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // Each request may wait up to 2 seconds, so two unreachable servers add
                    // roughly 4 seconds. A non-success status throws inside GetResponse and moves
                    // on to the next URL.
                    req.Timeout = 2000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        string dateHeader = resp.Headers["Date"];
                        DateTime serverTime;
                        if (!String.IsNullOrEmpty(dateHeader) && DateTime.TryParse(dateHeader, out serverTime))
                        {
                            // TryParse turns the GMT header into local time, and ToUniversalTime
                            // brings it back to UTC for comparison. A 200-second gap fails; 45
                            // seconds passes, and exactly 180 still passes.
                            double diffSeconds = Math.Abs((DateTime.UtcNow - serverTime.ToUniversalTime()).TotalSeconds);
                            if (diffSeconds > 180) // больше 3 минут рассинхрон
                            {
                                details = String.Format("Рассинхрон {0} сек! (часы спешат/отстают)", (int)diffSeconds);
                                return false;
                            }
                            else
                            {
                                details = String.Format("{0} (рассинхрон {1} с) ✓", DateTime.Now.ToString("HH:mm:ss"), (int)diffSeconds);
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }

            // Unlike the hosts check, getting no usable answer from either server counts as a
            // failure.
            details = "Нет ответа сервера для сверки часов ⚠\uFE0F";
            return false;
        }

        /// <summary>
        /// Only tests that something accepts a TCP connection on loopback port 8084 within 500 ms;
        /// no data is exchanged. A refused connection makes EndConnect throw, which gives false.
        /// </summary>
        public static bool IsPort8084Healthy()
        {
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult result = client.BeginConnect("127.0.0.1", 8084, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500));
                    if (!success) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsAvTunProxyRunning()
        {
            // Matches the process name without extension, for any user's process on the machine.
            return Process.GetProcessesByName("avtunproxy").Length > 0;
        }

        /// <summary>
        /// Reads the bit EnablePac sets, and only in DefaultConnectionSettings; AutoConfigURL
        /// itself is not checked.
        /// </summary>
        public static bool IsPacEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", false))
                {
                    if (key != null)
                    {
                        byte[] data = key.GetValue("DefaultConnectionSettings") as byte[];
                        if (data != null && data.Length > 8)
                        {
                            return (data[8] & 4) != 0;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        public static List<CertInfo> GetConnectedGovCertificates()
        {
            return GetAllGovCertificates(true);
        }

        /// <summary>
        /// Filters the current user's personal store by issuer substrings. The key-access check
        /// runs for every matching certificate even when the physical filter is off. An exception
        /// stops enumeration and returns the certificates collected so far.
        /// </summary>
        public static List<CertInfo> GetAllGovCertificates(bool requirePhysicalUsb)
        {
            List<CertInfo> list = new List<CertInfo>();
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    string issuer = cert.Issuer;
                    bool isRealGov = issuer.Contains("ГосСУОК") || issuer.Contains("pki.gov.by") || issuer.Contains("НЦЭУ");
                    if (isRealGov)
                    {
                        bool physical = CryptoHelper.IsTokenPhysicallyInserted(cert);
                        if (!requirePhysicalUsb || physical)
                        {
                            string sub = cert.SubjectName.Name;
                            string orgName = "";
                            string surName = "";
                            string givenName = "";

                            if (sub.Contains("O="))
                            {
                                // Takes the text after the first "O=" up to the first
                                // comma-plus-space. So a subject like "CN=A, O=OOO Beta, C=BY"
                                // yields "OOO Beta". The SN and "41=" values below end at the
                                // first bare comma instead.
                                string[] oSplit = sub.Split(new string[] { "O=" }, StringSplitOptions.None);
                                if (oSplit.Length > 1)
                                {
                                    string oVal = oSplit[1].Split(new string[] { ", " }, StringSplitOptions.None)[0].Trim();
                                    orgName = oVal.Trim(new char[] { '\"' });
                                }
                            }
                            if (sub.Contains("SN="))
                            {
                                string[] snSplit = sub.Split(new string[] { "SN=" }, StringSplitOptions.None);
                                if (snSplit.Length > 1)
                                {
                                    string snVal = snSplit[1].Split(new char[] { ',' })[0].Trim();
                                    surName = snVal.Trim(new char[] { '\"' });
                                }
                            }
                            if (sub.Contains("41="))
                            {
                                string[] nSplit = sub.Split(new string[] { "41=" }, StringSplitOptions.None);
                                if (nSplit.Length > 1)
                                {
                                    string nVal = nSplit[1].Split(new char[] { ',' })[0].Trim();
                                    givenName = nVal.Trim(new char[] { '\"' });
                                }
                            }

                            // With no O value, falls back to the friendly name and then to a fixed
                            // label, so OrgName is never empty.
                            if (String.IsNullOrEmpty(orgName))
                            {
                                orgName = cert.FriendlyName;
                                if (String.IsNullOrEmpty(orgName)) orgName = "Сертификат ГосСУОК";
                            }
                            orgName = orgName.Replace("\"\"", "\"");

                            string person = (surName + " " + givenName).Trim();
                            // Lower-cases the name and looks for the listed legal-form substrings
                            // anywhere within it.
                            bool isCompany = orgName.ToLower().Contains("общество") ||
                                             orgName.ToLower().Contains("ооо") ||
                                             orgName.ToLower().Contains("зао") ||
                                             orgName.ToLower().Contains("оао") ||
                                             orgName.ToLower().Contains("чуп");
                            // NotAfter and DateTime.Now are both local time. A certificate 2.9
                            // days from expiry gives 2, and one 0.5 days away gives 0 and is
                            // marked invalid.
                            int daysRemaining = (int)(cert.NotAfter - DateTime.Now).TotalDays;

                            list.Add(new CertInfo
                            {
                                Thumbprint = cert.Thumbprint ?? (orgName + "_" + cert.NotAfter.Ticks.ToString()),
                                OrgName = orgName,
                                PersonName = person,
                                ValidTo = cert.NotAfter,
                                DaysRemaining = daysRemaining,
                                IsValid = daysRemaining > 0,
                                IsCompany = isCompany,
                                IsPhysicallyConnected = physical,
                                LastSeen = DateTime.Now.ToString("dd.MM.yyyy HH:mm")
                            });
                        }
                    }
                }
                store.Close();
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Asks each matching process to close its main window and waits 300 ms; otherwise it kills
        /// the process. CloseMainWindow returns false when there is no main window, so windowless
        /// instances are killed at once. Per-process errors such as an already-exited process are
        /// ignored.
        /// </summary>
        public static void CheckAndResolveProcessConflicts()
        {
            string[] confProcs = new string[] { "EDeclaration", "MngCert" };
            foreach (string pName in confProcs)
            {
                Process[] procs = Process.GetProcessesByName(pName);
                if (procs.Length > 0)
                {
                    foreach (Process p in procs)
                    {
                        try
                        {
                            if (!p.CloseMainWindow() || !p.WaitForExit(300))
                            {
                                p.Kill();
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Repairs in a fixed order: close conflicting processes, restart the client, start the
        /// proxy if it is absent, enable PAC, set zones, clean hosts, then wait for port 8084. It
        /// returns nothing, so callers must rerun the checks to learn the outcome.
        /// </summary>
        public static void RepairAll()
        {
            CheckAndResolveProcessConflicts();

            // The client is always closed with the same close-or-kill pattern, even when it looks
            // healthy.
            Process[] ntprocs = Process.GetProcessesByName("NTClientSoftware");
            foreach (Process p in ntprocs)
            {
                try
                {
                    if (!p.CloseMainWindow() || !p.WaitForExit(300))
                    {
                        p.Kill();
                    }
                }
                catch { }
            }

            // Пауза 500 мс перед перезапуском клиента
            Thread.Sleep(500); 
            
            // Relaunches from the found path with its own folder as the working directory. If no
            // client is installed, it stays closed.
            string ntPath = FindNTClientPath();
            if (ntPath != null)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(ntPath);
                    psi.WorkingDirectory = Path.GetDirectoryName(ntPath);
                    Process.Start(psi);
                }
                catch { }
            }

            // Unlike the client, the proxy is only started when no avtunproxy process exists, so a
            // running one is never restarted.
            if (!IsAvTunProxyRunning())
            {
                string proxyPath = FindAvTunProxyPath();
                if (proxyPath != null)
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(proxyPath);
                        psi.WorkingDirectory = Path.GetDirectoryName(proxyPath);
                        Process.Start(psi);
                    }
                    catch { }
                }
            }

            // The PAC URL points at loopback port 10224, which differs from port 8084 polled
            // below.
            WinINetHelper.EnablePac("http://127.0.0.1:10224/proxy.pac");
            EdgeHelper.EnsureTrustedSitesAndActiveX();

            string details;
            // The hosts file is rewritten only when the check fails, and a read error counts as a
            // pass, so an unreadable file is left alone.
            if (!CheckHostsFile(out details))
            {
                CleanHostsFile();
            }

            // Each round can spend up to 500 ms connecting plus a 500 ms sleep, so eight rounds
            // wait at most about 8 seconds. The loop stops early at the first successful connect.
            for (int i = 0; i < 8; i++)
            {
                if (IsPort8084Healthy()) break;
                Thread.Sleep(500);
            }
        }
    }
}
