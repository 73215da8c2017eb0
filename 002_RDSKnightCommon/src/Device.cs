/*
 * Converts a pipe-separated settings string to a list of devices with upper-cased names and back,
 * and gives devices value equality by Name. For example, "pc1||pc2" becomes [PC1, PC2], which
 * turns back into "PC1|PC2".
 */
using System.Collections.Generic;
using System;

namespace RDS_Knight_Common
{
    public class Device
    {
        public string Name = string.Empty;

        public static List<Device> GetDevicesListFromSettingsValue(string value)
        {
            List<Device> devices = new List<Device>();
            // Leading, trailing or doubled pipes leave empty segments, which are skipped below, so
            // "a||b|" yields two devices.
            string[] devices_names = value.Split('|');
            foreach (string devices_name in devices_names)
            {
                if (!String.IsNullOrEmpty(devices_name))
                {
                    devices.Add(new Device() { Name = devices_name.ToUpper() });
                }
            }
            return devices;
        }

        public static string GetSettingsValueFromDevicesList(List<Device> devices)
        {
            // An empty list gives an empty string, which parses back to an empty list.
            if (devices.Count == 0)
            {
                return String.Empty;
            }
            else
            {
                string[] devices_names = new string[devices.Count];
                for (int i = 0; i < devices.Count; i++)
                {
                    // Names are upper-cased here too, so devices not built by the parser serialize
                    // the same way.
                    devices_names[i] = devices[i].Name.ToUpper();
                }
                return String.Join("|", devices_names);
            }
        }

        public override bool Equals(object obj)
        {
            Device device = obj as Device;
            if (device == null)
            {
                return false;
            }
            else
            {
                // Comparison is case-sensitive, so "a" and "A" match only after parsing
                // upper-cases both.
                return (this.Name == device.Name);
            }
        }

        public override int GetHashCode()
        {
            // The hash comes from Name alone, so it agrees with Equals.
            return Name == null ? 0 : Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
