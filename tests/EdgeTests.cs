using System;
using System.IO;
using GovPortalsApp;
using Microsoft.Win32;
using Xunit;

namespace GovPortalsApp.Tests
{
    public class EdgeTests
    {
        [Fact]
        public void VatGoesToIEModeThroughSiteListPolicyAndPreferences()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string prefsPath = Path.Combine(appData, @"Microsoft\Edge\User Data\Default\Preferences");
            Directory.CreateDirectory(appData);
            File.WriteAllText(prefsPath, "{\"dual_engine\":{\"ie_to_edge\":true},\"profile\":{}}");

            EdgeHelper.EnsureVatInEdgeIEMode();

            Assert.True(EdgeHelper.IsVatConfigured());
            string xmlPath = Path.Combine(appData, "Buhly", "ie_site_list.xml");
            Assert.Contains("<site url=\"vat.gov.by\">", File.ReadAllText(xmlPath));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Edge"))
            {
                Assert.Equal(1, key.GetValue("InternetExplorerIntegrationLevel"));
                Assert.Equal(xmlPath, key.GetValue("InternetExplorerIntegrationSiteList"));
            }
            string prefs = File.ReadAllText(prefsPath);
            Assert.Contains("\"dual_engine\":{\"user_list_data_1\":{\"http://vat.gov.by/mainPage/\":", prefs);
            Assert.Contains("\"https://vat.gov.by/eInvoice/\":{\"date_added\"", prefs);
            Assert.Contains("\"consumer_mode\":{\"enabled_state\":1}", prefs);
            Assert.DoesNotContain(",}", prefs);

            File.WriteAllText(prefsPath, "{\"dual_engine\":{\"user_list_data_1\":{}}}");
            EdgeHelper.EnsureVatInEdgeIEMode();
            Assert.DoesNotContain(",}", File.ReadAllText(prefsPath));
        }
    }
}
