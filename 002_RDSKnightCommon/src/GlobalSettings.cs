namespace RDS_Knight_Common
{
    using System;
    using System.IO;
    using System.Text;
    using IniParser;
    using IniParser.Model;
    using IniParser.Parser;

    /// <summary>
    /// The settings shared by every user, read from GlobalSettings.ini in the current folder over
    /// the defaults below.
    /// </summary>
    public class GlobalSettings
    {
        private const string FilePath = "GlobalSettings.ini";

        private const string IniDefault = @"[HomelandAccessProtection]
Enabled=no
WatchedProcesses=
AuthorizedCountries=

[Whitelist]
Users=
";

        public IniData Values;

        public static GlobalSettings Load()
        {
            var settings = new GlobalSettings()
            {
                Values = new IniDataParser().Parse(IniDefault)
            };
            if (File.Exists(FilePath))
            {
                settings.Values.Merge(new FileIniDataParser().ReadFile(FilePath, Encoding.UTF8));
            }
            return settings;
        }

        /// <summary>
        /// True when the name is one of Whitelist/Users (names separated by ';'), without case.
        /// </summary>
        public static bool IsUserWhitelisted(string username)
        {
            foreach (string user in Load().Values["Whitelist"]["Users"].Split(';'))
            {
                if (string.Equals(user.Trim(), username, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
