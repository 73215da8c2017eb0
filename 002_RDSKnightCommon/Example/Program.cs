using System;
using System.Collections.Generic;
using RDS_Knight_Common;
using RDS_Knight_Common.GeoIP;

namespace Example
{
    /// <summary>
    /// Shows the library at work. The registry values it writes go to Mono's registry files (or
    /// to the Windows registry), in HKEY_USERS\S-1-5-21-0-0-0-1001 and HKEY_LOCAL_MACHINE.
    /// Usage: Example.exe [kiosk|secured|windows]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            SecurityModeBase mode = SecurityMode.BaseFromName(args.Length > 0 ? args[0] : "kiosk");
            Console.WriteLine("Security mode: " + SecurityMode.BaseToString(mode));
            foreach (var rule in SecurityMode.GetAllCustomizableRules())
            {
                Console.WriteLine("  " + rule.Name + ": " + rule.Title);
            }
            bool changed = SecurityMode.Load(mode).ApplyToUser("S-1-5-21-0-0-0-1001", UserSettings.GetDefaultData()["SecurityMode"]);
            Console.WriteLine("Applied to S-1-5-21-0-0-0-1001, registry changed: " + changed);

            string devices = Device.GetSettingsValueFromDevicesList(new List<Device>() { new Device() { Name = "pc-01" }, new Device() { Name = "Laptop" } });
            Console.WriteLine("Devices written: " + devices + ", read back: " + string.Join(", ", Device.GetDevicesListFromSettingsValue(devices)));
            var applications = SecurityMode.GetApplicationsListFromSettingsValue(typeof(Program).Assembly.Location + "|/missing/app.exe");
            Console.WriteLine("Applications kept: " + SecurityMode.GetSettingsValueFromApplicationsList(applications));
            foreach (char disk in "ACDZ")
            {
                Console.WriteLine("Disk " + disk + ": flag " + SecurityMode.GetDiskFlag(disk) + ", selected in 12: " + SecurityMode.IsDiskSelected(disk, "12"));
            }
            Console.WriteLine("secured is more permissive than kiosk: " + SecurityMode.IsMorePermissive("secured", "kiosk"));

            Console.WriteLine("Country FR: " + Country.GetByCode("FR") + " (one of " + Country.GetAll().Count + ")");
            Console.WriteLine("RDP port: " + RDP.GetRDPPort());

            RDPDefenderSettings.MaximumFailedLogonAttempts = 5;
            RDPDefenderSettings.ResetFailuresCountersAfter = 3;
            RDPDefenderSettings.IPWhitelist = new List<IPAddressRange>() { IPAddressRange.Parse("127.0.0.1"), IPAddressRange.Parse("192.168.1.0/24") };
            Console.WriteLine("RDP Defender: " + RDPDefenderSettings.MaximumFailedLogonAttempts + " failed logons, reset after "
                + RDPDefenderSettings.ResetFailuresCountersAfter + ", whitelist " + string.Join(", ", RDPDefenderSettings.IPWhitelist));
        }
    }
}
