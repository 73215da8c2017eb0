using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using RDS_Knight_Common;
using RDS_Knight_Common.GeoIP;
using RDS_Knight_Common_Code;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests
{
    public class CommonTests
    {
        private const string Sid = "S-1-5-21-7-7-7-1001";

        public CommonTests()
        {
            Enter();
        }

        [Fact]
        public void SecurityMode_AppliesAProfileAndItsRulesToAHive()
        {
            var settings = UserSettings.GetDefaultData()["SecurityMode"];
            settings["DisableTaskManager"] = "yes";
            settings["DisksHide"] = "12";

            Assert.True(SecurityMode.Load(SecurityModeBase.kiosk).ApplyToUser(Sid, settings));
            Assert.Equal(1, GetUserValue(Sid, @"Explorer", "AltTabSettings"));
            Assert.Equal(1, GetUserValue(Sid, @"Policies\System", "DisableTaskMgr"));
            Assert.Equal(12, GetUserValue(Sid, @"Policies\Explorer", "NoDrives"));

            // "xxxx" removes a value: the windows profile and a rule that is off.
            settings["DisableTaskManager"] = "no";
            Assert.True(SecurityMode.Load(SecurityModeBase.windows).ApplyToUser(Sid, settings));
            Assert.Null(GetUserValue(Sid, @"Policies\System", "DisableTaskMgr"));
            Assert.Null(GetUserValue(Sid, @"Policies\System", "DisableCMD"));

            // A profile file replaces the built-in one entirely.
            File.WriteAllText(@"SecurityModes\kiosk.ini", "[Explorer]\nAltTabSettings=7\n");
            SecurityMode.Load(SecurityModeBase.kiosk).ApplyToUser(Sid, settings);
            Assert.Equal(7, GetUserValue(Sid, @"Explorer", "AltTabSettings"));
        }

        [Fact]
        public void SecurityMode_WritesTheFileNamesOfExistingDisallowedApplications()
        {
            var settings = UserSettings.GetDefaultData()["SecurityMode"];
            File.WriteAllText("tool.exe", "");
            File.WriteAllText("other.exe", "");
            settings["DisallowedApplications"] = Path.GetFullPath("other.exe") + "|" + Path.GetFullPath("tool.exe");
            SecurityMode.Load(SecurityModeBase.kiosk).ApplyToUser(Sid, settings);

            // The shorter list clears the second entry of the longer one.
            settings["DisallowedApplications"] = Path.GetFullPath("tool.exe") + "|/missing/other.exe";

            SecurityMode.Load(SecurityModeBase.secured).ApplyToUser(Sid, settings);
            Assert.Equal(1, GetUserValue(Sid, @"Policies\Explorer", "DisallowRun"));
            Assert.Equal("tool.exe", GetUserValue(Sid, @"Policies\Explorer\DisallowRun", "1"));
            Assert.Null(GetUserValue(Sid, @"Policies\Explorer\DisallowRun", "2"));

            Assert.Equal("tool.exe", new App() { Path = @"C:\Tools\tool.exe" }.FileName);
            Assert.Equal("", SecurityMode.GetSettingsValueFromApplicationsList(SecurityMode.GetApplicationsListFromSettingsValue("")));
        }

        [Fact]
        public void Titles_ComeFromTheLanguageOrEnglish()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("Kiosk Mode", SecurityMode.BaseToString(SecurityModeBase.kiosk));
                Assert.Equal("Secured Desktop", SecurityMode.BaseToString(SecurityModeBase.secured));
                Assert.Equal("Windows Mode", SecurityMode.BaseToString(SecurityModeBase.windows));
                Assert.All(SecurityMode.GetAllCustomizableRules(), rule => Assert.False(string.IsNullOrEmpty(rule.Title), rule.Name));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void SecurityMode_NamesAndPermissiveness()
        {
            Assert.Equal(SecurityModeBase.kiosk, SecurityMode.BaseFromName("kiosk"));
            Assert.Equal(SecurityModeBase.secured, SecurityMode.BaseFromName("secured"));
            Assert.Equal(SecurityModeBase.windows, SecurityMode.BaseFromName("Kiosk"));
            Assert.Equal(SecurityModeBase.windows, SecurityMode.BaseFromName(null));
            Assert.Equal("secured", SecurityMode.BaseToName(SecurityModeBase.secured));

            Assert.True(SecurityMode.IsMorePermissive("windows", "kiosk"));
            Assert.True(SecurityMode.IsMorePermissive("secured", "secured"));
            Assert.True(SecurityMode.IsMorePermissive("secured", "kiosk"));
            Assert.False(SecurityMode.IsMorePermissive("secured", "windows"));
            Assert.False(SecurityMode.IsMorePermissive("kiosk", "secured"));
            Assert.False(SecurityMode.IsMorePermissive("other", "kiosk"));
        }

        [Fact]
        public void Settings_DeviceListsAndDiskFlags()
        {
            List<Device> devices = Device.GetDevicesListFromSettingsValue("pc-1||Laptop");
            Assert.Equal(new[] { "PC-1", "LAPTOP" }, devices.ConvertAll(device => device.Name));
            Assert.Contains(new Device() { Name = "LAPTOP" }, devices);
            Assert.Equal("PC-1|LAPTOP", Device.GetSettingsValueFromDevicesList(devices));
            Assert.Empty(Device.GetDevicesListFromSettingsValue(Device.GetSettingsValueFromDevicesList(new List<Device>())));

            Assert.Equal(4 | 8, SecurityMode.GetDiskFlag('C') | SecurityMode.GetDiskFlag('D'));
            Assert.True(SecurityMode.IsDiskSelected('D', "12"));
            Assert.False(SecurityMode.IsDiskSelected('A', "12"));
            Assert.True(SecurityMode.IsDiskSelected('Z', "67108863"));
            Assert.False(SecurityMode.IsDiskSelected('C', "all"));
        }

        [Fact]
        public void Country_IsFoundByItsExactCode()
        {
            Assert.Equal("France", Country.GetByCode("FR").ToString());
            Assert.Null(Country.GetByCode("fr"));
            Assert.Null(Country.GetByCode("EU"));
        }

        [Fact]
        public void RdpPort_IsReadFromTheRegistry()
        {
            const string Key = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
            Registry.SetValue(Key, "PortNumber", 3390, RegistryValueKind.DWord);
            Assert.Equal(3390, RDP.GetRDPPort());
            Registry.SetValue(Key, "PortNumber", "3391");
            Assert.Equal(3389, RDP.GetRDPPort());
        }

        [Fact]
        public void RdpDefenderSettings_HaveDefaultsAndAreWrittenBack()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\RDPDefender", false);
            Assert.Equal(10, RDPDefenderSettings.MaximumFailedLogonAttempts);
            Assert.Equal(2, RDPDefenderSettings.ResetFailuresCountersAfter);
            Assert.Equal(new[] { "127.0.0.1" }, RDPDefenderSettings.IPWhitelist.ConvertAll(range => range.ToString()));

            RDPDefenderSettings.MaximumFailedLogonAttempts = 5;
            RDPDefenderSettings.ResetFailuresCountersAfter = 7;
            RDPDefenderSettings.IPWhitelist = new List<IPAddressRange>()
            {
                IPAddressRange.Parse("10.1.2.3/16"), IPAddressRange.Parse("192.168.0.1 - 192.168.0.9"), IPAddressRange.Parse("::1")
            };
            Assert.Equal(5, RDPDefenderSettings.MaximumFailedLogonAttempts);
            Assert.Equal(7, RDPDefenderSettings.ResetFailuresCountersAfter);
            Assert.Equal(new[] { "10.1.0.0-10.1.255.255", "192.168.0.1-192.168.0.9", "::1" },
                RDPDefenderSettings.IPWhitelist.ConvertAll(range => range.ToString()));

            RDPDefenderSettings.IPWhitelist = new List<IPAddressRange>();
            Assert.Empty(RDPDefenderSettings.IPWhitelist);
        }
    }
}
