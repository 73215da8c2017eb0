/*
 * Stores RDPDefender's lockout limits and IP whitelist under one machine-wide registry key, using
 * static properties that read on every get and write on every set. Nothing is cached, so a missing
 * key or value falls back to built-in defaults each time.
 */
namespace RDS_Knight_Common
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    public class RDPDefenderSettings
    {
        public const string ServiceName = "RDPDefender";

        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\RDPDefender";

        public static int MaximumFailedLogonAttempts
        {
            get {
                int maximumFailedLogonAttempts = 10;
                // Registry.GetValue returns the supplied default when the value name is missing,
                // and null when the key itself is absent, so both cases end with 10.
                object registryMaxLogonAttempts = Registry.GetValue(RegistryKey, "MaximumFailedLogonAttempts", maximumFailedLogonAttempts);
                if (registryMaxLogonAttempts != null)
                    return (int)registryMaxLogonAttempts;
                return maximumFailedLogonAttempts;
            }
            set {
                Registry.SetValue(RegistryKey, "MaximumFailedLogonAttempts", value);
            }
        }

        public static int ResetFailuresCountersAfter
        {
            get {
                int resetFailuresCountersAfter = 2;
                // Same fallback as above, giving 2 when the key or value is missing.
                object registryResetFailuresCountersAfter = Registry.GetValue(RegistryKey, "ResetFailuresCountersAfter", resetFailuresCountersAfter);
                if (registryResetFailuresCountersAfter != null)
                    return (int)registryResetFailuresCountersAfter;
                return resetFailuresCountersAfter;
            }
            set {
                Registry.SetValue(RegistryKey, "ResetFailuresCountersAfter", value);
            }
        }

        public static List<IPAddressRange> IPWhitelist
        {
            get
            {
                string ipWhitelistStr = "127.0.0.1,";
                string rawWhitelist = ipWhitelistStr; // in case it cannot be read from the registry

                object registryIpWhitelistStr = Registry.GetValue(RegistryKey, "IPWhitelist", ipWhitelistStr);
                if (registryIpWhitelistStr != null)
                    rawWhitelist = (string)registryIpWhitelistStr;

                List<IPAddressRange> ipWhitelist = new List<IPAddressRange>();

                foreach (string ip in rawWhitelist.Split(','))
                {
                    // Empty pieces from trailing or doubled commas are dropped, so "a,,b" passes
                    // only "a" and "b" to Parse.
                    if(!string.IsNullOrEmpty(ip))
                    {
                        ipWhitelist.Add(IPAddressRange.Parse(ip));
                    }
                }

                return ipWhitelist;
            }
            set
            {
                List<string> ipWhitelist = new List<string>();

                foreach(IPAddressRange ip in value)
                {
                    ipWhitelist.Add(ip.ToString());
                }

                // The joined string has no trailing comma. An empty list stores "", which the
                // getter reads back as an empty list, not the default.
                Registry.SetValue(RegistryKey, "IPWhitelist", string.Join(",", ipWhitelist.ToArray()));
            }
        }
    }
}
