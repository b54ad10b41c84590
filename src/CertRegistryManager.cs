/*
 * Keeps a tab-separated registry of certificates in the user's local application data, so
 * certificates seen in earlier runs are still listed when they are not plugged in. MergeAndGetAll
 * is the entry point: it loads the saved records through LoadRegistry, overlays the caller's
 * freshly detected certificates, sorts the combined list and writes it back with SaveRegistry.
 * Each record is one line of six fields: thumbprint, organisation, person, expiry as ticks, a
 * company flag ("1" or "0") and a last-seen text. Load and save swallow every exception, so a
 * missing or unreadable file just gives an empty or partial list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace GovPortalsApp
{
    public static class CertRegistryManager
    {
        /// <summary>
        /// Creates the application folder if needed, so both the read and the write always get a
        /// path inside an existing directory.
        /// </summary>
        private static string GetRegistryFilePath()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalrovel");
            if (!Directory.Exists(appFolder)) Directory.CreateDirectory(appFolder);
            return Path.Combine(appFolder, "cert_registry.tsv");
        }

        /// <summary>
        /// Lines that are empty, have fewer than six fields or have non-numeric ticks are skipped
        /// silently; fields past the sixth are ignored. If an exception occurs partway through, the
        /// records parsed so far are still returned.
        /// </summary>
        public static List<CertInfo> LoadRegistry()
        {
            List<CertInfo> list = new List<CertInfo>();
            try
            {
                string path = GetRegistryFilePath();
                if (!File.Exists(path)) return list;
                
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    string[] parts = line.Split('\t');
                    if (parts.Length >= 6)
                    {
                        long ticks;
                        if (long.TryParse(parts[3], out ticks))
                        {
                            DateTime validTo = new DateTime(ticks);
                            // TimeSpan.Days truncates toward zero: 1.5 days left gives 1 and
                            // IsValid true, 0.5 days left gives 0 and IsValid false, and an
                            // expired certificate gives a negative count.
                            int days = (validTo - DateTime.Now).Days;
                            list.Add(new CertInfo
                            {
                                Thumbprint = parts[0],
                                OrgName = parts[1],
                                PersonName = parts[2],
                                ValidTo = validTo,
                                DaysRemaining = days,
                                IsValid = days > 0,
                                IsCompany = parts[4] == "1",
                                IsPhysicallyConnected = false,
                                LastSeen = parts[5]
                            });
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        public static void SaveRegistry(List<CertInfo> items)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (CertInfo c in items)
                {
                    // Tabs become spaces and line breaks are dropped so each record stays on one
                    // line with exactly six tab-separated fields for LoadRegistry to split.
                    string tp = (c.Thumbprint ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "");
                    string org = (c.OrgName ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "");
                    string pers = (c.PersonName ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "");
                    string last = (c.LastSeen ?? "").Replace("\t", " ");
                    sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\r\n", tp, org, pers, c.ValidTo.Ticks, c.IsCompany ? "1" : "0", last);
                }
                File.WriteAllText(GetRegistryFilePath(), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Saved records are entered first with IsPhysicallyConnected cleared, then fresh
        /// certificates overwrite any entry with the same key, compared case-insensitively. Fresh
        /// objects keep whatever connection flag and DaysRemaining the caller set. Saved records
        /// without a thumbprint are dropped.
        /// </summary>
        public static List<CertInfo> MergeAndGetAll(List<CertInfo> freshCerts)
        {
            Dictionary<string, CertInfo> map = new Dictionary<string, CertInfo>(StringComparer.OrdinalIgnoreCase);
            List<CertInfo> saved = LoadRegistry();
            foreach (CertInfo s in saved)
            {
                if (!string.IsNullOrEmpty(s.Thumbprint))
                {
                    s.IsPhysicallyConnected = false;
                    map[s.Thumbprint] = s;
                }
            }
            if (freshCerts != null)
            {
                foreach (CertInfo f in freshCerts)
                {
                    // A fresh certificate without a thumbprint gets a synthetic key of OrgName,
                    // "_" and expiry ticks, for example "Org_638000000000000000". The key is
                    // written back to Thumbprint so it is saved and matched the same way on the
                    // next merge.
                    string key = !string.IsNullOrEmpty(f.Thumbprint) ? f.Thumbprint : (f.OrgName + "_" + f.ValidTo.Ticks);
                    f.Thumbprint = key;
                    map[key] = f;
                }
            }
            
            List<CertInfo> result = new List<CertInfo>(map.Values);
            // Connected certificates come first, then each group is ordered by DaysRemaining
            // ascending, so the soonest-expiring or already expired ones lead.
            result.Sort((a, b) => {
                if (a.IsPhysicallyConnected != b.IsPhysicallyConnected)
                    return a.IsPhysicallyConnected ? -1 : 1;
                return a.DaysRemaining.CompareTo(b.DaysRemaining);
            });
            
            SaveRegistry(result);
            return result;
        }
    }
}
