/*
 * Backs the application menu by mirroring logging, display, metered-connection and developer
 * options from the settings manager into bindable flags. Menu commands become registry writes,
 * dialogs, or events raised for the owning view. Property setters change the in-memory settings,
 * while the log commands write the registry; the event log level reaches settings only when the
 * view closes. Developer commands toggle developer options, open the channel and uninstall
 * dialogs, and start or stop an update check, with the updater reporting back whether a check is
 * running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using CalbeTor.Services;
using TelmeVex;
using QuavaVia.Model;
using QuavaVia.Settings;
using QuavaVia.View;

namespace QuavaVia.ViewModel
{
    public class MenuViewModel : ViewModelBase
    {
        #region Private Members

        private bool _logEnabled;
        private bool _logEventViewerWarnErrorEnabled;
        private bool _logEventViewerWarnErrorControlEnabled;
        private bool _logEventViewerAllEnabled;
        private bool _displayUninstalled;
        private bool _meteredConnectionAllowed;
        private bool _devOptionsEnabled;

        #endregion

        #region Public Members

        public MyICommand<bool> LogEnabledCommand { get; set; }

        public MyICommand<bool> LogEventViewerWarnErrorEnabledCommand { get; set; }

        public MyICommand<bool> LogLogEventViewerAllEnabledCommand { get; set; }

        public MyICommand RefreshListCommand { get; set; }

        public MyICommand EnableDevOptionsCommand { get; set; }
        
        public MyICommand CloseAppCommand { get; set; }

        public MyICommand OpenAboutCommand { get; set; }

        public MyAsyncCommand SetChannelsCommand { get; set; }

        public MyAsyncCommand RunUpdateTaskCommand { get; set; }

        public MyICommand UninstallOmahaCommand { get; set; }

        public MyICommand UninstallAllCommand { get; set; }

        public event Action OnRefreshList;

        public event Action<bool> OnDisplayUninstalledSet;

        public event Action UninstallOmahaRequested;

        public event Action UninstallAllRequested;

        public event Action NetworkNotAvailable;

        
        /// <summary>
        /// Only the settings value changes here; the registry is written by LogEnabledCommand.
        /// </summary>
        public bool LogEnabled
        {
            get => _logEnabled;
            set
            {
                SetProperty(ref _logEnabled, value);

                SettingsManager.LogSettings.LongIntoFile = value;
            }
        }

        public bool LogEventViewerWarnErrorEnabled
        {
            get => _logEventViewerWarnErrorEnabled;
            set
            {
                SetProperty(ref _logEventViewerWarnErrorEnabled, value);
            }
        }

        public bool LogEventViewerWarnErrorControlEnabled
        {
            get => _logEventViewerWarnErrorControlEnabled;
            set
            {
                SetProperty(ref _logEventViewerWarnErrorControlEnabled, value);
            }
        }

        /// <summary>
        /// The warn-and-error control is enabled exactly when All is off, since All already covers
        /// warnings and errors.
        /// </summary>
        public bool LogEventViewerAllEnabled
        {
            get => _logEventViewerAllEnabled;
            set
            {
                SetProperty(ref _logEventViewerAllEnabled, value);

                if (value)
                {
                    LogEventViewerWarnErrorControlEnabled = false;
                }
                else
                {
                    LogEventViewerWarnErrorControlEnabled = true;
                }
            }
        }

        /// <summary>
        /// Stores the choice in settings and passes it to subscribers, which decide how the list
        /// changes.
        /// </summary>
        public bool DisplayUninstalled
        {
            get => _displayUninstalled;
            set
            {
                SetProperty(ref _displayUninstalled, value);

                SettingsManager.GeneralSettings.DisplayUninstalled = value;

                OnDisplayUninstalledSet?.Invoke(value);
            }
        }

        /// <summary>
        /// Each set, changed or not, calls the registry write and then updates settings.
        /// </summary>
        public bool MeteredConnectionAllowed
        {
            get => _meteredConnectionAllowed;
            set
            {
                SetProperty(ref _meteredConnectionAllowed, value);

                HandleMeteredConnectionAllowedSet(value);

                SettingsManager.SpecialSettings.MeteredConnectionAllowed = value;
            }
        }

        public bool DevOptionsEnabled
        {
            get => _devOptionsEnabled;
            set
            {
                SetProperty(ref _devOptionsEnabled, value);
            }
        }

        private string _runUpdateTaskCmdTxt;
        public string RunUpdateTaskCmdTxt
        {
            get => _runUpdateTaskCmdTxt;
            set
            {
                SetProperty(ref _runUpdateTaskCmdTxt, value);
            }
        }

        /// <summary>
        /// Derived from the two check boxes, with All taking precedence. Warn on and All off gives
        /// WarnAndError, All on gives All whatever Warn is, and both off gives None.
        /// </summary>
        private LogSettings.LogEventLevel LogEventLevel
        {
            get
            {
                if (LogEventViewerWarnErrorEnabled && !LogEventViewerAllEnabled)
                {
                    return LogSettings.LogEventLevel.WarnAndError;
                }

                if (LogEventViewerAllEnabled)
                {
                    return LogSettings.LogEventLevel.All;
                }

                return LogSettings.LogEventLevel.None;
            }
        }

        #endregion

        #region Constructor

        private readonly IRegistryUtils _registryUtils;

        /// <summary>
        /// _registryUtils is resolved first because the MeteredConnectionAllowed assignment below
        /// already writes through it.
        /// </summary>
        public MenuViewModel()
        {
            _registryUtils = App.Current.Services.GetRequiredService<IRegistryUtils>();

            _updater = App.Current.Services.GetRequiredService<IUpdater>();

            LogEnabledCommand = new MyICommand<bool>(OnLogEnabledCommand);

            LogEventViewerWarnErrorEnabledCommand = new MyICommand<bool>(OnLogEventViewerWarnErrorEnabledCommand);

            LogLogEventViewerAllEnabledCommand = new MyICommand<bool>(OnLogLogEventViewerAllEnabledCommand);

            RefreshListCommand = new MyICommand(RefreshListCmd);

            EnableDevOptionsCommand = new MyICommand(OnEnableDevOptionsCmd);

            CloseAppCommand = new MyICommand(OnCloseAppCommand);

            OpenAboutCommand = new MyICommand(OnOpenAboutCommand);

            SetChannelsCommand = new MyAsyncCommand(OnSetChannelsCmdAsync);

            RunUpdateTaskCommand = new MyAsyncCommand(OnRunUpdateTaskCommandAsync);

            UninstallOmahaCommand = new MyICommand(OnUninstallOmahaCommand);

            UninstallAllCommand = new MyICommand(OnUninstallAllCommand);

            // Restoring the stored values goes through the setters, so they write back to
            // settings. The metered value is also written to the registry, and
            // OnDisplayUninstalledSet is raised.
            LogEnabled = SettingsManager.LogSettings.LongIntoFile;

            LogEventViewerWarnErrorControlEnabled = true;

            DisplayUninstalled = SettingsManager.GeneralSettings.DisplayUninstalled;

            MeteredConnectionAllowed = SettingsManager.SpecialSettings.MeteredConnectionAllowed;

            // Keeps _updateRunning in step with the updater so the same command can start a check
            // or stop a running one.
            _updater.DevRunUpdateCheck += OnDevRunUpdateCheck;

            RunUpdateTaskCmdTxt = "Run Update Task";

            // Restores the check boxes only; setting the properties runs no command, so no
            // registry write happens here.
            switch (SettingsManager.LogSettings.EventLevel)
            {
                case LogSettings.LogEventLevel.WarnAndError:
                    LogEventViewerWarnErrorEnabled = true;
                    break;
                case LogSettings.LogEventLevel.All:
                    LogEventViewerAllEnabled = true;
                    break;
                case LogSettings.LogEventLevel.None:
                default:
                    break;
            }

            DevOptionsEnabled = SettingsManager.DeveloperSettings.Enabled;
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// The event log level is stored in settings only when the view closes, taken from the
        /// check box state at that time.
        /// </summary>
        public override void OnViewClosing()
        {
            base.OnViewClosing();

            SettingsManager.LogSettings.EventLevel = LogEventLevel;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Pauses the WMI registry listeners, then shows a borderless modal window that works on
        /// the given clients; the listeners are not restarted here.
        /// </summary>
        public void DoOmahaUninstall(ICollection<Client> clients)
        {
            var wmiRegListeners = App.Current.Services.GetRequiredService<IWmiRegListenersContainer>();

            wmiRegListeners.StopAll();

            var window = new Window
            {
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                Height = 40,
                Width = 400,
                Content = new DevUninstallOmahaView(clients)
            };
            window.ShowDialog();
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Hides all the IO calls to the back-end installer.
        /// </summary>
        private void OnLogEnabledCommand(bool enabled)
        {
            _registryUtils.SetLogEnabled(enabled);
        }

        /// <summary>
        /// Checks state of LogEventViewerWarnErrorEnabled and executes external call required.
        /// </summary>
        private void OnLogEventViewerWarnErrorEnabledCommand(bool value)
        {

            // While All is on the registry already holds All, so toggling warn-and-error writes
            // nothing.
            if (value && !LogEventViewerAllEnabled)
            {
                _registryUtils.SetEventLogLevel((int)UninstallerRegValueEventLevel.WarnAndError);
            }
            else if (!value && !LogEventViewerAllEnabled)
            {
                _registryUtils.SetEventLogLevel((int)UninstallerRegValueEventLevel.None);
            }
        }

        /// <summary>
        /// Checks state of LogEventViewerAllEnabled and executes external call required.
        /// </summary>
        private void OnLogLogEventViewerAllEnabledCommand(bool value)
        {
            // Switching All off clears warn-and-error too, so the registry level goes to None. For
            // example, with both on, unchecking All leaves both off and the level at None.
            if (!value && LogEventViewerWarnErrorEnabled)
            {
                LogEventViewerWarnErrorEnabled = false;

                _registryUtils.SetEventLogLevel((int)UninstallerRegValueEventLevel.None);
            }
            else if (value)
            {
                _registryUtils.SetEventLogLevel((int)UninstallerRegValueEventLevel.All);
            }
            else
            {
                _registryUtils.SetEventLogLevel((int)UninstallerRegValueEventLevel.None);
            }
        }

        private void RefreshListCmd()
        {
            OnRefreshList?.Invoke();
        }

        private void OnEnableDevOptionsCmd()
        {
            // Enabling requires the password dialog to return true; closing it any other way
            // leaves the options off and saves nothing.
            if (!DevOptionsEnabled)
            {
                var window = new Window
                {
                    Title = "Enter password to enable developer options",
                    ResizeMode = ResizeMode.NoResize,
                    Width = 400,
                    Height = 125,
                    Content = new DevPasswdPrompt()
                };

                if (window.ShowDialog() == true)
                {
                    DevOptionsEnabled = true;
                }
                else
                {
                    return;
                }
            }
            else
            {
#region Clear installed channels

                // Disabling first resets the channel keys to the defaults for the system family.
                // It then deletes backup entries of apps that are not installed and whose cohort
                // resolves to a channel other than that family.
                var channels = Constants.UpdateChannels;

                var family = App.SystemFamily;

                Methods.SetDefaultUpdateChannels(family);   //Set channel keys to default values

                var backupClients = _registryUtils.GetBackupClients();

                foreach (var backupClient in backupClients)   
                {
                    if(backupClient.Installed)
                    {
                        continue;
                    }

                    var appId = backupClient.AppId;
                    var cohort = Methods.GetCohort(in appId);
                    var channel = Methods.ResolveUpdateChannel(in cohort, in channels);
                    
                    // Entries with no resolvable channel, or on the family's own channel, are
                    // kept.
                    if(channel == null || channel == family)
                    {
                        continue;
                    }

                    _registryUtils.DeleteBackupClient(backupClient.AppId);
                }
#endregion
                DevOptionsEnabled = false;
            }

            Log.Instance.Info(GetType(), $"DevOptions set to [{DevOptionsEnabled}]");

            // Unlike the other menu settings, this one is written to the file at once.
            SettingsManager.DeveloperSettings.Enabled = DevOptionsEnabled;

            SettingsManager.Save();
        }

        private void OnCloseAppCommand()
        {
            Application.Current.Shutdown();
        }

        private void OnOpenAboutCommand()
        {
            var window = new Window
            {
                Title = Resources.About,
                ResizeMode = ResizeMode.NoResize,
                Width = 450,
                Height = 230,
                Content = new AboutView()
            };
            window.ShowDialog();
        }

        private void HandleMeteredConnectionAllowedSet(bool value)
        {
            _registryUtils.SetAllowedToUseInMeteredConnection(value);
        }

        private async Task OnSetChannelsCmdAsync()
        {
            var requestManager = App.Current.Services.GetRequiredService<IServerRequestsManager>();

            // With no network the dialog is not shown; NetworkNotAvailable lets the view report it
            // instead.
            if (!await requestManager.IsNetworkAvailableAsync())
            {
                NetworkNotAvailable?.Invoke();
                return;
            }

            var window = new Window
            {
                Title = "Set Channels",
                Width = 760,
                Height = 500,
                Content = new DevSetChannelView()
            };
            window.ShowDialog();
        }

        private readonly IUpdater _updater;

        private bool _updateRunning;

        /// <summary>
        /// One command toggles both ways. While the updater reports a running check it ends the
        /// updater processes; otherwise it starts a check and awaits it.
        /// </summary>
        private async Task OnRunUpdateTaskCommandAsync()
        {
            if(_updateRunning)
            {
                Methods.TerminateUpdaterProcesses();
            }
            else
            {
                await _updater.DevStartUpdateCheckAsync();
            }
        }

        /// <summary>
        /// Handler of IUpdater.DevRunUpdateCheck; the value is true while a check runs.
        /// </summary>
        private void OnDevRunUpdateCheck(bool value)
        {
            _updateRunning = value;
        }

        /// <summary>
        /// Only raises the event; choosing the clients and calling the uninstall is left to the
        /// subscriber.
        /// </summary>
        private void OnUninstallOmahaCommand()
        {
            UninstallOmahaRequested?.Invoke();
        }

        /// <summary>
        /// Raises UninstallAllRequested; the work itself is done by its subscriber.
        /// </summary>
        private void OnUninstallAllCommand()
        {
            UninstallAllRequested?.Invoke();
        }




#endregion
}
}
