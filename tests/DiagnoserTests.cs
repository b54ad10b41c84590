using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GovPortalsApp;
using Microsoft.Win32;
using Xunit;

namespace GovPortalsApp.Tests
{
    // Машина теста: свой текущий каталог (пути C:\... и drivers\etc\hosts для Mono — файлы в нём) и HOME из tests/run.sh.
    // Клиент НЦЭС и AvTunProxy — заглушки stubs/hosts, собранные в stubs/bin.
    public class DiagnoserTests : IDisposable
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private static readonly string StubBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
        private static readonly string NTClientPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"KP\NTClientSoftware\NTClientSoftware.exe");
        private const string AvTunProxyPath = @"C:\Program Files\Avest\AvTunProxy\avtunproxy.exe";
        private static readonly string HostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly string machineDir = Path.Combine(Path.GetTempPath(), "machine_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> laid = new List<string>();

        public DiagnoserTests()
        {
            Directory.CreateDirectory(machineDir);
            Directory.SetCurrentDirectory(machineDir);
            Registry.CurrentUser.DeleteSubKeyTree(InternetSettings, false);
            laid.Add(machineDir);
        }

        public void Dispose()
        {
            foreach (string name in new string[] { "NTClientSoftware", "avtunproxy", "EDeclaration" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(); p.WaitForExit(2000); } catch { }
                }
            }
            Directory.SetCurrentDirectory(oldDir);
            foreach (string path in laid)
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else File.Delete(path);
            }
        }

        // Кладёт заглушку туда, где код проверяет File.Exists (под Mono обратная косая черта — часть имени файла),
        // и туда, откуда её запускает Process.Start под Mono (косые черты развёрнуты, буква диска отброшена).
        private string LayHostProgram(string windowsPath, string stub)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(windowsPath)));
            File.Copy(Path.Combine(StubBin, stub), windowsPath, true);
            laid.Add(Path.GetFullPath(windowsPath));
            string startPath = windowsPath.Replace('\\', '/');
            if (startPath.Length > 1 && startPath[1] == ':') startPath = startPath.Substring(2);
            string created = null;
            for (string d = Path.GetDirectoryName(startPath); !Directory.Exists(d); d = Path.GetDirectoryName(d)) created = d;
            Directory.CreateDirectory(Path.GetDirectoryName(startPath));
            File.Copy(Path.Combine(StubBin, stub), startPath, true);
            laid.Add(created ?? startPath);
            return startPath;
        }

        private static void SetConnectionFlags(byte flags)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings + @"\Connections"))
            {
                key.SetValue("DefaultConnectionSettings", new byte[] { 0x46, 0, 0, 0, 5, 0, 0, 0, flags, 0, 0, 0, 0, 0, 0, 0 }, RegistryValueKind.Binary);
            }
        }

        private static bool WaitForPort()
        {
            for (int i = 0; i < 20 && !SystemDiagnoser.IsPort8084Healthy(); i++) Thread.Sleep(100);
            return SystemDiagnoser.IsPort8084Healthy();
        }

        [Fact]
        public void VersionsAndAvestComeFromWhatIsInstalled()
        {
            Assert.Equal("Не установлена", SystemDiagnoser.GetNTClientVersion());
            Assert.Equal("Не установлена", SystemDiagnoser.GetAvTunProxyVersion());
            Assert.False(SystemDiagnoser.IsAvestInstalled());

            LayHostProgram(NTClientPath, "NTClientSoftware.exe");
            string components = Path.Combine(Path.GetDirectoryName(SystemDiagnoser.FindNTClientPath()), "components.xml");
            File.WriteAllText(components, "<Components>\n  <ApplicationVersion>2.4.1.7</ApplicationVersion>\n</Components>\n");
            laid.Add(components);
            LayHostProgram(AvTunProxyPath, "avtunproxy.exe");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(SystemDiagnoser.FindAvTunProxyPath()), "version"), "5.12.3\n");
            Directory.CreateDirectory(@"C:\Program Files\Avest");

            Assert.Equal("v2.4.1.7", SystemDiagnoser.GetNTClientVersion());
            Assert.Equal("v5.12.3", SystemDiagnoser.GetAvTunProxyVersion());
            Assert.True(SystemDiagnoser.IsAvestInstalled());
        }

        [Fact]
        public void Port8084AnswersWhileNcesClientRuns()
        {
            Assert.False(SystemDiagnoser.IsPort8084Healthy());
            Process.Start(LayHostProgram(NTClientPath, "NTClientSoftware.exe"));
            Assert.True(WaitForPort());
        }

        [Fact]
        public void PacAndHostsAreReadAsTheyAre()
        {
            Assert.False(SystemDiagnoser.IsPacEnabled());
            SetConnectionFlags(1);
            Assert.False(SystemDiagnoser.IsPacEnabled());
            SetConnectionFlags(9);
            Assert.False(SystemDiagnoser.IsPacEnabled());
            SetConnectionFlags(5);
            Assert.True(SystemDiagnoser.IsPacEnabled());

            string details;
            File.WriteAllText(HostsPath, "127.0.0.1 localhost\n# 10.0.0.1 vat.gov.by\n10.1.2.3\twww.portal.nalog.gov.by\n");
            Assert.False(SystemDiagnoser.CheckHostsFile(out details));
            Assert.Equal("Блокировка в hosts: www.portal.nalog.gov.by", details);
            File.WriteAllText(HostsPath, "127.0.0.1 localhost\n# 10.0.0.1 vat.gov.by\n");
            Assert.True(SystemDiagnoser.CheckHostsFile(out details));
            Assert.Equal("Чист (подмен госдоменов нет) ✓", details);
        }

        [Fact]
        public void RepairAllBringsTheMachineBack()
        {
            LayHostProgram(NTClientPath, "NTClientSoftware.exe");
            LayHostProgram(AvTunProxyPath, "avtunproxy.exe");
            string conflicting = Path.Combine(machineDir, "EDeclaration.exe");
            File.Copy(Path.Combine(StubBin, "avtunproxy.exe"), conflicting);
            Process edecl = Process.Start(conflicting);
            SetConnectionFlags(1);
            File.WriteAllText(HostsPath, "127.0.0.1 localhost\n10.1.2.3 vat.gov.by\n::1 ip6-localhost\n");
            Thread.Sleep(300);
            Assert.Single(Process.GetProcessesByName("EDeclaration"));
            Assert.False(SystemDiagnoser.IsAvTunProxyRunning() || SystemDiagnoser.IsPort8084Healthy());

            SystemDiagnoser.RepairAll();

            Assert.True(edecl.WaitForExit(2000));
            Assert.Single(Process.GetProcessesByName("NTClientSoftware"));
            Assert.True(SystemDiagnoser.IsAvTunProxyRunning());
            Assert.True(SystemDiagnoser.IsPort8084Healthy());
            Assert.True(SystemDiagnoser.IsPacEnabled());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings))
            {
                Assert.Equal("http://127.0.0.1:10224/proxy.pac", key.GetValue("AutoConfigURL"));
            }
            foreach (string dom in new string[] { "vat.gov.by", "ssf.gov.by", "nalog.gov.by", "e-pasluga.by" })
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings + @"\ZoneMap\Domains\" + dom))
                {
                    Assert.Equal(2, key.GetValue("https"));
                }
            }
            Assert.Equal(new string[] { "127.0.0.1 localhost", "::1 ip6-localhost" }, File.ReadAllLines(HostsPath));
        }
    }
}
