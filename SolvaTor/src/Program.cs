using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using CalbeTor;

namespace SolvaTor
{
    internal class Program
    {
        static Mutex _mutex;
        private const string _appIdentifier = "28C8185C-EB54-48D6-9572-67B58436AA9C";
        private const string _installCertKey = "install_cert";
        public const string _uninstallAppXKey = "uninstall_appx";
        private const string _installTaskKey = "install_task";
        private const string _uninstallTaskKey = "uninstall_task";

        private static readonly AssemblyName _assembly = Assembly.GetExecutingAssembly().GetName();

        static void Main(string[] args)
        {
            // Event sources are registered before any logging, because LogEvent writes through
            // SolvaTorSource. Creating a source requires administrator rights.
            if (!EventLog.SourceExists(InstallerUtils.SolvaTorSource))
            {
                EventLog.CreateEventSource(InstallerUtils.SolvaTorSource, InstallerUtils._solvaTorLog);
            }
            // The notifier task's EventTrigger listens for this source in the Application log, so
            // the source has to exist there.
            if (!EventLog.SourceExists(Constants.BrimetoUpdateName))
            {
                EventLog.CreateEventSource(Constants.BrimetoUpdateName, "Application");
            }
            InstallerUtils.LogEvent($"Starting {_assembly.Name} v.{_assembly.Version} | As admin [{IsUserAdministrator()}]");            

            bool created;
            // The mutex is initially owned and kept in a static field for the life of the process.
            // A second concurrent run therefore sees created == false and exits.
            _mutex = new Mutex(true, _appIdentifier, out created);
            if (!created)
            {
                InstallerUtils.LogEvent(_assembly.Name + " is already running.");
                LogExit();
                return;
            }

            if (args.Length == 0)
            {
                InstallerUtils.LogEvent("args.Length == 0, exiting.");
                LogExit();
                return;
            }            

            InstallerUtils.LogEvent($"Command is [{args[0]}]");

            // Commands are compared case-insensitively. Only args[0] is read, and any extra
            // arguments are ignored.
            if (string.Compare(args[0], _installCertKey, true) == 0)
            {
                HandleCertificateInstallation();
            }
            else if (string.Compare(args[0], Constants.InstallAppXKey, true) == 0)
            {
                InstallerUtils.GeneralInstall();
            }
            else if (string.Compare(args[0], _installTaskKey, true) == 0)
            {
                HandleMibeDorInstallation(true);
            }
            else if (string.Compare(args[0], _uninstallAppXKey, true) == 0)
            {
                InstallerUtils.Remove(Constants.UpdateSettingsPackageName);
            }
            else if (string.Compare(args[0], _uninstallTaskKey, true) == 0)
            {
                // A failed delete is only logged, so task removal below still runs.
                try
                {
                    InstallerUtils.LogEvent("Deleting file: " + Constants.AppsDbName);
                    File.Delete(Path.Combine(Environment.CurrentDirectory, Constants.AppsDbName));
                }
                catch (Exception ex)
                {
                    InstallerUtils.LogEvent(EventLogEntryType.Error, ex.ToString());
                }               
                HandleMibeDorInstallation(false);
            }
            else
            {
                InstallerUtils.LogEvent("Argument is not recognized: " + args[0] + " exiting.");
            }

            LogExit();
        }

        static void HandleCertificateInstallation()
        {
            string certFile = Path.Combine(Environment.CurrentDirectory,Constants.BrimetoUpdateSettings, "Brimeto_MCS_Software.cer");
            if (InstallCertificate(certFile))
                InstallerUtils.LogEvent($"Successfully installed:{Environment.NewLine}# {certFile}");
            else
                InstallerUtils.LogEvent(EventLogEntryType.Error, "Error installing " + certFile);
        }

        static void HandleMibeDorInstallation(bool install)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // Both existing tasks are deleted before any registration, so an install
                    // replaces old definitions instead of merging with them. The false argument
                    // suppresses an error when the task is absent.
                    Microsoft.Win32.TaskScheduler.Task taskToDelete = ts.FindTask("BrimetoUpdateNotifierTask", true);
                    if (taskToDelete != null)
                        ts.RootFolder.DeleteTask("BrimetoUpdateNotifierTask", false);

                    Microsoft.Win32.TaskScheduler.Task legacyTask = ts.FindTask(Constants.MibeDorName, true);
                    if (legacyTask != null)
                        ts.RootFolder.DeleteTask(Constants.MibeDorName, false);
                    
                    if (install)
                    {
                        string brimetoUpdateExeInstallPath = Path.Combine(Constants.QuavaViaDir, "BrimetoUpdate.exe");

                        InstallerUtils.LogEvent("Adding tasks for Brimeto Update Service.");

                        TaskDefinition backgroundTaskDef = ts.NewTask();
                        backgroundTaskDef.RegistrationInfo.Description = "Checks for Brimeto updates in the background unattended.";

                        TimeTrigger hourlyTrigger = new TimeTrigger();
                        // No duration is set on the repetition, so after the first trigger the
                        // check repeats every hour.
                        hourlyTrigger.Repetition.Interval = TimeSpan.FromHours(1);
                        backgroundTaskDef.Triggers.Add(hourlyTrigger);

                        backgroundTaskDef.Actions.Add(new ExecAction(brimetoUpdateExeInstallPath, Constants.CheckUpdatesArg));

                        backgroundTaskDef.Settings.DisallowStartIfOnBatteries = false;
                        backgroundTaskDef.Settings.StartWhenAvailable = false;
                        backgroundTaskDef.Settings.StopIfGoingOnBatteries = false;
                        
                        // Runs as SYSTEM with no stored password, at the highest run level, so the
                        // update check needs no logged-on user.
                        backgroundTaskDef.Principal.UserId = "SYSTEM";
                        backgroundTaskDef.Principal.LogonType = TaskLogonType.ServiceAccount;
                        backgroundTaskDef.Principal.RunLevel = TaskRunLevel.Highest;

                        Microsoft.Win32.TaskScheduler.Task bgTask = ts.RootFolder.RegisterTaskDefinition(Constants.MibeDorName, backgroundTaskDef);


                        TaskDefinition notificationTaskDef = ts.NewTask();
                        notificationTaskDef.RegistrationInfo.Description = "Shows Brimeto update toast notifications to the active user.";

                        // Hook into the local event log so it triggers when the update event is written
                        notificationTaskDef.Triggers.Add(new EventTrigger("Application", Constants.BrimetoUpdateName, Constants.NotificationsEventId));

                        notificationTaskDef.Actions.Add(new ExecAction(brimetoUpdateExeInstallPath, Constants.ShowNotificationArg));

                        notificationTaskDef.Settings.DisallowStartIfOnBatteries = false;                        
                        notificationTaskDef.Settings.StopIfGoingOnBatteries = false;

                        // Dynamically resolve the localized name of the interactive users group
                        string localizedUsersGroup = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null).Translate(typeof(NTAccount)).Value;
                        notificationTaskDef.Principal.GroupId = localizedUsersGroup;
                        // Group logon runs the task in the session of whichever interactive user
                        // is logged on, which lets the notification appear on that user's desktop.
                        notificationTaskDef.Principal.LogonType = TaskLogonType.Group;
                        notificationTaskDef.Principal.RunLevel = TaskRunLevel.Highest;

                        Microsoft.Win32.TaskScheduler.Task notificationTask = ts.RootFolder.RegisterTaskDefinition(Constants.BrimetoUpdateNotificationsTaskName, notificationTaskDef);


                        if (bgTask != null && notificationTask != null)
                        {
                            InstallerUtils.LogEvent("Success adding background and UI tasks.");
                            // Runs the first check now instead of waiting for the first hourly
                            // trigger.
                            bgTask.Run(); // Kick off the background check immediately
                        }
                        else
                        {
                            InstallerUtils.LogEvent(EventLogEntryType.Error, "Error adding one or more tasks.");
                        }
                    }
                    else
                    {
                        UninstallServiceTask();
                    }
                }                
            }
            catch (Exception ex)
            {
                InstallerUtils.LogEvent(EventLogEntryType.Error, ex.ToString());
            }
        }

        static void UninstallServiceTask()
        {
            InstallerUtils.LogEvent("Deleting task MibeDor");
            // The false argument means a task that no longer exists does not throw.
            TaskService.Instance.RootFolder.DeleteTask(Constants.MibeDorName, false);
            TaskService.Instance.RootFolder.DeleteTask(Constants.BrimetoUpdateNotificationsTaskName, false);
        }

        static void LogExit()
        {
            // Environment.ExitCode is 0 here unless something set it, so this does not reflect the
            // outcome of the command.
            InstallerUtils.LogEvent(_assembly.Name + " exited with " + Environment.ExitCode);
        }

        /// <summary>
        /// Under UAC, an administrator running without elevation reports false here. Any failure to
        /// query the identity is also reported as false.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            bool isAdmin;
            WindowsIdentity user = null;
            try
            {
                user = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            finally
            {
                if (user != null)
                    user.Dispose();
            }
            return isAdmin;
        }

        public static bool InstallCertificate(string certFile)
        {
            InstallerUtils.LogEvent("Trying to install " + certFile);
            try
            {
                var certificate = new X509Certificate2(certFile);
                // LocalMachine\TrustedPeople is where Windows looks for trust of a package signing
                // certificate, and it applies to all users. Opening it ReadWrite requires
                // administrator rights.
                var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
                // go to the registry master (HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SystemCertificates\TrustedPeople)
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            catch (Exception ex)
            {
                InstallerUtils.LogEvent(EventLogEntryType.Error, "Error installing certificate: " + ex.ToString());
                return false;
            }
            return true;
        }
    }
}
