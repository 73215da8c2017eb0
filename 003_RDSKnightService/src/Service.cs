using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using log4net;
using log4net.Config;
using RDS_Knight_Common;
using RDS_Knight_Common.GeoIP;

namespace RDS_Knight_Service
{
    /// <summary>
    /// Windows service entry object. Reacts to session logons, three custom control codes and a
    /// periodic licence refresh. Most logic runs inside OnSessionChange, so each handler must
    /// return quickly.
    /// </summary>
    class Service : ServiceRunner
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////

        private static readonly ILog log = LogManager.GetLogger("Service");

        private ushort PortRDP;
        private LookupService GeoIP;
        /// <summary>
        /// Zero means the local server for WTS calls.
        /// </summary>
        private static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        /// <summary>
        /// Replaced wholesale on each refresh rather than mutated, so a reader sees either the old
        /// or the new object.
        /// </summary>
        private License License;
        private Timer Timer;

        /////////////////////////////////////////////////////////////////////////////////////////////////

        public Service()
            : base()
        {
            this.ServiceName = "RDS-Knight";
            this.CanHandleSessionChangeEvent = true;
        }

        static void Main(string[] args)
        {
            // A Windows service starts in System32, while every file it reads is relative to its
            // own folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            ServiceRunner.Startup(args, new Service(), true);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(
                System.IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out System.IntPtr ppBuffer, out int pBytesReturned);

        /////////////////////////////////////////////////////////////////////////////////////////////////

        [DllImport("WtsApi32.dll")]
        private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pointer);

        /////////////////////////////////////////////////////////////////////////////////////////////////

        private void RefreshLicense()
        {
            // Called from the timer thread and from OnCustomCommand. It only swaps the reference,
            // so no lock is taken.
            this.License = License.Load();
        }

        /// <summary>
        /// Matches the TimerCallback signature. The state argument is ignored.
        /// </summary>
        private void CallbackRefreshLicense(object state)
        {
            this.RefreshLicense();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        protected override void OnStart(string[] args)
        {
            // The base call comes first so the service is set up before any logging or timer work.
            base.OnStart(args);

            /////////////

            XmlConfigurator.ConfigureAndWatch(new FileInfo(
                AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));

            // The separator lines bracket each run in a shared log file, with a matching pair in
            // OnStop.
            log.Info("==============================");
            log.Info("Service is starting...");

            /////////////

            this.CallbackRefreshLicense(null);
            // The first tick comes after 420000 ms (7 min), then one every 4620000 ms (77 min).
            // The timer is kept in a field so it stays referenced.
            this.Timer = new Timer(CallbackRefreshLicense, null, 420000, 4620000); // 7min to refresh license

            /////////////

            if (File.Exists("GeoIP.dat"))
            {
                // The database is held in memory. When the file is absent GeoIP stays null and the
                // country check at logon is skipped.
                this.GeoIP = new LookupService("GeoIP.dat", LookupService.GEOIP_MEMORY_CACHE);
                log.Debug("LookupService initialized!");
            }
            else
            {
                log.Warn("LookupService could not be initialized because of a missing file!");
            }

            /////////////

            this.PortRDP = RDP.GetRDPPort();
            log.Debug("RDP Port is [" + this.PortRDP + "]");
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        protected override void OnStop()
        {
            log.Info("Service is stopping...");
            log.Info("==============================");

            // ******** DO NOT DISPOSE THE TIMER *******

            base.OnStop();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        protected override void OnCustomCommand(int command)
        {
            // The service control manager only passes user codes from 128 to 255. Any other value
            // reaching here is ignored silently.
            switch (command)
            {
                case 234: // ACTIVATING => LICENSE & SETTINGS, REFRESH VALUES

                    log.Info(">>> ACTIVATING <<<");
                    this.RefreshLicense();

                    break;

                case 235: // ROLLING BACK => LICENSE & SETTINGS, REFRESH VALUES

                    log.Info(">>> ROLLING BACK <<<");
                    this.RefreshLicense();

                    break;

                // This path ends by stopping the service, so no further logons are handled after
                // cleaning.
                case 236: // CLEANING => RESET FROM ALL USERS' REGISTRIES

                    log.Info(">>> CLEANING <<<");
                    this.ResetAllUsersRegistriesAndStop();

                    break;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        protected override void OnSessionChange(SessionChangeDescription sessionEvent)
        {
            // Only SessionLogon is handled. Unlock, reconnect and logoff events fall through with
            // no action.
            switch (sessionEvent.Reason)
            {
                case SessionChangeReason.SessionLogon:

                    // Retrieving username
                    string username = Service.GetUsernameBySessionId(sessionEvent.SessionId);

                    // Retrieving user's SID
                    string usersid = Service.GetSidByUsername(username);

                    // If the WTS lookup failed, username is "SYSTEM" and the SID is resolved for
                    // that account.
                    log.Debug("SessionLogon [" + username + "] (SID [" + usersid + "])");

                    // is whitelisted
                    bool isWhitelisted = GlobalSettings.IsUserWhitelisted(username);

                    log.Debug("IsWhitelisted [" + isWhitelisted + "]");
                    log.Debug("IsSecurityEssentialsEdition [" + this.License.IsSecurityEssentialsEdition + "]");

                    // user settings
                    // only load the given user's custom settings or else the default settings! (To get user's winlogon defaults!)
                    UserSettings settingsBase = (this.License.IsSecurityEssentialsEdition)
                         ? UserSettings.LoadFor(UserOrGroup.GetForSecurityEssentialsEdition())
                         : UserSettings.LoadForUser(username);
                    // user settings with group inheritance's priority rules applied
                    UserSettings settings = settingsBase;

                    // apply inheritance rules (!!! Ca oblige à save in the User's Reg from UserPostpone() !!!)
                    // load effective custom settings (including group restrictions) or else the default settings! (To get user's winlogon defaults!)
                    if ((this.License.IsValid) && (!isWhitelisted) && (!this.License.IsSecurityEssentialsEdition))
                    {
                        settings = UserSettings.LoadEffectiveSettingsForUser(username);
                    }

                    /////////////////////////////
                    // SECURITY MODE MANAGEMENT
                    bool secModeHasChangedSomething = false;
                    // Stays true unless a custom mode is taken from settings. It also decides
                    // below whether the trial popup can show.
                    bool defaultSecModeFromLogon = true;

                    if (!this.License.IsSecurityEssentialsEdition)
                    {
                        SecurityModeBase newSecMode = SecurityModeBase.secured;

                        // NAME
                        if ((!isWhitelisted) && this.License.IsValid
                            && settings.Values["SecurityMode"]["Enabled"] == "yes")
                        {
                            defaultSecModeFromLogon = false;
                            newSecMode = SecurityMode.BaseFromName(settings.Values["SecurityMode"]["Name"]);
                        }

                        // Whitelisted users, invalid licences and disabled custom modes all fall
                        // back to secured with the default "SecurityMode" values.
                        if (defaultSecModeFromLogon)
                        {
                            newSecMode = SecurityModeBase.secured;
                            // use default data for the "SecurityMode" category
                            settings.Values["SecurityMode"].Merge(UserSettings.GetDefaultData()["SecurityMode"]);
                        }

                        log.Debug("SecurityMode [" + SecurityMode.BaseToName(newSecMode) + "]");

                        SecurityMode secMode = SecurityMode.Load(newSecMode);

                        if (secMode != null)
                        {
                            // The return value says whether the mode changed any registry value. It
                            // is passed on so the session helper refreshes Explorer.
                            secModeHasChangedSomething = secMode.ApplyToUser(usersid, settings.Values["SecurityMode"]);
                            log.Debug("SecurityMode applied!");

                            if (secModeHasChangedSomething)
                            {
                                log.Info("User " + username + " forced to Security Mode '" + newSecMode + "'"
                                    + (defaultSecModeFromLogon ? " (default no custom)" : "") + ".");
                            }
                        }
                    }
                    // END SECURITY MODE
                    /////////////////////////////

                    // after security mode has been applied
                    bool mustDisplayTrialPopup = false;
                    int gracePeriodRemainingDays = 0;

                    // The popup flag can only be set for whitelisted users or users with a custom
                    // mode. Trial licences pass their remaining days. An invalid licence that
                    // still has its file passes -1, which the helper receives as "invalid".
                    if (isWhitelisted || !defaultSecModeFromLogon)
                    {
                        if ((this.License.IsValid) && (this.License.Type == LicenseType.Trial))
                        {
                            mustDisplayTrialPopup = true;
                            gracePeriodRemainingDays = this.License.RemainingDays;
                        }
                        else if ((!this.License.IsValid) && (File.Exists("license.lic")))
                        {
                            mustDisplayTrialPopup = true;
                            gracePeriodRemainingDays = -1;
                        }
                    }

                    ///////////////////////////

                    RunRDSKnightSessionProgram(sessionEvent.SessionId, secModeHasChangedSomething, mustDisplayTrialPopup, gracePeriodRemainingDays);

                    ////////////////////////////////////////////////////////////////////
                    // POINT OF NO RETURN
                    ////////////////////////////////////////////////////////////////////

                    bool mustLogOffUser = false;

                    // device name restriction handling
                    if ((this.License.IsValid) && (!this.License.IsSecurityEssentialsEdition))
                    {
                        // Upper-cased so that client names are compared in one case. An empty name
                        // is used when the WTS query fails.
                        string devicename = Service.GetClientnameBySessionId(sessionEvent.SessionId).ToUpper();

                        Device workingStation = new Device()
                        {
                            Name = devicename
                        };

                        List<Device> devices = Device.GetDevicesListFromSettingsValue(
                            settingsBase.Values["DeviceRestriction"]["Name"]);

                        // When enforcement is off, the list is grown instead. Each new client name
                        // is appended and saved, so later enabling the restriction allows every
                        // station already seen.
                        if (settingsBase.Values["DeviceRestriction"]["Enabled"] == "yes")
                        {
                            if ((!isWhitelisted) && (!devices.Contains(workingStation)))
                            {
                                log.Debug("Must be logged of because of device name [" + workingStation.Name + "]");
                                mustLogOffUser = true;
                            }
                        }
                        else
                        {
                            // otherwise collect connexions from user's stations
                            if (!devices.Contains(workingStation))
                            {
                                devices.Add(workingStation);

                                settingsBase.Values["DeviceRestriction"]["Name"] =
                                    Device.GetSettingsValueFromDevicesList(devices);

                                settingsBase.Save();
                            }
                        }
                    }

                    // working hours restriction handling
                    if ((this.License.IsValid) && (!mustLogOffUser) && (!isWhitelisted)
                        && settings.Values["WorkingHoursRestrictions"]["Enabled"] == "yes")
                    {
                        bool isInWorkingHours = false;

                        DateTime now = DateTime.Now;

                        // Keys are three-letter English day names, independent of the machine's
                        // culture.
                        string dayname = "";
                        switch (now.DayOfWeek)
                        {
                            case DayOfWeek.Monday: dayname = "Mon"; break;
                            case DayOfWeek.Tuesday: dayname = "Tue"; break;
                            case DayOfWeek.Wednesday: dayname = "Wed"; break;
                            case DayOfWeek.Thursday: dayname = "Thu"; break;
                            case DayOfWeek.Friday: dayname = "Fri"; break;
                            case DayOfWeek.Saturday: dayname = "Sat"; break;
                            case DayOfWeek.Sunday: dayname = "Sun"; break;
                        }
                        string workinghours = settings.Values["WorkingHoursRestrictions"][dayname];

                        // An empty, missing or "none" entry leaves the flag false, so the user is
                        // logged off on that day.
                        if ((workinghours != null) && (workinghours != "") && (workinghours != "none"))
                        {
                            string[] split = workinghours.Split('-');
                            TimeSpan begin;
                            TimeSpan end;

                            // Only hours and minutes are compared, and both ends are inclusive.
                            // For "08:00-18:00", 18:00 stays allowed and 18:01 logs off. A range
                            // like "22:00-06:00" never matches and always logs off.
                            if ((split.Length == 2) && (TimeSpan.TryParse(split[0], out begin)) && (TimeSpan.TryParse(split[1], out end)))
                            {
                                if (((now.Hour > begin.Hours)
                                    || ((now.Hour == begin.Hours) && (now.Minute >= begin.Minutes)))
                                    && ((now.Hour < end.Hours) || ((now.Hour == end.Hours) && (now.Minute <= end.Minutes))))
                                {
                                    isInWorkingHours = true;
                                }
                            }
                        }

                        if (isInWorkingHours == false)
                        {
                            log.Debug("Must be logged of because of working hours [" + workinghours + "]");
                            mustLogOffUser = true;
                        }
                    }

                    // if logoff => DO NOT BLOCK INCOMING RDP TO PREVENT USER OF TRYING OTHER CREDENTIALS
                    if (mustLogOffUser && (!isWhitelisted))
                    {
                        // bWait is false, so the call returns without waiting for the session to
                        // close.
                        WTSLogoffSession(WTS_CURRENT_SERVER_HANDLE, sessionEvent.SessionId, false);
                        log.Info("User " + username + " forced to logoff.");
                    }

                    // Country blocking runs whether or not the user was logged off.
                    if (this.License.IsValid)
                    {
                        GlobalSettings globalSettings = GlobalSettings.Load();

                        // blocking incoming connections from outside homeland
                        if (globalSettings.Values["HomelandAccessProtection"]["Enabled"] == "yes")
                        {
                            List<string> WatchedProcesses =
                                new List<string>(globalSettings.Values["HomelandAccessProtection"]["WatchedProcesses"].Split(';'));

                            List<string> AllowedCountryCodes =
                                new List<string>(globalSettings.Values["HomelandAccessProtection"]["AuthorizedCountries"].Split(';'));

                            if ((AllowedCountryCodes.Count > 0) && (this.GeoIP != null))
                            {
                                //Check et blockIncoming is made BACKGROUND_MODE, because the service has 30s to respond or fails
                                // on husted machines, so the if is very quick (20-200 ms only) but the actual blocking can (rarely) be extra-long (25s+)
                                ThreadPool.QueueUserWorkItem(delegate(object d)
                                {
                                    Homeland.CheckTCPConnectionAndBlockIncomingOnesFrom(AllowedCountryCodes, this.GeoIP, this.PortRDP,
                                        WatchedProcesses, null, true);

                                    return;
                                });
                            }
                        }
                    }
                    break;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        private void ResetAllUsersRegistriesAndStop()
        {
            log.Info("Starting to clean.");

            // RESETTING USER'S REGISTRIES
            RegistryUserHive.ResetAllUsersRegistries(log);

            log.Info("Cleanning done, stopping service.");

            this.Stop();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        private static bool IsAdmin(string username)
        {
            bool isAdmin = false;
            // For example, "BUILTIN\Administrators" becomes "<machine>\Administrators" so it can
            // match group names in machine form.
            string adminsString =
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                .Translate(typeof(NTAccount))
                .Value.Replace("BUILTIN", Environment.MachineName);
            string domainAdminString = null;

            if (UserOrGroup.IsInDomain())
            {
                // retrieving domain object SID and resolving domain admins SID
                using (Domain domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain,
                    UserOrGroup.GetDomainName())))
                {
                    using (DirectoryEntry domainDirEntry = domain.GetDirectoryEntry())
                    {
                        // The domain SID is needed because the Domain Admins SID is built from it
                        // plus a well-known suffix.
                        SecurityIdentifier domainSid = new SecurityIdentifier((byte[])domainDirEntry.Properties["objectSid"].Value, 0);
                        domainAdminString = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid)
                            .Translate(typeof(NTAccount))
                            .Value;
                    }
                }
            }

            // check if user is admin
            string groups = "";
            foreach (string group in Groups.GetGroupsOf(username))
            {
                // The group list string is built only when debug logging would print it.
                if (log.IsDebugEnabled)
                {
                    groups += group + " ; ";
                }

                // can be BUILTIN or MACHINE
                if ((group == adminsString)
                    || ((!string.IsNullOrEmpty(domainAdminString)) && (group == domainAdminString)))
                {
                    isAdmin = true;
                }
            }
            log.Debug(username + "'s groups: " + groups);

            return isAdmin;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        private static void RunRDSKnightSessionProgram(int sessionId,
            bool mustRefreshExplorer, bool mustDisplayTrialPopup, int remainingTrialDays)
        {
            // Argument format is "<refresh> <popup>": "no no", "yes yes 12", or "no invalid".
            string args = (mustRefreshExplorer ? "yes" : "no") + " ";
            if (mustDisplayTrialPopup)
            {
                if (remainingTrialDays < 0) { args += "invalid"; }
                else { args += "yes " + remainingTrialDays; }
            }
            else
            {
                args += "no";
            }

            log.Debug("Running Session Handler [" + args + "]");

            ProcessStarter program = new ProcessStarter(
                sessionId,
                "RDS-Knight-Session.exe",
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RDS-Knight-Session.exe"),
                args
            );
            program.Run();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        public static string GetClientnameBySessionId(int sessionId)
        {
            IntPtr buffer;
            int strLen;
            string clientname = "";

            // strLen is a byte count including the terminator, so a value of 1 is an empty name
            // and is treated as a failure.
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE,
                sessionId, WtsInfoClass.WTSClientName, out buffer, out strLen) && strLen > 1)
            {
                clientname = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
            }

            return clientname;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        public static string GetUsernameBySessionId(int sessionId)
        {
            IntPtr buffer;
            int strLen;
            // Returned unchanged when the session has no user name, for example a session with
            // nobody logged on.
            string username = "SYSTEM";

            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE,
                sessionId, WtsInfoClass.WTSUserName, out buffer, out strLen) && strLen > 1)
            {
                username = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);

                // if process not running under SYSTEM
                if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE,
                    sessionId, WtsInfoClass.WTSDomainName, out buffer, out strLen) && strLen > 1)
                {
                    username = Marshal.PtrToStringAnsi(buffer) + "\\" + username;
                    WTSFreeMemory(buffer);
                }
            }

            return username;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        public static string GetSidByUsername(string username)
        {
            // Throws IdentityNotMappedException if the name cannot be resolved.
            return new NTAccount(username).Translate(typeof(SecurityIdentifier)).ToString();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////
    }

    /// <summary>
    /// Member order fixes the numeric values passed to WTSQuerySessionInformation, so entries must
    /// not be reordered or removed.
    /// </summary>
    public enum WtsInfoClass
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSClientInfo,
        WTSSessionInfo
    }
}
