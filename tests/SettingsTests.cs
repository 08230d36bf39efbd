/*
 * Tests the settings helpers against the config file that each Web.Begin copies afresh, and
 * registry-backed values. A read with a default writes that default back, so the order of steps
 * inside each test matters.
 */
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Priveren.Web.Common;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    public class SettingsTests
    {
        private static string ConfigText()
        {
            return File.ReadAllText(Path.Combine(Web.App, "IClient.config"));
        }

        [Fact]
        public void GetSaveDeleteSettingWorkOnIClientConfig()
        {
            Web.Begin();
            // A stored value wins over the supplied default.
            Assert.Equal("10", AppSettings.GetSetting("UserFoldersCacheTime", "99"));

            // A missing key gives the default and writes it back to the file.
            Assert.Equal("", AppSettings.GetSetting("Theme"));
            // The first read returned an empty string and stored nothing, so this read takes the
            // default and persists it.
            Assert.Equal("blue", AppSettings.GetSetting("Theme", "blue"));
            Assert.Contains("key=\"Theme\" value=\"blue\"", ConfigText());

            AppSettings.SaveSetting("Theme", "green");
            Assert.Equal("green", AppSettings.GetSetting("Theme"));

            AppSettings.DeleteSetting("Theme");
            // Deleting removes the whole entry, key and value.
            Assert.DoesNotContain("Theme", ConfigText());
            Assert.Equal("10", AppSettings.GetSetting("UserFoldersCacheTime"));
        }

        [Fact]
        public void UnreadableConfigThrowsCustomExceptionAndTheDefaultIsUsed()
        {
            Web.Begin();
            // An unclosed element makes the file unreadable; the next Begin restores it.
            File.WriteAllText(Path.Combine(Web.App, "IClient.config"), "<appSettings>");
            Assert.Throws<CustomException>(() => AppSettings.GetSetting("SmtpServer"));
            Assert.Equal("mail.example.com", AppSettings.GetSetting("SmtpServer", "mail.example.com"));
        }

        [Fact]
        public void RegValueDefaultIsWrittenBack()
        {
            const string key = "SOFTWARE\\Priveren\\Tests";
            // Passing false means a missing key does not throw, so the test starts and ends clean.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);

            string value = null;
            // A missing value returns false and sets the out value to an empty string.
            Assert.False(RegSettings.GetRegValue(key, "Name", ref value));
            Assert.Equal("", value);

            Assert.True(RegSettings.GetRegValue(key, "Name", ref value, "fallback"));
            Assert.Equal("fallback", value);
            Assert.True(RegSettings.GetRegValue(key, "Name", ref value));
            Assert.Equal("fallback", value);

            int port = 0;
            // The int overload also writes its default back, so the next read finds 2525.
            Assert.True(RegSettings.GetRegValue(key, "Port", ref port, 2525));
            Assert.True(RegSettings.GetRegValue(key, "Port", ref port));
            Assert.Equal(2525, port);
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }
    }
}
