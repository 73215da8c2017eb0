namespace RDS_Knight_Common
{
    using System.IO;
    using System.Text;
    using IniParser;
    using IniParser.Model;
    using IniParser.Parser;

    /// <summary>
    /// The settings of one user or group: one INI file in the UserSettings folder, named after it
    /// with '\' replaced by "__", read over GetDefaultData() so that every key is there.
    /// </summary>
    public class UserSettings
    {
        private const string SettingsDirectory = "UserSettings";

        private const string IniDefault = @"[SecurityMode]
Enabled=no
Name=windows
DisksHide=0
DisksDeny=0
DisallowedApplications=

[DeviceRestriction]
Enabled=no
Name=

[WorkingHoursRestrictions]
Enabled=no
Mon=00:00-23:59
Tue=00:00-23:59
Wed=00:00-23:59
Thu=00:00-23:59
Fri=00:00-23:59
Sat=00:00-23:59
Sun=00:00-23:59
";

        public IniData Values;

        private string FilePath;

        public static IniData GetDefaultData()
        {
            IniData data = new IniDataParser().Parse(IniDefault);
            foreach (var rule in SecurityMode.GetAllCustomizableRules())
            {
                data["SecurityMode"][rule.Name] = "no";
            }
            return data;
        }

        public static UserSettings LoadFor(UserOrGroup userOrGroup)
        {
            var settings = new UserSettings()
            {
                FilePath = Path.Combine(SettingsDirectory, userOrGroup.Name.Replace("\\", "__") + ".ini"),
                Values = GetDefaultData()
            };
            if (File.Exists(settings.FilePath))
            {
                settings.Values.Merge(new FileIniDataParser().ReadFile(settings.FilePath, Encoding.UTF8));
            }
            return settings;
        }

        public static UserSettings LoadForUser(string username)
        {
            return LoadFor(new UserOrGroup(username));
        }

        /// <summary>
        /// A category that the user enables is theirs. Otherwise the security mode comes from the
        /// most permissive one among the groups that enable it, and the working hours from the first
        /// group that enables them.
        /// </summary>
        public static UserSettings LoadEffectiveSettingsForUser(string username)
        {
            UserSettings settings = LoadForUser(username);
            bool isSecurityModeSet = settings.Values["SecurityMode"]["Enabled"] == "yes";
            bool isWorkingHoursSet = settings.Values["WorkingHoursRestrictions"]["Enabled"] == "yes";
            string groupSecurityMode = null;

            foreach (string group in Groups.GetGroupsOf(username))
            {
                IniData groupValues = LoadFor(new UserOrGroup(group)).Values;

                if ((!isSecurityModeSet) && groupValues["SecurityMode"]["Enabled"] == "yes"
                    && (groupSecurityMode == null || !SecurityMode.IsMorePermissive(groupSecurityMode, groupValues["SecurityMode"]["Name"])))
                {
                    groupSecurityMode = groupValues["SecurityMode"]["Name"];
                    settings.Values["SecurityMode"].Merge(groupValues["SecurityMode"]);
                }

                if ((!isWorkingHoursSet) && groupValues["WorkingHoursRestrictions"]["Enabled"] == "yes")
                {
                    isWorkingHoursSet = true;
                    settings.Values["WorkingHoursRestrictions"].Merge(groupValues["WorkingHoursRestrictions"]);
                }
            }
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(SettingsDirectory);
            new FileIniDataParser().WriteFile(FilePath, Values, Encoding.UTF8);
        }
    }
}
