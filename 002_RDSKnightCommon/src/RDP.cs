namespace RDS_Knight_Common
{
    using System;
    using System.IO;
    using IniParser;
    using IniParser.Model;
    using IniParser.Parser;
    using Microsoft.Win32;

    public class RDP {
        /*
        name: GetRDPPort
        in: <nothing>
        out: The port number that is being used by the RDP service.
        action: Read the port number from the windows registry.
        */
        public static ushort GetRDPPort() {
            // Fallback port, returned when the WinStation key or its PortNumber value cannot be
            // read.
            ushort port = 3389; // Most common
            
            // OpenSubKey returns null when the key is absent, so a missing WinStation leaves the
            // default port in place.
            RegistryKey rdpRegKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\" + GetWinStationName());
            if (rdpRegKey != null)
            {
                try
                {
                    // The value is stored as a DWORD and comes back boxed as int. Unboxing must
                    // name the exact type, so it goes to int first and then to ushort. A missing
                    // value (null) or a non-DWORD value throws, and the catch keeps the default.
                    port = (ushort)(int)rdpRegKey.GetValue("PortNumber");
                }
                catch
                {
                    // If the key could not be found use the most common as default
                }   
                rdpRegKey.Close();
            }

            return port;
        }

        /// <summary>
        /// Returns "RDP-Tcp" unless the other remote-access product is found, in which case the
        /// station name is taken from the registry instead.
        /// </summary>
        private static string GetWinStationName()
        {
            string defaultWinStationName = "RDP-Tcp";
            string winStationName = defaultWinStationName;
            string tsplusWinStationName = GetTSplusWinStationNameOrNullIfNotInstalled();
            if(!string.IsNullOrEmpty(tsplusWinStationName))
            {
                // If TsPlus is installed, there should be a subkey under WinStations containing the session name that is not Console.
                // TsPlus' session name will not be what we are looking for in this case. Thus, we need to find the right key.
                RegistryKey winStationParentKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations");
                if(winStationParentKey != null)
                {
                    // If more than one subkey passes the filter, the last one in enumeration order
                    // wins.
                    foreach(string winStationKeyName in winStationParentKey.GetSubKeyNames())
                    {
                        // Console and the other product's own session are skipped, so only the
                        // remote desktop listener's station is left.
                        if(winStationKeyName != "Console"
                            && winStationKeyName != tsplusWinStationName)
                        {
                            winStationName = winStationKeyName;
                        }
                    }
                    winStationParentKey.Close();
                }
            }
            return winStationName;
        }

        /// <summary>
        /// Returns null when the key or value is missing. A value that is not a string makes the
        /// cast throw, and the catch also leaves null.
        /// </summary>
        private static string GetTSplusInstallPathOrNullIfNotInstalled()
        {
            string tsplusInstallPath = null;

            RegistryKey installPathKeys = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Digital River");
            if (installPathKeys != null)
            {
                try
                {
                    tsplusInstallPath = (string)installPathKeys.GetValue("installpath");
                }
                catch
                {
                }
                installPathKeys.Close();
            }

            return tsplusInstallPath;
        }

        /// <summary>
        /// Returns the value of "sessionname" in the [Security] section of the product's
        /// AppControl.ini, or null if the install path, the file, the section or the key is
        /// missing.
        /// </summary>
        private static string GetTSplusWinStationNameOrNullIfNotInstalled()
        {
            string tsplusWinStationName = null;

            string tsplusInstallPath = GetTSplusInstallPathOrNullIfNotInstalled();
            if (!string.IsNullOrEmpty(tsplusInstallPath))
            {
                string tsplusIniPath = Path.Combine(tsplusInstallPath, "UserDesktop\\files\\AppControl.ini");
                if (File.Exists(tsplusIniPath))
                {
                    bool earlyExitFromTryRead = false;
                    // Invalid lines are skipped rather than thrown on, so one malformed line does
                    // not lose the whole file.
                    FileIniDataParser fileIniParser = new FileIniDataParser(new IniDataParser()
                    {
                        Configuration =
                        {
                            SkipInvalidLines = true,
                            AssigmentSpacer = "",
                        }
                    });
                    System.Text.Encoding encoding = System.Text.Encoding.Unicode; // It should have been saved with UTF-8 encoding
                    // The file is read as UTF-16 first. If no sections are parsed that way, it is
                    // read again as UTF-8.
                    IniData tsplusIniFile = fileIniParser.ReadFile(tsplusIniPath, encoding);
                    if (tsplusIniFile.Sections.Count <= 0)
                    {
                        encoding = System.Text.Encoding.UTF8;
                        tsplusIniFile = fileIniParser.ReadFile(tsplusIniPath, encoding);
                        if (tsplusIniFile.Sections.Count <= 0)
                        {
                            // Neither encoding produced a section, so the name stays null.
                            earlyExitFromTryRead = true;
                        }
                    }

                    // The section indexer returns null for a missing section. A missing key inside
                    // it also gives null.
                    if(!earlyExitFromTryRead && tsplusIniFile["Security"] != null)
                    {
                        tsplusWinStationName = tsplusIniFile["Security"]["sessionname"];
                    }   
                }
            }

            return tsplusWinStationName;
        }
    }
}
