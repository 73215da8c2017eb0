namespace RDS_Knight_Common
{
    using Microsoft.Win32;
    using System.Collections.Generic;

    /*
     * This class was created to encapsulate all the names and values necessary to set the computer to different
     * security modes. The list of which names and values were used can be found at:
     *
     * https://support.microsoft.com/en-us/help/815899/how-to-customize-the-remote-desktop-services-user-interface-in-window
     */

    // There are multiple reasons behind why the structure of this class below is the way it is, but the simpler
    // reason behind it is this. The menu at the left in ComputerStateForm contains the same entries as this class.
    // Given the nature of how Websocket and the actual html works for the aforementioned form, entries on the left
    // have to be created (to some extent) manually.
    
    // Doing it this way, allows us to imitate some sort of "reflection" by casing on an entry at the left and
    // accessing the equivalent class below.
    public class SecurityModeSection
    {
        // Each entry represents a logical group on the form.
        public const string Explorer = "Explorer";
        /// <summary>
        /// These string values are matched against the entries of the form's left menu. Changing
        /// one here breaks that match unless the form changes too.
        /// </summary>
        public const string ExplorerAdvanced = "Explorer-Advanced";
        public const string ExplorerAutoplayHandlers = "Explorer-AutoplayHandlers";
        public const string ExplorerShellFolder = "Explorer-ShellFolder";
        public const string PoliciesExplorer = "Policies-Explorer";
        public const string PoliciesNetwork = "Policies-Network";
        public const string PoliciesNonEnum = "Policies-NonEnum";
        public const string PoliciesPrograms = "Policies-Programs";
        public const string PoliciesSystem = "Policies-System";

        /// <summary>
        /// The order of this list is the order in which the sections are returned to callers.
        /// </summary>
        public static List<string> GetAll()
        {
            List<string> sections = new List<string>()
                {
                    Explorer,
                    ExplorerAdvanced,
                    ExplorerAutoplayHandlers,
                    ExplorerShellFolder,
                    PoliciesExplorer,
                    PoliciesNetwork,
                    PoliciesPrograms,
                    PoliciesSystem
                };
            return sections;
        }
    }
        
    public class SecurityModeKey
    {
        /// <summary>
        /// An unknown section falls through the switch and returns an empty list, never null.
        /// </summary>
        public static List<string> GetAllForSection(string section)
        {
            List<string> keys = new List<string>();
            // Switching on strings requires compile-time constants, which is why the section names
            // are declared const.
            switch (section)
            {
                case SecurityModeSection.Explorer:
                    keys = new List<string>()
                    {
                        "AltTabSettings"
                    };
                    break;
                case SecurityModeSection.ExplorerAdvanced:
                    // Each name is a registry value name inside the section's key, so spelling
                    // must match exactly.
                    keys = new List<string>()
                    {
                        "ClassicViewState",
                        "DisableThumbnailCache",
                        "FolderContentsInfoTip",
                        "ListviewAlphaSelect",
                        "ListviewShadow",
                        "ListviewWatermark",
                        "NavPaneExpandToCurrentFolder",
                        "NavPaneShowAllFolders",
                        "NavPaneShowFavorites",
                        "NoNetCrawling",
                        "PersistBrowsers",
                        "ShowSuperHidden",
                        "Start_AdminToolsRoot",
                        "Start_AdminToolsTemp",
                        "Start_AutoCascade",
                        "Start_EnableDragDrop",
                        "Start_LargeMFUIcons",
                        "Start_MinMFU",
                        "Start_NotifyNewApps",
                        "Start_ShowMyComputer",
                        "Start_ShowRun",
                        "Start_ShowSetProgramAccessAndDefaults",
                        "Start_ShowUser",
                        "StartButtonBalloonTip",
                        "StartMenuFavorites",
                        "TaskbarAnimations",
                        "TaskbarGlomming",
                        "TaskbarSizeMove",
                        "WebViewBarricade"
                    };
                    break;
                case SecurityModeSection.ExplorerAutoplayHandlers:
                    keys = new List<string>()
                    {
                        "DisableAutoplay"
                    };
                    break;
                case SecurityModeSection.ExplorerShellFolder:
                    // Note: this is a special one that will not appear as a customizable rule,
                    // but only as an option when turning whitelist mode on (we don't want users
                    // to accidentally disable it).
                    keys = new List<string>()
                    {
                        "Attributes"
                    };
                    break;
                case SecurityModeSection.PoliciesExplorer:
                    keys = new List<string>()
                    {
                        "ClearRecentDocsOnExit",
                        "ClearRecentProgForNewUserInStartMenu",
                        "DisablePersonalDirChange",
                        "HideRunAsVerb",
                        "HideSCAHealth",
                        "HideSCAPower",
                        "HideSCAVolume",
                        "LockTaskbar",
                        "NoAddPrinter",
                        "NoAutoUpdate",
                        "NoBandCustomize",
                        "NoCDBurning",
                        "NoChangeAnimation",
                        "NoChangeKeyboardNavigationIndicators",
                        "NoCloseDragDropBands",
                        "NoCommonGroups",
                        "NoControlPanel",
                        "NoDesktopCleanupWizard",
                        "NoDriveTypeAutoRun",
                        "NoFileAssociate",
                        "NoHardwareTab",
                        "NoInplaceSharing",
                        "NoInstrumentation",
                        "NoMovingBands",
                        "NoNetConnectDisconnect",
                        "NoNetHood",
                        "NoNtSecurity",
                        "NoPropertiesMyComputer",
                        "NoPropertiesMyDocuments",
                        "NoPropertiesRecycleBin",
                        "NoRecentDocsHistory",
                        "NoRecentDocsMenu",
                        "NoRecycleFiles",
                        "NoResolveSearch",
                        "NoResolveTrack",
                        "NoRun",
                        "NoRunasInstallPrompt",
                        "NoSaveSettings",
                        "NoSearchComputerLinkInStartMenu",
                        "NoSearchProgramsInStartMenu",
                        "NoSecurityTab",
                        "NoSetFolders",
                        "NoSetTaskbar",
                        "NoSharedDocuments",
                        "NoShellSearchButton",
                        "NoSMBalloonTip",
                        "NoSMConfigurePrograms",
                        "NoSMHelp",
                        "NoSMMyDocs",
                        "NoSMMyPictures",
                        "NoStartBanner",
                        "NoStartMenuEjectPC",
                        "NoStartMenuMorePrograms",
                        "NoStartMenuMyGames",
                        "NoStartMenuMyMusic",
                        "NoStartMenuSubFolders",
                        "NoThemesTab",
                        "NoThumbnailCache",
                        "NoToolbarCustomize",
                        "NoToolbarsOnTaskbar",
                        "NoTrayItemsDisplay",
                        "NoUninstallFromStart",
                        "NoUserNameInStartMenu",
                        "NoWelcomeScreen",
                        "NoWindowsUpdate",
                        "StartMenuLogOff",
                        "TaskbarNoThumbnail"
                    };
                    break;
                case SecurityModeSection.PoliciesNetwork:
                    keys = new List<string>()
                    {
                        "NoEntireNetwork"
                    };
                    break;
                case SecurityModeSection.PoliciesPrograms:
                    keys = new List<string>()
                    {
                        "NoDefaultPrograms",
                        "NoGetPrograms",
                        "NoInstalledUpdates",
                        "NoProgramsAndFeatures",
                        "NoWindowsFeatures",
                        "NoWindowsMarketplace"
                    };
                    break;
                case SecurityModeSection.PoliciesSystem:
                    keys = new List<string>()
                    {
                        "DisableChangePassword",
                        "DisableCMD",
                        "DisableLockWorkstation",
                        "DisableRegistryTools",
                        "HideFastUserSwitching",
                        "NoDispCPL"
                    };
                    break;
            }
            return keys;
        }
    }

    // Each customizable rule is composed of one or more registry settings.
    public class RegistryInfo
    {
        /// <summary>
        /// One of the SecurityModeSection constants, naming the group the value belongs to.
        /// </summary>
        public string Section;
        public string Name;
        /// <summary>
        /// Both values are kept as strings. They are the data written when the rule is on
        /// (ValueYes) or off (ValueNo).
        /// </summary>
        public string ValueYes;
        public string ValueNo;

        public RegistryInfo(string section, string name, string valueYes, string valueNo)
        {
            this.Section = section;
            this.Name = name;
            this.ValueYes = valueYes;
            this.ValueNo = valueNo;
        }

        /// <summary>
        /// Maps the rule's on/off state to the data to write: true gives ValueYes, false gives
        /// ValueNo.
        /// </summary>
        public string GetValueFor(bool isEnabled)
        {
            if (!isEnabled)
            {
                return this.ValueNo;
            }
            return this.ValueYes;
        }
    }
        
    // This class has the necessary properties to build a "customizable rule" for each of the lines on ComputerStateForm.
    // ComputerStateForm has three main sections:
    
    // (1) the menu at the left, in which the user can navigate between sections of interest;
    // (2) the menu of security modes at the top that allow the user to apply multiple options at once;
    // (3) the "customizable rules" in the middle. The items below are directly tied to the Localization files so that
    //     any changes made there must be applied here as well and vice-versa.
    public class SecurityModeCustomizableRule
    {
        /// <summary>
        /// Also used as the lookup key in the "SecurityModesCustomizableRules" translation table.
        /// Renaming it without updating the Localization files breaks the Title.
        /// </summary>
        public string Name;
        /// <summary>
        /// A rule may set several registry values at once, and all of them follow the same on/off
        /// state.
        /// </summary>
        public List<RegistryInfo> RegistryInfos;

        public string Title
        {
            get
            {
                // Evaluated on every access, so the title follows the current language.
                return Lang.Translate("SecurityModesCustomizableRules", this.Name);
            }
        }
    }
}
