/*
 * Finds or fetches the installers for three external components. Each finder checks a fixed set of
 * user folders for a file-name pattern and returns the first match or null. The two install
 * methods run on a thread-pool thread: they launch a local installer through the shell when one is
 * found, and otherwise open a download address in the default browser. Progress and completion are
 * reported only through the optional callbacks, which run on that pool thread, so a UI caller has
 * to marshal them itself. Neither install method throws; failures reach onCompleted as false with
 * the exception message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace GovPortalsApp
{
    public static class ComponentInstaller
    {
        /// <summary>
        /// Only the Downloads folder under the user profile and the Desktop are searched, in that
        /// order, and only those that exist.
        /// </summary>
        private static List<string> GetUserSearchDirs()
        {
            List<string> dirs = new List<string>();
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) dirs.Add(downloads);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop)) dirs.Add(desktop);
            return dirs;
        }

        /// <summary>
        /// Within each folder an executable matching the pattern wins over an archive, and
        /// Downloads is searched before the Desktop. When several files match, the first one
        /// returned by the file system is used. A folder that cannot be read is skipped.
        /// </summary>
        public static string FindLocalGossuokInstaller()
        {
            foreach (string dir in GetUserSearchDirs())
            {
                try
                {
                    string[] exes = Directory.GetFiles(dir, "AvPKISetup*.exe", SearchOption.TopDirectoryOnly);
                    if (exes.Length > 0) return exes[0]; // Находит AvPKISetup.exe или AvPKISetup(bel).exe
                    
                    string[] zips = Directory.GetFiles(dir, "AvPKISetup*.zip", SearchOption.TopDirectoryOnly);
                    if (zips.Length > 0) return zips[0]; // Находит AvPKISetup(bel).zip
                }
                catch { }
            }
            return null;
        }
        
        /// <summary>
        /// Matches any executable whose name contains the pattern anywhere, so differently
        /// versioned installer names are all found. Only top-level files are searched.
        /// </summary>
        public static string FindLocalAvTunInstaller()
        {
            foreach (string dir in GetUserSearchDirs())
            {
                try
                {
                    // Поиск установщика AvTunProxy в загрузках и на рабочем столе (независимо от версии)
                    string[] exes = Directory.GetFiles(dir, "*AvTunProxy*.exe", SearchOption.TopDirectoryOnly);
                    if (exes.Length > 0) return exes[0];
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// A local executable is launched directly. A local archive is first unpacked into a fixed
        /// folder under Downloads and the executable inside it is launched. If nothing usable is
        /// found locally, the browser is opened on a download address, and a later call will pick
        /// up the downloaded file.
        /// </summary>
        public static void DownloadAndInstallGossuok(Action<string, int> onProgress, Action<bool, string> onCompleted)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string localInstaller = FindLocalGossuokInstaller();
                    if (localInstaller != null && File.Exists(localInstaller))
                    {
                        string finalPath = localInstaller;
                        if (localInstaller.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            if (onProgress != null) onProgress("Распаковка загруженного архива ГосСУОК...", 60);
                            string downloadsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                            string extractPath = Path.Combine(downloadsDir, "AvPKISetup_Unpacked");
                            // The old extraction folder is removed first because
                            // ExtractToDirectory fails when the destination already contains the
                            // files. A failed delete is ignored, and the extraction that follows
                            // will then throw into the outer catch.
                            if (Directory.Exists(extractPath)) try { Directory.Delete(extractPath, true); } catch { }
                            
                            System.IO.Compression.ZipFile.ExtractToDirectory(localInstaller, extractPath);
                            string[] exes = Directory.GetFiles(extractPath, "AvPKISetup*.exe", SearchOption.AllDirectories);
                            // Searches the extracted tree for an executable matching the installer
                            // pattern, then falls back to any executable in the archive.
                            finalPath = exes.Length > 0 ? exes[0] : null;
                            if (finalPath == null)
                            {
                                string[] anyExe = Directory.GetFiles(extractPath, "*.exe", SearchOption.AllDirectories);
                                if (anyExe.Length > 0) finalPath = anyExe[0];
                            }
                        }
                        
                        // If an archive contained no executable, finalPath is null, so the code
                        // falls through to the browser download below instead of returning.
                        if (finalPath != null && File.Exists(finalPath))
                        {
                            if (onProgress != null) onProgress("Запуск мастера установки ГосСУОК...", 100);
                            Process.Start(new ProcessStartInfo(finalPath) { UseShellExecute = true });
                            if (onCompleted != null) onCompleted(true, "Установщик запущен! Завершите установку и вставьте ключ.");
                            return;
                        }
                    }
                    
                    // A HEAD request with a 2.5-second timeout checks the direct archive address.
                    // Any 2xx or 3xx status selects it; an error status, a timeout or any other
                    // exception leaves the general download page as the target.
                    if (onProgress != null) onProgress("Проверка официальной ссылки nces.by...", 50);
                    string officialUrl = "https://nces.by/wp-content/uploads/gossuok/2026/AvPKISetup(bel).zip";
                    string downloadPageUrl = "https://nces.by/service/po/";
                    string targetUrl = downloadPageUrl;
                    try
                    {
                        Program.ConfigureSafeTls();
                        HttpWebRequest headReq = (HttpWebRequest)WebRequest.Create(officialUrl);
                        headReq.Method = "HEAD";
                        headReq.Timeout = 2500;
                        using (HttpWebResponse headResp = (HttpWebResponse)headReq.GetResponse())
                        {
                            if ((int)headResp.StatusCode >= 200 && (int)headResp.StatusCode < 400) targetUrl = officialUrl;
                        }
                    }
                    catch { }
                    
                    if (onProgress != null) onProgress("Открытие официальной загрузки nces.by в браузере...", 100);
                    ProcessStartInfo startInfo = new ProcessStartInfo(targetUrl);
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                    // Completion is reported as success even though only the browser was opened
                    // and nothing has been installed yet.
                    if (onCompleted != null) onCompleted(true, "Загрузка открыта в вашем браузере. После скачивания нажмите кнопку ещё раз для запуска!");
                }
                catch (Exception ex)
                {
                    if (onCompleted != null) onCompleted(false, "Не удалось открыть загрузку: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Unlike the previous method there is no archive handling and no probe: either a local
        /// executable is launched or the fixed download address is opened.
        /// </summary>
        public static void DownloadAndInstallAvTunProxy(Action<string, int> onProgress, Action<bool, string> onCompleted)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string local = FindLocalAvTunInstaller();
                    if (local != null && File.Exists(local))
                    {
                        if (onProgress != null) onProgress("Запуск установщика AvTunProxy...", 100);
                        Process.Start(new ProcessStartInfo(local) { UseShellExecute = true });
                        if (onCompleted != null) onCompleted(true, "Установщик AvTunProxy запущен! Завершите установку.");
                        return;
                    }
                    if (onProgress != null) onProgress("Открытие официальной загрузки avtunproxy.by в браузере...", 100);
                    string officialUrl = "https://avtunproxy.by/download/AvTunProxy-latest.exe";
                    ProcessStartInfo startInfo = new ProcessStartInfo(officialUrl);
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                    if (onCompleted != null) onCompleted(true, "Загрузка открыта в вашем браузере. После скачивания нажмите кнопку ещё раз для запуска!");
                }
                catch (Exception ex)
                {
                    if (onCompleted != null) onCompleted(false, "Не удалось открыть загрузку: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Searches Downloads, the Desktop and the root of every ready removable or fixed drive,
        /// top level only. Folders that vanish or cannot be read are skipped.
        /// </summary>
        public static string FindLocalNTClientInstaller()
        {
            List<string> dirs = new List<string>();
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) dirs.Add(downloads);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop)) dirs.Add(desktop);
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo d in drives)
                {
                    if (d.IsReady && (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Fixed))
                        dirs.Add(d.RootDirectory.FullName);
                }
            }
            catch { }

            // In each folder the name pattern containing NTClient is tried before the second
            // pattern, and folders are tried in the order they were added, so Downloads outranks
            // the drive roots.
            foreach (string dir in dirs)
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    string[] exes = Directory.GetFiles(dir, "*NTClient*.exe", SearchOption.TopDirectoryOnly);
                    if (exes.Length > 0) return exes[0];
                    
                    string[] exes2 = Directory.GetFiles(dir, "*КП*.exe", SearchOption.TopDirectoryOnly);
                    if (exes2.Length > 0) return exes2[0];
                }
                catch { }
            }
            return null;
        }
    }
}
