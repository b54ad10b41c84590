using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using GovPortalsApp;
using Xunit;

namespace GovPortalsApp.Tests
{
    // Сертификаты выпускает openssl; токен — заглушка stubs/token (вставлен, пока есть файл ~/.usb-token-inserted)
    public class CertificateTests
    {
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static readonly string TokenMarker = Path.Combine(Home, ".usb-token-inserted");
        private static readonly string RegistryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalrovel", "cert_registry.tsv");
        private static X509Certificate2 company;
        private static X509Certificate2 person;

        public CertificateTests()
        {
            if (company != null) return;
            string dir = Path.Combine(Path.GetTempPath(), "certs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Openssl(dir, "gov", "/O=НЦЭУ/CN=Республиканский удостоверяющий центр ГосСУОК", 3650, null);
            Openssl(dir, "other", "/O=Другой УЦ/CN=Other Root CA", 3650, null);
            company = Openssl(dir, "company", "/O=ООО Ромашка/SN=Иванов/name=Иван Петрович/CN=Иванов Иван Петрович", 100, "gov");
            person = Openssl(dir, "person", "/SN=Петрова/name=Анна/CN=Петрова Анна", 300, "gov");
            X509Certificate2 foreign = Openssl(dir, "foreign", "/O=ООО Чужой/SN=Сидоров/name=Олег/CN=Сидоров Олег", 50, "other");
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(company);
            store.Add(person);
            store.Add(foreign);
            store.Close();
            Directory.Delete(dir, true);
        }

        private static X509Certificate2 Openssl(string dir, string name, string subject, int days, string ca)
        {
            string args = "req -x509 -newkey rsa:2048 -nodes -utf8 -keyout " + name + ".key -out " + name + ".pem -days " + days + " -subj \"" + subject + "\"";
            if (ca != null) args += " -CA " + ca + ".pem -CAkey " + ca + ".key";
            Process p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return new X509Certificate2(Path.Combine(dir, name + ".pem"));
        }

        private static void SetToken(bool inserted)
        {
            if (inserted) File.WriteAllText(TokenMarker, "");
            else File.Delete(TokenMarker);
        }

        [Fact]
        public void InsertedTokenGivesItsGovCertificatesParsed()
        {
            SetToken(true);
            List<CertInfo> certs = SystemDiagnoser.GetConnectedGovCertificates();
            SetToken(false);

            Assert.Equal(2, certs.Count);
            CertInfo c = certs.Find(delegate(CertInfo x) { return x.Thumbprint == company.Thumbprint; });
            Assert.Equal("ООО Ромашка", c.OrgName);
            Assert.Equal("Иванов Иван Петрович", c.PersonName);
            Assert.Equal(company.NotAfter, c.ValidTo);
            Assert.Equal(99, c.DaysRemaining);
            Assert.True(c.IsCompany && c.IsValid && c.IsPhysicallyConnected);

            CertInfo p = certs.Find(delegate(CertInfo x) { return x.Thumbprint == person.Thumbprint; });
            Assert.Equal("Сертификат ГосСУОК", p.OrgName);
            Assert.Equal("Петрова Анна", p.PersonName);
            Assert.Equal(299, p.DaysRemaining);
            Assert.False(p.IsCompany);
        }

        [Fact]
        public void RemovedTokenLeavesCertificatesInRegistryConnectedFirst()
        {
            File.Delete(RegistryFile);
            SetToken(true);
            List<CertInfo> seen = CertRegistryManager.MergeAndGetAll(SystemDiagnoser.GetConnectedGovCertificates());
            SetToken(false);
            Assert.Equal(2, seen.Count);

            Assert.Empty(SystemDiagnoser.GetConnectedGovCertificates());
            List<CertInfo> all = CertRegistryManager.MergeAndGetAll(SystemDiagnoser.GetConnectedGovCertificates());
            Assert.Equal(new string[] { company.Thumbprint, person.Thumbprint }, all.ConvertAll(delegate(CertInfo x) { return x.Thumbprint; }).ToArray());
            Assert.False(all[0].IsPhysicallyConnected || all[1].IsPhysicallyConnected);
            Assert.Equal(seen[0].LastSeen, all[0].LastSeen);
            Assert.Equal("Петрова Анна", all[1].PersonName);

            // Подключён только сертификат физлица: он первый, хотя ему осталось больше дней
            List<CertInfo> mixed = CertRegistryManager.MergeAndGetAll(seen.FindAll(delegate(CertInfo x) { return !x.IsCompany; }));
            Assert.Equal(person.Thumbprint, mixed[0].Thumbprint);
            Assert.True(mixed[0].IsPhysicallyConnected);
            Assert.Equal(company.Thumbprint, mixed[1].Thumbprint);
        }

        [Fact]
        public void RegistryReadsBackWhatItSaved()
        {
            DateTime validTo = new DateTime(2031, 5, 17, 12, 30, 0);
            CertRegistryManager.SaveRegistry(new List<CertInfo>
            {
                new CertInfo { Thumbprint = "AB12", OrgName = "ЗАО\t\"Луч\"", PersonName = "Козлов Илья", ValidTo = validTo, IsCompany = true, IsPhysicallyConnected = true, LastSeen = "01.12.2026 09:15" }
            });
            List<CertInfo> loaded = CertRegistryManager.LoadRegistry();

            Assert.Single(loaded);
            CertInfo c = loaded[0];
            Assert.Equal("AB12", c.Thumbprint);
            Assert.Equal("ЗАО \"Луч\"", c.OrgName);
            Assert.Equal("Козлов Илья", c.PersonName);
            Assert.Equal(validTo, c.ValidTo);
            Assert.Equal((validTo - DateTime.Now).Days, c.DaysRemaining);
            Assert.True(c.IsCompany && c.IsValid);
            Assert.False(c.IsPhysicallyConnected);
            Assert.Equal("01.12.2026 09:15", c.LastSeen);
        }
    }
}
