namespace TelmeVex {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TelmeVex.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        
        public static string AutoUpdate {
            get {
                return ResourceManager.GetString("AutoUpdate", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string CheckingForUpdates {
            get {
                return ResourceManager.GetString("CheckingForUpdates", resourceCulture);
            }
        }
        
        public static string CheckUpdates {
            get {
                return ResourceManager.GetString("CheckUpdates", resourceCulture);
            }
        }
        
        public static string ClickViewUpdates {
            get {
                return ResourceManager.GetString("ClickViewUpdates", resourceCulture);
            }
        }
        
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string CurrentVersion {
            get {
                return ResourceManager.GetString("CurrentVersion", resourceCulture);
            }
        }
        
        public static string DevOptions {
            get {
                return ResourceManager.GetString("DevOptions", resourceCulture);
            }
        }
        
        public static string DisplayUninstalled {
            get {
                return ResourceManager.GetString("DisplayUninstalled", resourceCulture);
            }
        }
        
        public static string ErrorLoadingEula {
            get {
                return ResourceManager.GetString("ErrorLoadingEula", resourceCulture);
            }
        }
        
        public static string EulaAccept {
            get {
                return ResourceManager.GetString("EulaAccept", resourceCulture);
            }
        }
        
        public static string EulaNotAccepted {
            get {
                return ResourceManager.GetString("EulaNotAccepted", resourceCulture);
            }
        }
        
        public static string EulaTitle {
            get {
                return ResourceManager.GetString("EulaTitle", resourceCulture);
            }
        }
        
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        public static string Install {
            get {
                return ResourceManager.GetString("Install", resourceCulture);
            }
        }
        
        public static string InstalledOn {
            get {
                return ResourceManager.GetString("InstalledOn", resourceCulture);
            }
        }
        
        public static string LicenseAgreement {
            get {
                return ResourceManager.GetString("LicenseAgreement", resourceCulture);
            }
        }
        
        public static string LogEventAll {
            get {
                return ResourceManager.GetString("LogEventAll", resourceCulture);
            }
        }
        
        public static string LogEventWarnAndError {
            get {
                return ResourceManager.GetString("LogEventWarnAndError", resourceCulture);
            }
        }
        
        public static string LogIntoEventLog {
            get {
                return ResourceManager.GetString("LogIntoEventLog", resourceCulture);
            }
        }
        
        public static string LogIntoFileEnabled {
            get {
                return ResourceManager.GetString("LogIntoFileEnabled", resourceCulture);
            }
        }
        
        public static string MeteredConnectionIsNotAllowed {
            get {
                return ResourceManager.GetString("MeteredConnectionIsNotAllowed", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }
        
        public static string NewApps {
            get {
                return ResourceManager.GetString("NewApps", resourceCulture);
            }
        }
        
        public static string NewVerAvailable {
            get {
                return ResourceManager.GetString("NewVerAvailable", resourceCulture);
            }
        }
        
        public static string NewVersion {
            get {
                return ResourceManager.GetString("NewVersion", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoAppsForPlatform {
            get {
                return ResourceManager.GetString("NoAppsForPlatform", resourceCulture);
            }
        }
        
        public static string OkConfirm {
            get {
                return ResourceManager.GetString("OkConfirm", resourceCulture);
            }
        }
        
        public static string OpenLogFolders {
            get {
                return ResourceManager.GetString("OpenLogFolders", resourceCulture);
            }
        }
        
        public static string Print {
            get {
                return ResourceManager.GetString("Print", resourceCulture);
            }
        }
        
        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        public static string RestartInstructions {
            get {
                return ResourceManager.GetString("RestartInstructions", resourceCulture);
            }
        }
        
        public static string ThreeDots {
            get {
                return ResourceManager.GetString("ThreeDots", resourceCulture);
            }
        }
        
        public static string BrimetoGeneralProductTerms {
            get {
                return ResourceManager.GetString("BrimetoGeneralProductTerms", resourceCulture);
            }
        }
        
        public static string BrimetoPrivacyCenter {
            get {
                return ResourceManager.GetString("BrimetoPrivacyCenter", resourceCulture);
            }
        }
        
        public static string UnableToConnectToServer {
            get {
                return ResourceManager.GetString("UnableToConnectToServer", resourceCulture);
            }
        }
        
        public static string Uninstall {
            get {
                return ResourceManager.GetString("Uninstall", resourceCulture);
            }
        }
        
        public static string UninstallAppsTitle {
            get {
                return ResourceManager.GetString("UninstallAppsTitle", resourceCulture);
            }
        }
        
        public static string UninstallPrompt {
            get {
                return ResourceManager.GetString("UninstallPrompt", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UpdateAvailable {
            get {
                return ResourceManager.GetString("UpdateAvailable", resourceCulture);
            }
        }
        
        public static string UpdatedOn {
            get {
                return ResourceManager.GetString("UpdatedOn", resourceCulture);
            }
        }
        
        public static string Updates {
            get {
                return ResourceManager.GetString("Updates", resourceCulture);
            }
        }
        
        public static string UpdatesAvailable {
            get {
                return ResourceManager.GetString("UpdatesAvailable", resourceCulture);
            }
        }
        
        public static string UseMeteredConnection {
            get {
                return ResourceManager.GetString("UseMeteredConnection", resourceCulture);
            }
        }
        
        public static string VersionLabel {
            get {
                return ResourceManager.GetString("VersionLabel", resourceCulture);
            }
        }
        
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string WorkingOn {
            get {
                return ResourceManager.GetString("WorkingOn", resourceCulture);
            }
        }
    }
}
