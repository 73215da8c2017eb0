/*
 * Turns a named security mode (kiosk, secured or windows) into registry values in a user's hive
 * under HKEY_USERS. Load reads the mode's settings from an INI file in a SecurityModes folder or,
 * when that file is absent, from one of three built-in INI texts, and keeps them in Values.
 * ApplyToUser then writes the per-user rule switches, drive masks and blocked-program list taken
 * from the caller's effective settings, followed by the sections and keys listed by
 * SecurityModeSection and SecurityModeKey. Every write goes through ChangeRegistryKey, which maps
 * an INI section to a registry path and skips a write when the same value is already stored.
 * Static helpers convert drive letters to bit flags, convert program lists to and from a
 * '|'-separated string, convert mode names to and from the enum, and compare modes by how
 * permissive they are.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using Microsoft.Win32;
using RDS_Knight_Common_Code;

namespace RDS_Knight_Common
{
    /// <summary>
    /// Holds the settings of one security mode and writes them, together with a user's own choices,
    /// into that user's registry hive; instances come only from Load, since the constructor is
    /// private.
    /// </summary>
    public class SecurityMode
    {
        /// <summary>
        /// Settings of the loaded mode, keyed by section and then key; ApplyToUser reads them
        /// section by section and passes each value to ChangeRegistryKey. Stays null when Load gets
        /// a SecurityModeBase other than kiosk, secured or windows.
        /// </summary>
        public IniData Values;
    
        /// <summary>
        /// Built-in settings for the kiosk mode, parsed by Load only when no
        /// SecurityModes\kiosk.ini file exists. The [SecurityMode] section holds the rule switches
        /// as yes or no, whose names match the rules of GetAllCustomizableRules, plus the drive
        /// masks and a '|'-separated list of program paths; this list has one more path than the
        /// secured one. The other section names become registry paths in ChangeRegistryKey, where
        /// each '-' turns into a subkey separator.
        /// </summary>
        private const string IniKiosk = @"[SecurityMode]
DisksHide=67108863
DisksDeny=67108863
DisallowedApplications=C:\WINDOWS\system32\cmd.exe|C:\WINDOWS\system32\WindowsPowerShell\v1.0\powershell.exe|C:\WINDOWS\system32\taskmgr.exe|C:\WINDOWS\system32\mmc.exe|C:\WINDOWS\system32\gpedit.msc|C:\WINDOWS\system32\ServerManager.msc|C:\WINDOWS\regedit.exe|C:\WINDOWS\system32\WindowsPowerShell\v1.0\powershell_ise.exe|C:\Program Files\Internet Explorer\iexplore.exe
RemoveRecycleBin=yes
RemoveMyDocuments=yes
RemoveMyRecentDocuments=yes
RemoveMyMusic=yes
RemoveMyPictures=yes
RemoveFrequentlyUsedPrograms=yes
RemovePrograms=yes
RemoveHelpAndSupport=yes
RemoveControlPanel=yes
RemovePrinters=yes
RemoveNetwork=yes
NoNetworkNeighborhood=yes
RemoveContextMenu=yes
RestrictRightClick=yes
DisableSystemManagementPrograms=yes
DisableTaskManager=yes
DisableWindowsKey=yes
NoFolderOptions=yes
NoActiveDesktop=yes
NoDisconnect=yes
NoClose=yes
NoManageMyComputer=yes
NoDeletePrinter=yes
NoInternetExplorer=yes

[Explorer]
AltTabSettings=1

[Explorer-Advanced]
ClassicViewState=0
DisableThumbnailCache=0
FolderContentsInfoTip=1
ListviewAlphaSelect=1
ListviewShadow=1
ListviewWatermark=1
NavPaneExpandToCurrentFolder=0
NavPaneShowAllFolders=0
NavPaneShowFavorites=0
NoNetCrawling=1
PersistBrowsers=0
ShowSuperHidden=0
Start_AdminToolsRoot=0
Start_AdminToolsTemp=0
Start_AutoCascade=1
Start_EnableDragDrop=0
Start_LargeMFUIcons=1
Start_MinMFU=0
Start_NotifyNewApps=0
Start_ShowMyComputer=0
Start_ShowRun=0
Start_ShowSetProgramAccessAndDefaults=0
Start_ShowUser=1
StartButtonBalloonTip=0
StartMenuFavorites=0
TaskbarAnimations=0
TaskbarGlomming=1
TaskbarSizeMove=0
WebViewBarricade=0

[Explorer-AutoplayHandlers]
DisableAutoplay=1

[Explorer-ShellFolder]
Attributes=-1332477852

[Policies-Explorer]
ClearRecentDocsOnExit=1
ClearRecentProgForNewUserInStartMenu=1
DisablePersonalDirChange=1
HideRunAsVerb=1
HideSCAHealth=1
HideSCAPower=1
HideSCAVolume=1
LockTaskbar=1
NoAddPrinter=1
NoAutoUpdate=1
NoBandCustomize=1
NoCDBurning=1
NoChangeAnimation=1
NoChangeKeyboardNavigationIndicators=1
NoCloseDragDropBands=1
NoCommonGroups=1
NoControlPanel=1
NoDesktopCleanupWizard=1
NoDriveTypeAutoRun=255
NoFileAssociate=1
NoHardwareTab=1
NoInplaceSharing=1
NoInstrumentation=1
NoMovingBands=1
NoNetConnectDisconnect=0
NoNetHood=1
NoNtSecurity=1
NoPropertiesMyComputer=1
NoPropertiesMyDocuments=1
NoPropertiesRecycleBin=1
NoRecentDocsHistory=1
NoRecentDocsMenu=1
NoRecycleFiles=1
NoResolveSearch=1
NoResolveTrack=1
NoRun=1
NoRunasInstallPrompt=1
NoSaveSettings=1
NoSearchComputerLinkInStartMenu=1
NoSearchProgramsInStartMenu=1
NoSecurityTab=1
NoSetFolders=1
NoSetTaskbar=1
NoSharedDocuments=1
NoShellSearchButton=1
NoSMBalloonTip=1
NoSMConfigurePrograms=1
NoSMHelp=1
NoSMMyDocs=1
NoSMMyPictures=1
NoStartBanner=1
NoStartMenuEjectPC=1
NoStartMenuMorePrograms=1
NoStartMenuMyGames=1
NoStartMenuMyMusic=1
NoStartMenuSubFolders=1
NoThemesTab=1
NoThumbnailCache=1
NoToolbarCustomize=1
NoToolbarsOnTaskbar=1
NoTrayItemsDisplay=1
NoUninstallFromStart=1
NoUserNameInStartMenu=1
NoWelcomeScreen=1
NoWindowsUpdate=1
StartMenuLogOff=0
TaskbarNoThumbnail=1

[Policies-Network]
NoEntireNetwork=1

[Policies-Programs]
NoDefaultPrograms=1
NoGetPrograms=1
NoInstalledUpdates=1
NoProgramsAndFeatures=1
NoWindowsFeatures=1
NoWindowsMarketplace=1

[Policies-System]
DisableChangePassword=1
DisableCMD=1
DisableLockWorkstation=1
DisableRegistryTools=1
HideFastUserSwitching=1
NoDispCPL=1
";

        /// <summary>
        /// Built-in settings for the secured mode, used by Load when SecurityModes\secured.ini is
        /// missing; it follows the kiosk layout but lifts many of its restrictions, for instance
        /// leaving the Windows key, the Recycle Bin and password changes available.
        /// </summary>
        private const string IniSecured = @"[SecurityMode]
DisksHide=67108863
DisksDeny=67108863
DisallowedApplications=C:\WINDOWS\system32\cmd.exe|C:\WINDOWS\system32\WindowsPowerShell\v1.0\powershell.exe|C:\WINDOWS\system32\taskmgr.exe|C:\WINDOWS\system32\mmc.exe|C:\WINDOWS\system32\gpedit.msc|C:\WINDOWS\system32\ServerManager.msc|C:\WINDOWS\regedit.exe|C:\WINDOWS\system32\WindowsPowerShell\v1.0\powershell_ise.exe
RemoveRecycleBin=no
RemoveMyDocuments=no
RemoveMyRecentDocuments=no
RemoveMyMusic=yes
RemoveMyPictures=no
RemoveFrequentlyUsedPrograms=no
RemovePrograms=no
RemoveHelpAndSupport=yes
RemoveControlPanel=yes
RemovePrinters=no
RemoveNetwork=yes
NoNetworkNeighborhood=no
RemoveContextMenu=no
RestrictRightClick=no
DisableSystemManagementPrograms=yes
DisableTaskManager=yes
DisableWindowsKey=no
NoFolderOptions=yes
NoActiveDesktop=yes
NoDisconnect=no
NoClose=yes
NoManageMyComputer=yes
NoDeletePrinter=yes
NoInternetExplorer=no

[Explorer]
AltTabSettings=0

[Explorer-Advanced]
ClassicViewState=1
DisableThumbnailCache=0
FolderContentsInfoTip=1
ListviewAlphaSelect=1
ListviewShadow=1
ListviewWatermark=1
NavPaneExpandToCurrentFolder=0
NavPaneShowAllFolders=0
NavPaneShowFavorites=0
NoNetCrawling=1
PersistBrowsers=0
ShowSuperHidden=0
Start_AdminToolsRoot=0
Start_AdminToolsTemp=0
Start_AutoCascade=0
Start_EnableDragDrop=0
Start_LargeMFUIcons=0
Start_MinMFU=6
Start_NotifyNewApps=0
Start_ShowMyComputer=1
Start_ShowRun=0
Start_ShowSetProgramAccessAndDefaults=1
Start_ShowUser=1
StartButtonBalloonTip=1
StartMenuFavorites=0
TaskbarAnimations=0
TaskbarGlomming=1
TaskbarSizeMove=0
WebViewBarricade=0

[Explorer-AutoplayHandlers]
DisableAutoplay=0

[Explorer-ShellFolder]
Attributes=-1332477852

[Policies-Explorer]
ClearRecentDocsOnExit=0
ClearRecentProgForNewUserInStartMenu=0
DisablePersonalDirChange=1
HideRunAsVerb=1
HideSCAHealth=1
HideSCAPower=1
HideSCAVolume=1
LockTaskbar=0
NoAddPrinter=1
NoAutoUpdate=1
NoBandCustomize=0
NoCDBurning=1
NoChangeAnimation=1
NoChangeKeyboardNavigationIndicators=0
NoCloseDragDropBands=1
NoCommonGroups=1
NoControlPanel=1
NoDesktopCleanupWizard=1
NoDriveTypeAutoRun=1
NoFileAssociate=0
NoHardwareTab=1
NoInplaceSharing=1
NoInstrumentation=1
NoMovingBands=1
NoNetConnectDisconnect=0
NoNetHood=1
NoNtSecurity=1
NoPropertiesMyComputer=1
NoPropertiesMyDocuments=1
NoPropertiesRecycleBin=1
NoRecentDocsHistory=0
NoRecentDocsMenu=0
NoRecycleFiles=1
NoResolveSearch=1
NoResolveTrack=1
NoRun=1
NoRunasInstallPrompt=1
NoSaveSettings=1
NoSearchComputerLinkInStartMenu=0
NoSearchProgramsInStartMenu=0
NoSecurityTab=1
NoSetFolders=1
NoSetTaskbar=0
NoSharedDocuments=1
NoShellSearchButton=1
NoSMBalloonTip=1
NoSMConfigurePrograms=1
NoSMHelp=1
NoSMMyDocs=0
NoSMMyPictures=0
NoStartBanner=1
NoStartMenuEjectPC=1
NoStartMenuMorePrograms=0
NoStartMenuMyGames=1
NoStartMenuMyMusic=1
NoStartMenuSubFolders=0
NoThemesTab=1
NoThumbnailCache=1
NoToolbarCustomize=0
NoToolbarsOnTaskbar=0
NoTrayItemsDisplay=0
NoUninstallFromStart=1
NoUserNameInStartMenu=0
NoWelcomeScreen=1
NoWindowsUpdate=1
StartMenuLogOff=0
TaskbarNoThumbnail=1

[Policies-Network]
NoEntireNetwork=1

[Policies-Programs]
NoDefaultPrograms=1
NoGetPrograms=1
NoInstalledUpdates=1
NoProgramsAndFeatures=1
NoWindowsFeatures=1
NoWindowsMarketplace=1

[Policies-System]
DisableChangePassword=0
DisableCMD=1
DisableLockWorkstation=0
DisableRegistryTools=1
HideFastUserSwitching=0
NoDispCPL=1
";

        private const string IniWindows = @"[SecurityMode]
DisksHide=0
DisksDeny=0
DisallowedApplications=
RemoveRecycleBin=no
RemoveMyDocuments=no
RemoveMyRecentDocuments=yes
RemoveMyMusic=no
RemoveMyPictures=no
RemoveFrequentlyUsedPrograms=no
RemovePrograms=no
RemoveHelpAndSupport=no
RemoveControlPanel=no
RemovePrinters=no
RemoveNetwork=yes
NoNetworkNeighborhood=no
RemoveContextMenu=no
RestrictRightClick=no
DisableSystemManagementPrograms=no
DisableTaskManager=no
DisableWindowsKey=no
NoFolderOptions=no
NoActiveDesktop=no
NoDisconnect=no
NoClose=no
NoManageMyComputer=no
NoDeletePrinter=no
NoInternetExplorer=no

[Explorer]
AltTabSettings=0

[Explorer-Advanced]
ClassicViewState=0
DisableThumbnailCache=0
FolderContentsInfoTip=1
ListviewAlphaSelect=1
ListviewShadow=1
ListviewWatermark=1
NavPaneExpandToCurrentFolder=1
NavPaneShowAllFolders=1
NavPaneShowFavorites=0
NoNetCrawling=1
PersistBrowsers=1
ShowSuperHidden=0
Start_AdminToolsRoot=0
Start_AdminToolsTemp=0
Start_AutoCascade=1
Start_EnableDragDrop=1
Start_LargeMFUIcons=1
Start_MinMFU=6
Start_NotifyNewApps=1
Start_ShowMyComputer=1
Start_ShowRun=0
Start_ShowSetProgramAccessAndDefaults=1
Start_ShowUser=1
StartButtonBalloonTip=1
StartMenuFavorites=0
TaskbarAnimations=1
TaskbarGlomming=1
TaskbarSizeMove=1
WebViewBarricade=0

[Explorer-AutoplayHandlers]
DisableAutoplay=0

[Explorer-ShellFolder]
Attributes=1048576

[Policies-Explorer]
ClearRecentDocsOnExit=xxxx
ClearRecentProgForNewUserInStartMenu=xxxx
DisablePersonalDirChange=xxxx
HideRunAsVerb=xxxx
HideSCAHealth=xxxx
HideSCAPower=xxxx
HideSCAVolume=xxxx
LockTaskbar=xxxx
NoAddPrinter=xxxx
NoAutoUpdate=xxxx
NoBandCustomize=xxxx
NoCDBurning=xxxx
NoChangeAnimation=xxxx
NoChangeKeyboardNavigationIndicators=xxxx
NoCloseDragDropBands=xxxx
NoCommonGroups=xxxx
NoControlPanel=xxxx
NoDesktopCleanupWizard=xxxx
NoDriveTypeAutoRun=xxxx
NoFileAssociate=xxxx
NoHardwareTab=xxxx
NoInplaceSharing=xxxx
NoInstrumentation=xxxx
NoMovingBands=xxxx
NoNetConnectDisconnect=xxxx
NoNetHood=xxxx
NoNtSecurity=1
NoPropertiesMyComputer=xxxx
NoPropertiesMyDocuments=xxxx
NoPropertiesRecycleBin=xxxx
NoRecentDocsHistory=xxxx
NoRecentDocsMenu=xxxx
NoRecycleFiles=xxxx
NoResolveSearch=xxxx
NoResolveTrack=xxxx
NoRun=xxxx
NoRunasInstallPrompt=xxxx
NoSaveSettings=xxxx
NoSearchComputerLinkInStartMenu=xxxx
NoSearchProgramsInStartMenu=xxxx
NoSecurityTab=1
NoSetFolders=xxxx
NoSetTaskbar=xxxx
NoSharedDocuments=xxxx
NoShellSearchButton=xxxx
NoSMBalloonTip=xxxx
NoSMConfigurePrograms=xxxx
NoSMHelp=xxxx
NoSMMyDocs=xxxx
NoSMMyPictures=xxxx
NoStartBanner=xxxx
NoStartMenuEjectPC=xxxx
NoStartMenuMorePrograms=xxxx
NoStartMenuMyGames=xxxx
NoStartMenuMyMusic=xxxx
NoStartMenuSubFolders=xxxx
NoThemesTab=xxxx
NoThumbnailCache=xxxx
NoToolbarCustomize=xxxx
NoToolbarsOnTaskbar=xxxx
NoTrayItemsDisplay=xxxx
NoUninstallFromStart=xxxx
NoUserNameInStartMenu=xxxx
NoWelcomeScreen=xxxx
NoWindowsUpdate=xxxx
StartMenuLogOff=xxxx
TaskbarNoThumbnail=xxxx

[Policies-Network]
NoEntireNetwork=xxxx

[Policies-Programs]
NoDefaultPrograms=xxxx
NoGetPrograms=xxxx
NoInstalledUpdates=xxxx
NoProgramsAndFeatures=xxxx
NoWindowsFeatures=xxxx
NoWindowsMarketplace=xxxx

[Policies-System]
DisableChangePassword=xxxx
DisableCMD=xxxx
DisableLockWorkstation=xxxx
DisableRegistryTools=xxxx
HideFastUserSwitching=xxxx
NoDispCPL=xxxx
";

        /// <summary>
        /// Private so that instances are only created through Load, which fills Values.
        /// </summary>
        private SecurityMode()
        {
        }

        /// <summary>
        /// Builds a SecurityMode for the given base. A file at SecurityModes\&lt;name&gt;.ini,
        /// resolved against the process's current directory, takes precedence over the built-in
        /// text. An edited file therefore replaces the whole built-in mode rather than being merged
        /// with it.
        /// </summary>
        public static SecurityMode Load(SecurityModeBase securityModeBase)
        {
            var securityMode = new SecurityMode();

            // The name comes from BaseToName, so for kiosk the path is SecurityModes\kiosk.ini.
            string filePath = @"SecurityModes\" + BaseToName(securityModeBase) + ".ini";
            if (System.IO.File.Exists(filePath))
            {
                // The file is read as UTF-8; any exception the parser throws is not caught here
                // and reaches the caller.
                var iniParser = new FileIniDataParser();
                securityMode.Values = iniParser.ReadFile(filePath,Encoding.UTF8);
            }
            else
            {
                // Without a file, the matching constant is parsed from memory; a value outside the
                // three cases leaves Values null.
                var iniParser = new IniDataParser();
                switch (securityModeBase)
                {
                    case SecurityModeBase.kiosk:
                        securityMode.Values = iniParser.Parse(IniKiosk);
                        break;
                    case SecurityModeBase.secured:
                        securityMode.Values = iniParser.Parse(IniSecured);
                        break;
                    case SecurityModeBase.windows:
                        securityMode.Values = iniParser.Parse(IniWindows);
                        break;
                }
            }
            return securityMode;
        }

        /// <summary>
        /// Returns a new list on each call, describing the 24 per-user rules. Each rule's Name must
        /// equal a key of the [SecurityMode] settings, because ApplyToUser looks it up by that name
        /// in the effective user settings. Each RegistryInfo gives a section, a value name and two
        /// values, and ApplyToUser picks one of the two through GetValueFor according to whether
        /// the rule is set to yes; a "xxxx" value makes ChangeRegistryKey delete the registry
        /// value.
        /// </summary>
        public static List<SecurityModeCustomizableRule> GetAllCustomizableRules()
        {
            // A rule can touch several values and sections; RestrictRightClick, for instance,
            // writes NoChangeStartMenu under both Policies-Explorer and Policies-System.
            // ApplyToUser writes them in list order.
            return new List<SecurityModeCustomizableRule>()
            {
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveRecycleBin",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-NonEnum","{645FF040-5081-101B-9F08-00AA002F954E}","1","xxxx"), // Yes to hide, else default value
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveMyDocuments",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced","Start_ShowMyDocs","0","1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveMyRecentDocuments",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced","Start_ShowRecentDocs","0","1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveMyMusic",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced","Start_ShowMyMusic","0","1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveMyPictures",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced","Start_ShowMyPics","0","1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveFrequentlyUsedPrograms",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced", "Start_SearchPrograms", "0", "1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemovePrograms",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced", "Start_ScrollPrograms", "0", "1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveHelpAndSupport",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced", "Start_ShowHelp", "0", "1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveControlPanel",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced", "Start_ShowControlPanel", "0", "1"),
                        new RegistryInfo("Policies-Explorer", "NoControlPanel", "1", "xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemovePrinters",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced", "Start_ShowPrinters", "0", "1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveNetwork",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Explorer-Advanced", "Start_ShowNetPlaces", "0", "1"),
                        new RegistryInfo("Explorer-Advanced", "Start_ShowNetConn_ShouldShow", "0", "1"),
                        new RegistryInfo("Explorer-Advanced", "Start_ShowNetConn", "0", "1"),
                        new RegistryInfo("Explorer-Advanced", "Start_ShowNetPlaces_ShouldShow", "0", "1"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoNetworkNeighborhood",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","HideSCANetwork","1","xxxx"),
                        new RegistryInfo("Policies-Explorer","NoComputersNearMe","1","xxxx"),
                        new RegistryInfo("Policies-Explorer","NoNetworkConnections","1","xxxx"),
                        new RegistryInfo("Policies-Explorer","NoStartMenuNetworkPlaces","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RemoveContextMenu",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoViewContextMenu","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "RestrictRightClick",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoChangeStartMenu","1","xxxx"),
                        new RegistryInfo("Policies-System","NoChangeStartMenu","1","xxxx"),
                        new RegistryInfo("Policies-Explorer","NoTrayContextMenu","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "DisableSystemManagementPrograms",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Programs","NoProgramsCPL","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "DisableTaskManager",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-System","DisableTaskMgr","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "DisableWindowsKey",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoWinKeys","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoFolderOptions",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoFolderOptions","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoActiveDesktop",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoActiveDesktop","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoDisconnect",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoDisconnect","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoClose",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoClose","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoManageMyComputer",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoManageMyComputerVerb","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoDeletePrinter",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoDeletePrinter","1","xxxx"),
                    }
                },
                new SecurityModeCustomizableRule()
                {
                    Name = "NoInternetExplorer",
                    RegistryInfos = new List<RegistryInfo>()
                    {
                        new RegistryInfo("Policies-Explorer","NoInternetIcon","1","xxxx"),
                    }
                },
            };
        }

        /// <summary>
        /// Tests whether a drive letter's bit is set in a mask stored as decimal text, with bit 0
        /// for A. Example: 'C' gives 1 &lt;&lt; 2 = 4, so a value of "5" (bits for A and C) returns
        /// true and "2" returns false. Text that does not parse as a uint, including an empty
        /// string, gives false.
        /// </summary>
        public static bool IsDiskSelected(char diskLetter, string value)
        {
            uint mask;
            return uint.TryParse(value, out mask) && ((1 << (diskLetter - 'A')) & mask) != 0;
        }

        /// <summary>
        /// Returns the bit for one drive letter in the layout that IsDiskSelected reads: 'A' is 1
        /// and 'D' is 1 &lt;&lt; 3 = 8. OR-ing such flags builds a DisksHide or DisksDeny value.
        /// </summary>
        public static int GetDiskFlag(char diskLetter)
        {
            return 1 << (diskLetter - 'A');
        }

        /// <summary>
        /// Turns a '|'-separated list of program paths into App objects, keeping their order but
        /// dropping every path that does not exist as a file on this machine. An empty value splits
        /// into one empty path, which File.Exists rejects, so the result is an empty list, and
        /// ApplyToUser then clears DisallowRun.
        /// </summary>
        public static List<App> GetApplicationsListFromSettingsValue(string value)
        {
            var result = new List<App>();
            // Split keeps empty pieces, so "a||b" yields an empty path that the existence check
            // then drops.
            var paths = value.Split('|');
            foreach (var path in paths)
                if (System.IO.File.Exists(path))
                    result.Add(new App()
                    {
                        Path = path
                    });
            return result;
        }

        /// <summary>
        /// Inverse of GetApplicationsListFromSettingsValue: joins each App's Path with '|', so two
        /// apps give "C:\a.exe|C:\b.exe". Reading the result back can return fewer apps if some
        /// paths no longer exist.
        /// </summary>
        public static string GetSettingsValueFromApplicationsList(List<App> applications)
        {
            if (applications.Count == 0)
                return string.Empty;
            else
            {
                string[] paths = new string[applications.Count];
                for (int i = 0; i < applications.Count; i++)
                    paths[i] = applications[i].Path;
                return string.Join("|", paths);
            }
        }

        /// <summary>
        /// Builds the display title of a mode from the enum name with its first letter upper-cased
        /// plus "Title", so kiosk becomes "KioskTitle". That key is passed to Lang.Translate
        /// together with "SecurityModes".
        /// </summary>
        public static string BaseToString(SecurityModeBase securityModeBase)
        {
            string name = BaseToName(securityModeBase);
            return Lang.Translate("SecurityModes", char.ToUpper(name[0]) + name.Substring(1) + "Title");
        }

        /// <summary>
        /// Returns the enum member name, which is lowercase for the three modes. The same string
        /// serves as the INI file name in Load and is the form that BaseFromName and
        /// IsMorePermissive expect.
        /// </summary>
        public static string BaseToName(SecurityModeBase securityModeBase)
        {
            return Enum.GetName(typeof(SecurityModeBase), securityModeBase);
        }

        /// <summary>
        /// Reverse of BaseToName. Matching is exact and case-sensitive, and any other string, null
        /// included, falls back to windows, which IsMorePermissive ranks as the least restrictive
        /// mode.
        /// </summary>
        public static SecurityModeBase BaseFromName(string name)
        {
            switch (name)
            {
                case "kiosk": return SecurityModeBase.kiosk;
                case "secured": return SecurityModeBase.secured;
                default: return SecurityModeBase.windows;
            }
        }

        /// <summary>
        /// Writes the mode into the hive of the user with this SID under HKEY_USERS and returns
        /// true when at least one registry value was set or deleted. The rule switches, drive masks
        /// and blocked programs come from effectiveUserSettings, while the remaining sections come
        /// from this mode's Values. The steps run in a fixed order, so where the section loop
        /// writes a value that an earlier step also wrote, the section loop's value is the one
        /// left.
        /// </summary>
        public bool ApplyToUser(string sid, KeyDataCollection effectiveUserSettings)
        {
            bool hasChangedSomething = false;

            foreach (var rule in SecurityMode.GetAllCustomizableRules())
            {
                // Only the exact lowercase string "yes" counts as set; "no", "Yes" or any other
                // value selects the other RegistryInfo value.
                var ruleCustomized = (effectiveUserSettings[rule.Name] == "yes");
                // Every RegistryInfo of the rule is written, in list order, with the value
                // GetValueFor returns for the rule's state.
                foreach (var registryInfo in rule.RegistryInfos)
                    ChangeRegistryKey(sid, registryInfo.Section, registryInfo.Name, registryInfo.GetValueFor(ruleCustomized), ref hasChangedSomething);
            }

            // The masks are passed on as they are; numeric text such as "4" is stored as a DWORD
            // by ChangeRegistryKey.
            ChangeRegistryKey(sid, "Policies-Explorer", "NoDrives", effectiveUserSettings["DisksHide"], ref hasChangedSomething);
            ChangeRegistryKey(sid, "Policies-Explorer", "NoViewOnDrive", effectiveUserSettings["DisksDeny"], ref hasChangedSomething);

            // Only programs whose files exist on this machine are kept, so listed paths that are
            // missing here never reach DisallowRun.
            var applications = GetApplicationsListFromSettingsValue(effectiveUserSettings["DisallowedApplications"]);
            if (applications.Count == 0)
            {
                // With no program left, the DisallowRun switch and the numbered entries 1 to 31
                // are all deleted; entries that are already absent do not count as a change.
                ChangeRegistryKey(sid, "Policies-Explorer", "DisallowRun", "xxxx", ref hasChangedSomething);
                for (int i = 1; i < 32; i++)
                    ChangeRegistryKey(sid, "Policies-Explorer-DisallowRun", i.ToString(), "xxxx", ref hasChangedSomething);
            }
            else
            {
                ChangeRegistryKey(sid, "Policies-Explorer", "DisallowRun", "1", ref hasChangedSomething);
                // The entries are numbered from 1 and hold the FileName, not the full path. They
                // overwrite the earlier entries, and the entries after them are cleared up to 31,
                // as for an empty list, so that a shorter list leaves none of the old ones.
                for (int i = 0; i < applications.Count; i++)
                    ChangeRegistryKey(sid, "Policies-Explorer-DisallowRun", (i + 1).ToString(), applications[i].FileName, ref hasChangedSomething);
                for (int i = applications.Count + 1; i < 32; i++)
                    ChangeRegistryKey(sid, "Policies-Explorer-DisallowRun", i.ToString(), "xxxx", ref hasChangedSomething);
            }

            // Writes each key that SecurityModeKey lists for each section of SecurityModeSection,
            // taking the values from the loaded mode; sections the loaded INI lacks are skipped.
            foreach (var section in SecurityModeSection.GetAll())
            {
                if (this.Values[section] != null)
                {
                    foreach (var key in SecurityModeKey.GetAllForSection(section))
                    {
                        // A null value creates the registry subkey but writes nothing, and "xxxx"
                        // deletes the value.
                        ChangeRegistryKey(sid, section, key, this.Values[section][key], ref hasChangedSomething);
                    }
                }
            }

            // Carries the flag that any ChangeRegistryKey call above may have set.
            return hasChangedSomething;
        }

        /// <summary>
        /// Opens or creates the subkey for a section under HKEY_USERS\&lt;sid&gt; and brings one
        /// value in line with the requested text: "xxxx" deletes it, integer text is stored as a
        /// DWORD, other text as a string, and null leaves it alone. It sets hasChangedSomething
        /// only when it deletes or writes, and returns that shared flag, which may already be true
        /// from earlier calls.
        /// </summary>
        private bool ChangeRegistryKey(string sid, string section, string name, string value, ref bool hasChangedSomething)
        {
            // Each '-' in the section name becomes a subkey separator, so
            // "Policies-Explorer-DisallowRun" maps to
            // Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun.
            string key = sid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\" + section.Replace('-', '\\');
            // Explorer-ShellFolder does not follow that mapping and goes to a fixed ShellFolder
            // key under Explorer\CLSID instead.
            if (section == "Explorer-ShellFolder")
                key = sid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\CLSID\\{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}\\ShellFolder";
            // CreateSubKey opens the key when it exists and creates it otherwise, so the subkey
            // exists after this call even when the value is then deleted or left unset.
            using (RegistryKey registryKey = Registry.Users.CreateSubKey(key))
            {
                if (value != null)
                {
                    // xxxx => Remove Value
                    if (value == "xxxx")
                    {

                        // Remove Value even if the subkey didnt existed
                        try
                        {
                            // DeleteValue throws when the value does not exist, and the catch
                            // below then returns without marking a change, so only a real deletion
                            // counts.
                            registryKey.DeleteValue(name);
                            hasChangedSomething = true;
                            return hasChangedSomething;
                        }
                        catch (Exception)
                        {
                            return hasChangedSomething;
                        }

                    }
                    // Try to parse as an integer
                    int intValue;
                    // Text such as "1", "255" or "-1332477852" fits an int and is stored as a
                    // DWORD; numbers outside the int range fall through to the string branch.
                    if (int.TryParse(value, out intValue))
                    {
                        // 7777 marks that no current DWORD could be read: the cast throws when the
                        // value is missing or of another type, the catch keeps 7777, and the write
                        // below then runs.
                        int intValueActual = 7777;
                        try
                        {
                            intValueActual = (int)registryKey.GetValue(name);
                        }
                        catch (Exception)
                        {
                            // Ignored if an error occurs
                        }
                        // Writing only when the stored number differs keeps hasChangedSomething
                        // false when the hive already matches.
                        if (intValueActual == 7777 || intValueActual != intValue)
                        {
                            registryKey.SetValue(name, intValue, RegistryValueKind.DWord);
                            hasChangedSomething = true;
                        }
                    }
                    // Save as a string
                    else
                    {
                        // Text follows the same pattern: a missing value or one of another type
                        // leaves actualValue null and forces a write, and the comparison below is
                        // ordinal and case-sensitive.
                        string actualValue = null;
                        try
                        {
                            actualValue = (string)registryKey.GetValue(name);
                        }
                        catch (Exception)
                        {
                            // Ignored if an error occurs
                        }
                        if (actualValue == null || actualValue != value)
                        {
                            registryKey.SetValue(name, value, RegistryValueKind.String);
                            hasChangedSomething = true;
                        }

                    }
                }
            }

            return hasChangedSomething;
        }

        /// <summary>
        /// Tells whether the first mode, named as BaseToName returns it, is at least as permissive
        /// as the second, ranking windows above secured and secured above kiosk. Examples:
        /// ("windows", any name) gives true, ("secured", "kiosk") gives true, and ("kiosk",
        /// "secured") gives false; an unknown first name gives false.
        /// </summary>
        public static bool IsMorePermissive(string securityMode1, string securityMode2)
        {
            return (securityMode1 == "windows" || (securityMode1 == "secured" && (securityMode2 == "secured" || securityMode2 == "kiosk")) || (securityMode1 == "kiosk" && securityMode2 == "kiosk"));
        }
    }
}
