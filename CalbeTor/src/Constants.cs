namespace CalbeTor
{
    public static class Constants
    {
        // Common string constants used by multiple assemblies

        // Common for both BrimetoUpdate and QuavaVia
        public const string CompanyName = "Brimeto";
        public const string UpdateName = "Update";
        public const string UpdaterName = "Updater";
        /// <summary>
        /// Friendly names carry a space between company and product; the concatenated forms below
        /// have none and serve as process and folder names.
        /// </summary>
        public const string BrimetoUpdateFriendlyName = CompanyName + " " + UpdateName;
        public const string QuavaViaFriendlyName = CompanyName + " " + UpdateName + " Viewer";
        public const string BrimetoUpdateName = CompanyName + UpdateName;
        public const string BrimetoUpdaterName = CompanyName + UpdaterName;
        public const string QuavaViaName = CompanyName + UpdateName + "Viewer";

        // Process names for running instance checks
        public const string QuavaViaProcessName = QuavaViaName;  // QuavaVia.exe

        // Log sub-directories
        public const string Application = "Application";

        /// <summary>
        /// Event Id used in Windows Services to determine if the notifications task should be run manually
        /// </summary>
        public const int NotificationsEventId = 10017;

        // Legacy scheduled task (present on installs up to 3.0.4.1020)
        [Obsolete("Needs to be kept for backwards compatibility")]
        public const string BrimetoUpdateNotifierTaskName = "BrimetoUpdateNotifierTask";

        // Scheduled task for the inter-session notification process
        public const string BrimetoUpdateNotificationsTaskName = "BrimetoUpdateNotificationsTask";

        // Scheduled task for the update service
        public const string MibeDorName = "MibeDor";

        public const string BrimetoUpdateSettings = "BrimetoUpdateSettings";
        /// <summary>
        /// The package name is the settings name plus "Launcher", a hyphen and a fixed suffix.
        /// </summary>
        public const string UpdateSettingsPackageName = BrimetoUpdateSettings + "Launcher"
            + "-" + "6748E521-EDA5-4B4A";

        public const string UpdateVersionTempRecordFile = "temp_update_check_record.json";

        public const string LogHashes = "#####################################################################################";

        /// <summary>
        /// Fixed paths assume the default Program Files layout on a 64-bit system, so they do not
        /// follow a relocated install.
        /// </summary>
        public static readonly string BrimetoUpdaterDir = Path.Combine(@"C:\Program Files (x86)\", CompanyName, BrimetoUpdaterName);
        public static readonly string QuavaViaDir = Path.Combine(@"C:\Program Files\", CompanyName, QuavaViaFriendlyName);
        public static readonly string McsUpdateViewerCommonAppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName, QuavaViaName);
        /// <summary>
        /// Sits under the machine-wide application data folder, so it is shared by all users.
        /// </summary>
        public static readonly string McsUpdateViewerLogDir = Path.Combine(McsUpdateViewerCommonAppDataDir, "Log");

        // Hives
        public const string MachineRoot = "HKEY_LOCAL_MACHINE";

        // Machine wide value names
        public const string UpdateTime = "UpdateTime";
        /// <summary>
        /// Value names are case-sensitive strings compared against stored data, so keep the casing.
        /// </summary>
        public const string Name = "name";
        public const string Pv = "pv";
        public const string UpdatePermission = "UpdatePermission";
        public const string NewVersion = "NewVersion";
        public const string LastChecked = "LastChecked";

        // Preference value names
        public const string IsEnabledLogToFile = "IsEnabledLogToFile";
        public const string LogEventLevel = "LogEventLevel";
        public const string MeteredConnectionAllowed = "MeteredConnectionAllowed";

        public const string UsageStatsValueName = "UsageStats";

        private const string SoftwareKeyName = "SOFTWARE";
        /// <summary>
        /// Under WOW6432Node because the keys are written through the 32-bit registry view.
        /// </summary>
        private const string CompanyKeyName = $@"{SoftwareKeyName}\WOW6432Node\{CompanyName}";

        // Sub keys of BrimetoUpdateSettings
        // Contains subkeys as well as values, such as UpdateTime, which is the UTC tick time of the next update check
        // and UpdatePermission used by both user and system
        public const string BrimetoUpdateKeyName = $@"SOFTWARE\WOW6432Node\{CompanyName}\{UpdateName}";

        // Contains defines stating OS installation state (pre-ifa, post-ifa, etc.)
        public const string RegWinSetupStateKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";

        public const string RegImageStateValueName = "ImageState";

        // Client info subkeys of BrimetoUpdateSettings, which is the value states 
        // of all mcs clients using BrimetoUpdate services
        public const string UpdateClientsSubKeyName = $@"SOFTWARE\WOW6432Node\{CompanyName}\{UpdateName}\Clients";

        /// <summary>
        /// Each of these subkeys sits under BrimetoUpdateKeyName; keep the prefixes in step if
        /// that key changes.
        /// </summary>
        public const string UpdateClientStateSubKeyName = $@"SOFTWARE\WOW6432Node\{CompanyName}\{UpdateName}\ClientState";
        public const string UpdateManagementSubKeyName = $@"SOFTWARE\WOW6432Node\{CompanyName}\{UpdateName}\UpdateManagement";
        public const string BackupSubKeyName = $@"SOFTWARE\WOW6432Node\{CompanyName}\{UpdateName}\Backup";
        /// <summary>
        /// Spells the company name literally instead of using CompanyName, so renaming the constant
        /// leaves this key unchanged.
        /// </summary>
        public const string BrimetoUpdateDevKeyName = @"SOFTWARE\WOW6432Node\Brimeto\UpdateDev";

        // Command line args
        public const string ShowNotificationArg = "show_notification";
        public const string CheckUpdatesArg = "check_updates";

        // GUIDs used to identify Update apps.
        // These are defined both in BrimetoUpdate code and in componet.json file from PackageBuilder script.
        // They are also used by the machine's user app database and should be update with caution and any migrations (if needed).
        public static readonly Guid LegacyBrimetoUpdateAppId = new Guid("{FF75E46D-8E97-4E52-8D1A-ACF99A40C36B}");
        /// <summary>
        /// These identifiers are stored in the app database and component files, so changing one
        /// needs a matching migration.
        /// </summary>
        public static readonly Guid BrimetoUpdaterAppId = new Guid("{F59B79B1-2917-4D2A-8B29-4EC5E34A4D7E}");
        public static readonly Guid QuavaViaAppId = new Guid("{0B1613B8-C601-45DD-B1D6-C27BDB246F47}");
        /// <summary>
        /// Only the updater and the viewer count as system apps; the legacy identifier is left out.
        /// </summary>
        public static readonly HashSet<Guid> SystemAppsIds = new HashSet<Guid> { BrimetoUpdaterAppId, QuavaViaAppId };

        // The name of the database file containing list of apps the user had ever been subscribed to
        public const string AppsDbName = "4E657741707073";

        // Windows installed application info.
        public const string WinUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string SubkeyDisplayName = "DisplayName";

        //Values.
        public const string BackupInstalledRegValName = "Installed";
        public const string BackupHasBeenDeletedRegValName = "HasBeenDeleted";
        public const string BackupNameRegValName = "Name";
        public const string BackupLatestKnownVersionRegValName = "LatestKnownVersion";

        public const string BrimetoUpdateSettingsVersionFileName = "tus_version";

        public const string InstallAppXKey = "install_appx";

        // License file
        public const string BrimetoLicenseFile = "BrimetoLicense.html";

        /// <summary>
        /// Also listed in UpdateChannels, so the system channel counts as a front-end channel too.
        /// </summary>
        public const string SystemUpdateChannel = "system";

        // All "front-end" update channels
        public static readonly string[] UpdateChannels = { "alpha", SystemUpdateChannel, "bone", "gbar", "torr", "ttab", "gskl" };

        // Prefs file name
        public const string PrefsFileName = "prefs.json";

        // Environment variable holding the update server's base address
        public const string UpdateServerVariable = "BRIMETO_UPDATE_SERVER";
    }
}
