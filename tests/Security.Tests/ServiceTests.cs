using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using RDS_Knight_Common;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests
{
    /// <summary>
    /// The service, with a session whose user Mono maps (NT AUTHORITY\LOCAL SERVICE, S-1-5-19).
    /// </summary>
    public class ServiceTests
    {
        private const string Sid = "S-1-5-19";
        private const string UserFile = @"UserSettings/NT AUTHORITY__LOCAL SERVICE.ini";

        private readonly ServiceHost service = new ServiceHost();

        public ServiceTests()
        {
            Enter(@"account:NT AUTHORITY:LOCAL SERVICE:::G\One,G\Two,G\Three",
                "session:1:LOCAL SERVICE:NT AUTHORITY:pc-01");
            Directory.CreateDirectory("UserSettings");
        }

        private static object SecurityModeValue
        {
            get { return GetUserValue(Sid, @"Explorer\Advanced", "ClassicViewState"); }
        }

        [Fact]
        public void Service_StartsAndStopsUnderMonoService()
        {
            string log = Path.Combine(Output, "logs", "service.log");
            File.Delete(log);
            WriteGeoIP(Path.Combine(Output, "GeoIP.dat"), 56);
            SetMachineValue(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "PortNumber", 3392);
            try
            {
                Run("mono-service", "-l:\"" + Path.GetFullPath("service.lock") + "\" \"-d:" + Output + "\" Service.exe");
                for (int wait = 0; wait < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("RDP Port")); wait++)
                {
                    Thread.Sleep(100);
                }
                Run("kill", File.ReadAllText("service.lock").Trim());
                for (int wait = 0; wait < 100 && !File.ReadAllText(log).Contains("stopping"); wait++)
                {
                    Thread.Sleep(100);
                }

                string text = File.ReadAllText(log);
                Assert.Contains("Service is starting...", text);
                Assert.Contains("Licence valid [False]", text);
                Assert.Contains("LookupService initialized!", text);
                Assert.Contains("RDP Port is [3392]", text);
                Assert.Contains("Service is stopping...", text);
            }
            finally
            {
                File.Delete(Path.Combine(Output, "GeoIP.dat"));
            }
        }

        [Fact]
        public void Logon_AppliesTheSecuredModeAndStartsTheSessionProgram()
        {
            File.WriteAllText(UserFile, "[SecurityMode]\nEnabled=yes\nName=kiosk\n");
            service.Start();
            service.Logon(1);

            Assert.Equal(1, SecurityModeValue);
            Assert.Contains("start 1 \"" + Path.Combine(Output, "RDS-Knight-Session.exe") + "\" ", StandInLog);
            Assert.DoesNotContain("invalid", StandInLog);
            Assert.DoesNotContain("logoff", StandInLog);
        }

        [Fact]
        public void Logon_OfAWhitelistedUserWithARefusedLicenceShowsItInvalid()
        {
            File.WriteAllText("license.lic", "Full\nEssentials\n2099-12-31\nABCD-EFGH\n");
            File.WriteAllText("GlobalSettings.ini", "[Whitelist]\nUsers=someone;nt authority\\local service\n");
            service.Start();
            service.Logon(1);

            Assert.EndsWith("\" no invalid\n", StandInLog);
        }

        [Fact]
        public void License_IsRefusedWithOrWithoutAFile()
        {
            License license = License.Load();
            Assert.False(license.IsValid);
            Assert.False(license.IsSecurityEssentialsEdition);

            File.WriteAllText("license.lic", "Full\nEssentials\n2099-12-31\nABCD-EFGH\n");
            license = License.Load();
            Assert.False(license.IsValid);
            Assert.True(license.IsSecurityEssentialsEdition);
            Assert.Equal(LicenseType.Full, license.Type);
            Assert.True(license.RemainingDays > 0);
        }

        [Fact]
        public void Commands_RefreshTheLicenceOrResetEveryHiveAndStop()
        {
            service.Start();
            service.Logon(1);
            object license = service["License"];
            service.Command(234);
            Assert.NotSame(license, service["License"]);
            license = service["License"];
            service.Command(235);
            Assert.NotSame(license, service["License"]);

            service.Command(236);
            Assert.Equal(0, SecurityModeValue);
            Assert.Null(GetUserValue(Sid, @"Policies\System", "DisableCMD"));
        }

        [Fact]
        public void EffectiveSettings_InheritFromGroups()
        {
            File.WriteAllText(@"UserSettings/G__One.ini", "[SecurityMode]\nEnabled=yes\nName=kiosk\n[WorkingHoursRestrictions]\nEnabled=no\nMon=01:00-02:00\n");
            File.WriteAllText(@"UserSettings/G__Two.ini", "[SecurityMode]\nEnabled=yes\nName=windows\nDisksHide=4\n[WorkingHoursRestrictions]\nEnabled=yes\nMon=08:00-09:00\n");
            File.WriteAllText(@"UserSettings/G__Three.ini", "[SecurityMode]\nEnabled=yes\nName=secured\n[WorkingHoursRestrictions]\nEnabled=yes\nMon=10:00-11:00\n");

            UserSettings settings = UserSettings.LoadEffectiveSettingsForUser(@"NT AUTHORITY\LOCAL SERVICE");
            Assert.Equal("windows", settings.Values["SecurityMode"]["Name"]);
            Assert.Equal("4", settings.Values["SecurityMode"]["DisksHide"]);
            Assert.Equal("08:00-09:00", settings.Values["WorkingHoursRestrictions"]["Mon"]);

            File.WriteAllText(UserFile, "[SecurityMode]\nEnabled=yes\nName=kiosk\n");
            settings = UserSettings.LoadEffectiveSettingsForUser(@"NT AUTHORITY\LOCAL SERVICE");
            Assert.Equal("kiosk", settings.Values["SecurityMode"]["Name"]);
            Assert.Equal("0", settings.Values["SecurityMode"]["DisksHide"]);
            Assert.Equal("08:00-09:00", settings.Values["WorkingHoursRestrictions"]["Mon"]);

            settings = UserSettings.LoadEffectiveSettingsForUser(@"NT AUTHORITY\SOMEONE ELSE");
            Assert.Equal("no", settings.Values["SecurityMode"]["Enabled"]);
            Assert.Equal("00:00-23:59", settings.Values["WorkingHoursRestrictions"]["Sun"]);
        }

        [Fact]
        public void Logon_WithAValidLicenceAppliesTheUsersOwnMode()
        {
            File.WriteAllText(UserFile, "[SecurityMode]\nEnabled=yes\nName=kiosk\n");
            service.Start();
            service.GiveValidLicense();
            service.Logon(1);

            Assert.Equal(0, SecurityModeValue);
            Assert.Equal(1, GetUserValue(Sid, "Explorer", "AltTabSettings"));
        }

        [Fact]
        public void DeviceRestriction_CollectsDevicesThenLogsOffAnUnknownOne()
        {
            service.Start();
            service.GiveValidLicense();
            service.Logon(1);
            Assert.Contains("Name = PC-01", File.ReadAllText(UserFile));
            Assert.DoesNotContain("logoff", StandInLog);

            File.WriteAllText(UserFile, "[DeviceRestriction]\nEnabled=yes\nName=PC-01|PC-02\n");
            service.Logon(1);
            Assert.DoesNotContain("logoff", StandInLog);

            File.WriteAllText(UserFile, "[DeviceRestriction]\nEnabled=yes\nName=PC-02\n");
            service.Logon(1);
            Assert.Contains("logoff 1", StandInLog);
        }

        [Fact]
        public void WorkingHours_LogOffOutsideTheWindow()
        {
            string day = DateTime.Now.DayOfWeek.ToString().Substring(0, 3);
            service.Start();
            service.GiveValidLicense();

            File.WriteAllText(UserFile, "[WorkingHoursRestrictions]\nEnabled=yes\n" + day + "=00:00-23:59\n");
            service.Logon(1);
            Assert.DoesNotContain("logoff", StandInLog);

            File.WriteAllText(UserFile, "[WorkingHoursRestrictions]\nEnabled=yes\n" + day + "=" + (DateTime.Now.Hour < 12 ? "13:00-23:59" : "00:00-11:00") + "\n");
            service.Logon(1);
            Assert.Contains("logoff 1", StandInLog);
        }
    }
}
