namespace RDS_Knight_Common
{
    using System;
    using log4net;
    using Microsoft.Win32;

    public class RegistryUserHive
    {
        /// <summary>
        /// Gives every user hive under HKEY_USERS (the SID keys, not their _Classes keys) the
        /// windows profile with the default SecurityMode values.
        /// </summary>
        public static void ResetAllUsersRegistries(ILog log)
        {
            SecurityMode windows = SecurityMode.Load(SecurityModeBase.windows);
            var defaultSettings = UserSettings.GetDefaultData()["SecurityMode"];

            foreach (string sid in Registry.Users.GetSubKeyNames())
            {
                if (sid.StartsWith("S-", StringComparison.OrdinalIgnoreCase) && !sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        windows.ApplyToUser(sid, defaultSettings);
                        log.Info("Registry of [" + sid + "] reset.");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Registry of [" + sid + "] could not be reset: " + ex.Message);
                    }
                }
            }
        }
    }
}
