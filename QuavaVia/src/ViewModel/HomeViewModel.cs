/*
 * Holds the list of app clients shown on the home screen and runs the check, update, install and
 * uninstall actions through an updater service, a clients manager and a sync manager. Three WMI
 * registry tree-change listeners watch machine-hive subkeys. On each event a handler stops every
 * listener in the shared container, syncs _clientLookup from the matching registry data, then
 * starts them again. _clientLookup maps AppId to the AppClient shown in AppClients. When
 * uninstalled apps are hidden, deleted clients move into _deletedHiddenApps, and they move back
 * when the setting is turned on. Initialize must run first: every refresh and sync handler returns
 * early while AppClients is still null.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using CalbeTor.Services;
using CalbeTor.Utils;
using CalbeTor.Utils.Listeners;
using TelmeVex;
using QuavaVia.Model;
using QuavaVia.Settings;

namespace QuavaVia.ViewModel;

public class HomeViewModel : ViewModelBase
{
    private AppClient _selectedApp;
    private RangeObservableCollection<AppClient> _appClients;
    private bool _appsRefreshing;
    private bool _updateBtnEnabled;
    private bool _uninstallBtnEnabled;
    private string _appBeingUpdated;
    private bool _updateRunning;

    /// <summary>
    /// Each WQL query fires when anything under one subtree of the machine hive changes;
    /// backslashes in the subkey names are doubled because a WQL string literal treats a backslash
    /// as an escape character.
    /// </summary>
    private static readonly string _updateClientsQuery =
        $"SELECT * FROM RegistryTreeChangeEvent WHERE Hive='{Constants.MachineRoot}' AND RootPath='{Constants.UpdateClientsSubKeyName.Replace("\\", "\\\\")}'";
    private static readonly string _updateClientStateQuery =
        $"SELECT * FROM RegistryTreeChangeEvent WHERE Hive='{Constants.MachineRoot}' AND RootPath='{Constants.UpdateClientStateSubKeyName.Replace("\\", "\\\\")}'";
    private static readonly string _updateManagementQuery =
        $"SELECT * FROM RegistryTreeChangeEvent WHERE Hive='{Constants.MachineRoot}' AND RootPath='{Constants.UpdateManagementSubKeyName.Replace("\\", "\\\\")}'";

    /// <summary>
    /// There is one listener per query; the constructor hands all three to the shared container, so
    /// they are always stopped and started as a group.
    /// </summary>
    private readonly WmiRegistryEventListener _updateClientsListener;
    private readonly WmiRegistryEventListener _updateClientStateListener;
    private readonly WmiRegistryEventListener _updateManagementListener;

    private readonly IWmiRegListenersContainer _wmiRegListenersContainer;
    private readonly IRegistryUtils _registryUtils;
    private readonly ClientsManager _clientsManager;
    private readonly SyncClientsManager _syncClientsManager;
    private readonly IUpdater _updater;

    public event Action? ViewerRestartPrompt;
    public event Action? NetworkNotAvailable;
    public event Action? MeteredConnectionNotAllowed;
    public event Action? EulaNotAccepted;

    /// <summary>
    /// Raised by OnUninstallCmd with an AppId to Name map of the selected apps;
    /// DoOmahaUninstallAsync takes a map of the same shape.
    /// </summary>
    public event Action<IDictionary<Guid, string>>? OmahaUninstallRequested;
    public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// Requires the executing assembly to carry an AssemblyCopyrightAttribute, since the cast
    /// result is dereferenced straight away.
    /// </summary>
    public string CopyrightCompany => ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute))).Copyright;

    public AppClient SelectedApp
    {
        get => _selectedApp;
        set => SetProperty(ref _selectedApp, value);
    }
    public RangeObservableCollection<AppClient> AppClients
    {
        get => _appClients;
        set => SetProperty(ref _appClients, value);
    }
    public bool AppsRefreshing
    {
        get => _appsRefreshing;
        // Turning refreshing on also forces the uninstall button off, but turning it off does not
        // enable the button again; HandleSelectedApps must run to recompute it.
        set
        {
            SetProperty(ref _appsRefreshing, value);
            if (value)
                UninstallBtnEnabled = false;
        }
    }
    public bool UpdateBtnEnabled
    {
        get => _updateBtnEnabled;
        set
        {
            // Every change is ignored while AppsRefreshing is true, disabling included, so callers
            // clear AppsRefreshing before setting this (see the end of OnUpdateCmd).
            if (_updateBtnEnabled != value && !AppsRefreshing)
                SetProperty(ref _updateBtnEnabled, value);
        }
    }
    public bool UninstallBtnEnabled
    {
        get => _uninstallBtnEnabled;
        set
        {
            if (_uninstallBtnEnabled != value)
                SetProperty(ref _uninstallBtnEnabled, value);
        }
    }
    public string AppInProcess
    {
        get => _appBeingUpdated;
        set => SetProperty(ref _appBeingUpdated, value);
    }
    public string AppTitle => "QuavaVia";
    public bool UpdateRunning
    {
        get => _updateRunning;
        set => SetProperty(ref _updateRunning, value);
    }
    public MyAsyncCommand CheckUpdatesCommand { get; set; }
    public MyAsyncCommand UpdateCommand { get; set; }
    public MyICommand UninstallCommand { get; set; }
    public MyICommand DeselectAll { get; set; }

    /// <summary>
    /// Listeners are created, subscribed and started before _clientsManager and _updater exist; any
    /// event that arrives this early is dropped, because each handler returns while AppClients is
    /// null.
    /// </summary>
    public HomeViewModel()
    {
        if (SettingsManager.DeveloperSettings.Enabled)
            Log.Instance.Info(GetType(), ">>> DevOptions Enabled <<<");

        _registryUtils = App.Current.Services.GetRequiredService<IRegistryUtils>();

        _updateClientsListener = new(_updateClientsQuery);
        _updateClientStateListener = new(_updateClientStateQuery);
        _updateManagementListener = new(_updateManagementQuery);

        _updateClientsListener.EventArrived += OnUpdateClientsListenerEventArrived!;
        _updateClientStateListener.EventArrived += OnUpdateClientStateListenerEventArrived!;
        _updateManagementListener.EventArrived += OnUpdateManagementListenerEventArrived!;

        _syncClientsManager = new(_registryUtils);
        _syncClientsManager.ClientsDeleted += OnSyncClientsManagerClientsDeleted!;

        _wmiRegListenersContainer = App.Current.Services.GetRequiredService<IWmiRegListenersContainer>();
        _wmiRegListenersContainer.AddListener(_updateClientsListener);
        _wmiRegListenersContainer.AddListener(_updateClientStateListener);
        _wmiRegListenersContainer.AddListener(_updateManagementListener);
        _wmiRegListenersContainer.StartAll();

        CheckUpdatesCommand = new(CheckUpdatesCmd);
        UpdateCommand = new(OnUpdateCmd);
        UninstallCommand = new(OnUninstallCmd);

        VerifyLogSettings(SettingsManager.LogSettings);

        DeselectAll = new(OnDeselectAllCmd);

        _clientsManager = new(_registryUtils);

        _updater = App.Current.Services.GetRequiredService<IUpdater>();
        _updater.UpdateClientStateChanged += OnUpdaterUpdateClientStateChanged;
        _updater.InstallComplete += OnUpdaterInstallComplete;
        _updater.UpdateStateChanged += OnUpdaterUpdateStateChanged;
        _updater.UpdateStatus += OnUpdaterUpdateStatus;
        _updater.ErrorOccurred += OnUpdaterErrorOccurred;
        _updater.DevRunUpdateCheck += OnDevRunUpdateCheck;

        // Both managers route their install triggers into the same handler, which runs the same
        // pre-action checks as the commands.
        _clientsManager.InstallTriggered += async (guid, name) => await OnAppInstallTriggeredAsync(guid, name);
        _syncClientsManager.InstallTriggered += async (guid, name) => await OnAppInstallTriggeredAsync(guid, name);
    }

    /// <summary>
    /// Listeners are stopped while the list and lookup are rebuilt, so the sync handlers never read
    /// a half-filled _clientLookup.
    /// </summary>
    public void Initialize()
    {
        AppsRefreshing = true;

        _wmiRegListenersContainer.StopAll();

        AppClients = new(_clientsManager.GetAppClients());

        // Cleared so a repeated Initialize does not hit duplicate keys; Dictionary.Add still
        // throws ArgumentException if the clients manager returns two clients with one AppId.
        _clientLookup.Clear();
        foreach (AppClient c in AppClients)
        {
            _clientLookup.Add(c.AppId, c);
        }

        if (!SettingsManager.DeveloperSettings.Enabled)
        {
            Methods.SetDefaultUpdateChannels(App.SystemFamily);
        }

        // With uninstalled apps hidden, every client flagged HasBeenDeleted moves from the lookup
        // and the list into _deletedHiddenApps.
        if (!SettingsManager.GeneralSettings.DisplayUninstalled)
        {
            SetDeletedHiddenApps(false, AppClients, _deletedHiddenApps, _clientLookup);
        }

        _wmiRegListenersContainer.StartAll();

        AppsRefreshing = false;
    }

    public void OnRefreshList()
    {
        RefreshList();
        // The log shows 0 when AppClients is null, because RefreshList also did nothing in that
        // case.
        int count = 0;
        if (AppClients != null)
        {
            count = AppClients.Where(x => x.Installed).Count();
        }
        Log.Instance.Info(GetType(), $"RefreshListCmd - Found [{count}] installed apps.");
    }

    public void OnDisplayUninstalledSet(bool value)
    {
        if (AppClients == null)
        {
            return;
        }
        SetDeletedHiddenApps(value, AppClients, _deletedHiddenApps, _clientLookup);
    }

    /// <summary>
    /// Recomputes both buttons from the current selection. Example: two selected apps where one has
    /// HasUpdate false gives Update off. If either is a system app or not installed, Uninstall goes
    /// off. Otherwise Uninstall goes on only when no refresh is running.
    /// </summary>
    public void HandleSelectedApps()
    {
        if (AppClients == null)
        {
            UpdateBtnEnabled = false;
            return;
        }

        // The query is deferred, so Count and both Any calls each enumerate AppClients again.
        IEnumerable<AppClient> selectedApps = AppClients.Where(s => s.Selected);
        if (selectedApps == null || selectedApps.Count() < 1)
        {
            UpdateBtnEnabled = false;
            UninstallBtnEnabled = false;
            return;
        }
        if (selectedApps.Any(s => s.HasUpdate == false))
            UpdateBtnEnabled = false;
        else
            UpdateBtnEnabled = true;

        if (selectedApps.Any(s => Methods.IsSystemApp(s.AppId) || !s.Installed))
        {
            UninstallBtnEnabled = false;
        }
        else if (!AppsRefreshing)
        {
            UninstallBtnEnabled = true;
        }
    }

    /// <summary>
    /// Only UpdateBtnEnabled is reset here, and that reset is ignored while AppsRefreshing is true.
    /// The uninstall button keeps its state.
    /// </summary>
    private void OnDeselectAllCmd()
    {
        if (AppClients == null)
        {
            return;
        }
        foreach (AppClient app in AppClients)
        {
            if (app.Selected)
            {
                app.Selected = false;
            }
        }
        UpdateBtnEnabled = false;
    }

    /// <summary>
    /// Writes the file-logging flag and the event log level to the registry only when the stored
    /// value differs from the settings.
    /// </summary>
    private void VerifyLogSettings(LogSettings logSettings)
    {
        if (!_registryUtils.CheckLogValueSet(logSettings.LongIntoFile))
        {
            _registryUtils.SetLogEnabled(logSettings.LongIntoFile);
        }
        if (!_registryUtils.CheckLogLevelSet((int)logSettings.EventLevel))
        {
            _registryUtils.SetEventLogLevel((int)logSettings.EventLevel);
        }
    }

    private void OnUpdaterErrorOccurred(string error)
    {
        Log.Instance.Error(GetType(), error);
    }

    /// <summary>
    /// A true state means the updater is about to change client state, so listeners pause. False
    /// refreshes the list, starts the listeners and clears the selection.
    /// </summary>
    private void OnUpdaterUpdateClientStateChanged(bool state)
    {
        if (state)
        {
            _wmiRegListenersContainer.StopAll();
            return;
        }

        RefreshList();

        _wmiRegListenersContainer.StartAll();

        OnDeselectAllCmd();
    }

    /// <summary>
    /// Runs only for a successful install of an app the registry reports as installed. It marks the
    /// backup client installed and not deleted, and sets its update permission to Always.
    /// </summary>
    private void OnUpdaterInstallComplete(Guid id, bool value)
    {
        if (!value)
            return;

        // restore values if app is installed. this prevents the
        // plugin from deleting additional props we added just for viewer
        if (_registryUtils.IsAppInstalled(id))
        {
            _registryUtils.SetBackupClientInstalledProp(id, true);
            _registryUtils.SetBackupClientDeletedProp(id, false);
            _registryUtils.SetUpdatePermissionType(id, UpdatePermissionType.Always);
        }
    }

    private void OnUpdaterUpdateStateChanged(bool state)
    {
        UpdateRunning = state;
        if (state)
        {
            return;
        }
        AppInProcess = null;
        string verValue = _registryUtils.GetAppVersion(Constants.QuavaViaAppId);
        if (!string.IsNullOrEmpty(verValue)
            && new Version(verValue).CompareTo(Assembly.GetExecutingAssembly().GetName().Version) > 0)
        {
            ViewerRestartPrompt?.Invoke();
        }
    }

    private void OnUpdaterUpdateStatus(string appName)
    {
        AppInProcess = Resources.WorkingOn + " " + appName;
    }

    /// <summary>
    /// The same command toggles. While an update runs, a press only asks the updater to stop;
    /// otherwise the selected apps are updated after the pre-action checks pass.
    /// </summary>
    private async Task OnUpdateCmd()
    {
        if (UpdateRunning)
        {
            _updater.StopUpdate();
            return;
        }

        AppsRefreshing = true;

        if (!await ShouldContinueWithAction())
        {
            AppsRefreshing = false;
            return;
        }

        IEnumerable<AppClient> selectedApps = AppClients.Where(s => s.Selected);
        // Keyed by AppId, so two selected clients with the same AppId would make Add throw.
        IDictionary<Guid, string> appsToInstall = new Dictionary<Guid, string>();
        foreach (AppClient app in selectedApps)
        {
            appsToInstall.Add(app.AppId, app.Name);
        }

        await _updater.UpdateAsync(appsToInstall);

        // AppsRefreshing is cleared first, because the UpdateBtnEnabled setter ignores changes
        // while it is true.
        AppsRefreshing = false;
        UpdateBtnEnabled = false;
    }

    /// <summary>
    /// Performs no uninstall itself; it only raises OmahaUninstallRequested, and only when at least
    /// one app is selected.
    /// </summary>
    private void OnUninstallCmd()
    {
        IEnumerable<AppClient> selectedApps = AppClients.Where(s => s.Selected);
        if (selectedApps != null && selectedApps.Count() > 0)
        {
            IDictionary<Guid, string> appsToRemove = new Dictionary<Guid, string>();
            foreach (AppClient selectedApp in selectedApps)
                appsToRemove.Add(selectedApp.AppId, selectedApp.Name);

            OmahaUninstallRequested?.Invoke(appsToRemove);
        }
    }
    /// <summary>
    /// Listeners stay stopped from before the server check until after the list refresh. Selection
    /// is cleared while AppsRefreshing is true, so the Update button reset inside OnDeselectAllCmd
    /// has no effect here.
    /// </summary>
    private async Task CheckUpdatesCmd()
    {
        AppsRefreshing = true;

        if (!await ShouldContinueWithAction())
        {
            AppsRefreshing = false;
            return;
        }

        _wmiRegListenersContainer.StopAll();
        OnDeselectAllCmd();

        Log.Instance.Info(GetType(), "Calling CheckForUpdates");
        UpdateChecker checker = new(_registryUtils);
        await checker.CheckForUpdates(App.Current.Services.GetRequiredService<IServerRequestsManager>(), false);

        // Waits two seconds before the registry is read again by RefreshList.
        await Task.Delay(2000);

        RefreshList();

        AppsRefreshing = false;
        _wmiRegListenersContainer.StartAll();
    }

    /// <summary>
    /// Selects the triggered app when it is in the list, but installs by id and name even when it
    /// is not.
    /// </summary>
    private async Task OnAppInstallTriggeredAsync(Guid id, string name)
    {
        AppsRefreshing = true;

        if (!await ShouldContinueWithAction())
        {
            AppsRefreshing = false;
            return;
        }

        OnDeselectAllCmd();

        AppClient? app = AppClients.FirstOrDefault(x => x.AppId == id);
        if (app != null)
        {
            SelectedApp = app;
        }

        await _updater.InstallAsync(id, name);

        AppsRefreshing = false;
    }
    /// <summary>
    /// Stopping the listeners around the sync means registry writes made during it are not
    /// delivered as new events.
    /// </summary>
    private void OnUpdateClientsListenerEventArrived()
    {
        if (AppClients == null)
        {
            return;
        }

        _wmiRegListenersContainer.StopAll();
        _syncClientsManager.SyncWithClientsData(_clientLookup);
        _wmiRegListenersContainer.StartAll();
    }

    private void OnUpdateClientStateListenerEventArrived()
    {
        if (AppClients == null)
        {
            return;
        }

        _wmiRegListenersContainer.StopAll();
        _syncClientsManager.SyncWithClientStateData(_clientLookup);
        _wmiRegListenersContainer.StartAll();
    }

    /// <summary>
    /// After the sync, the Update button follows SelectedApp.HasUpdate; the change is ignored while
    /// a refresh is running.
    /// </summary>
    private void OnUpdateManagementListenerEventArrived()
    {
        if (AppClients == null)
        {
            return;
        }

        _wmiRegListenersContainer.StopAll();
        _syncClientsManager.SyncWithUpdateManagementData(_clientLookup);
        _wmiRegListenersContainer.StartAll();

        if (SelectedApp == null)
            return;

        if (SelectedApp.HasUpdate)
        {
            UpdateBtnEnabled = true;
            return;
        }

        UpdateBtnEnabled = false;
    }

    #region refresh-list

    /// <summary>
    /// Keyed by AppId. These are the clients currently shown, and every sync step reads and updates
    /// this map.
    /// </summary>
    private readonly Dictionary<Guid, AppClient> _clientLookup = new();

    /// <summary>
    /// Deleted clients taken out of view, keyed by AppId, kept so they can be restored when
    /// uninstalled apps are displayed again.
    /// </summary>
    private IDictionary<Guid, AppClient> _deletedHiddenApps = new Dictionary<Guid, AppClient>();

    /// <summary>
    /// Ids that are not in the map are ignored. Each match moves into _deletedHiddenApps and out of
    /// the map, and then out of the visible collection.
    /// </summary>
    private void HideDeletedApps(HashSet<Guid> idsSet, IDictionary<Guid, AppClient> appClientsMap)
    {
        List<AppClient> itemsToRemove = idsSet.Where(appClientsMap.ContainsKey).Select(id => appClientsMap[id]).ToList();

        if (!itemsToRemove.Any())
            return;

        foreach (AppClient item in itemsToRemove)
        {
            if (!_deletedHiddenApps.ContainsKey(item.AppId))
                _deletedHiddenApps.Add(item.AppId, item);

            appClientsMap.Remove(item.AppId);
        }

        // The bound collection is changed through the WPF dispatcher, since collections bound to
        // WPF views must be changed on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            AppClients.RemoveRange(itemsToRemove);
        });
    }

    /// <summary>
    /// The backup client map is read from the registry once and shared by the first two steps.
    /// Deleted-hidden clients are reconciled first, then the live map is synced with backup,
    /// Clients, ClientState and UpdateManagement data in that order.
    /// </summary>
    private void SyncAppClients(IDictionary<Guid, AppClient> appClientsMap)
    {
        Log.Instance.Info(GetType(), "*SyncApps*");

        IReadOnlyDictionary<Guid, BackupClient> backupClientsMap = _registryUtils.GetBackupClientsMap().AsReadOnly();

        _syncClientsManager.SyncDeletedHiddenApps(_deletedHiddenApps, backupClientsMap);

        _syncClientsManager.SyncWithBackupClients(appClientsMap, backupClientsMap);

        _syncClientsManager.SyncWithClientsData(appClientsMap);

        _syncClientsManager.SyncWithClientStateData(appClientsMap);

        _syncClientsManager.SyncWithUpdateManagementData(appClientsMap);
    }

    /// <summary>
    /// Does nothing before Initialize has built AppClients; listeners are paused for the whole
    /// sync.
    /// </summary>
    private void RefreshList()
    {
        if (AppClients == null)
        {
            return;
        }

        _wmiRegListenersContainer?.StopAll();

        SyncAppClients(_clientLookup);

        _syncClientsManager?.SyncActualClientsWithLookup(AppClients, _clientLookup);

        _wmiRegListenersContainer?.StartAll();
    }

    /// <summary>
    /// Moves deleted clients between the view and the hidden store. Example: with lookup {A, B
    /// deleted, C deleted}, hiding leaves lookup {A} and store {B, C} and removes B and C from the
    /// list. Showing puts B and C back into the lookup and the list, then empties the store. Any
    /// null argument returns with no change.
    /// </summary>
    private void SetDeletedHiddenApps(
        bool showHidden,
        RangeObservableCollection<AppClient> appClients,
        IDictionary<Guid, AppClient> deletedHiddenApps,
        IDictionary<Guid, AppClient> clientLookup)
    {
        if (appClients == null || deletedHiddenApps == null || clientLookup == null)
        {
            return;
        }

        if (showHidden)
        {
            foreach (AppClient client in deletedHiddenApps.Values)
            {
                if (!clientLookup.ContainsKey(client.AppId))
                    clientLookup.Add(client.AppId, client);
            }

            appClients.AddRange(deletedHiddenApps.Values);

            deletedHiddenApps.Clear();
        }
        else
        {
            // Selected from the lookup rather than from appClients, so only clients that are both
            // tracked and flagged HasBeenDeleted are hidden.
            List<AppClient> list = clientLookup.Where(x => x.Value.HasBeenDeleted).Select(x => x.Value).ToList();
            if (list.Count == 0)
                return;

            foreach (AppClient client in list)
            {
                if (!deletedHiddenApps.ContainsKey(client.AppId))
                    deletedHiddenApps.Add(client.AppId, client);

                clientLookup.Remove(client.AppId);
            }

            appClients.RemoveRange(list);
        }
    }

    /// <summary>
    /// With uninstalled apps displayed, deleted clients stay in the list.
    /// </summary>
    private void OnSyncClientsManagerClientsDeleted(HashSet<Guid> ids)
    {
        if (!SettingsManager.GeneralSettings.DisplayUninstalled)
        {
            HideDeletedApps(ids, _clientLookup);
        }
    }

    #endregion refresh-list

    /// <summary>
    /// Checks run in a fixed order: EULA, metered network, then network reachability. The first one
    /// that fails raises its event and returns false. The metered-network probe runs only when the
    /// registry does not allow metered use.
    /// </summary>
    private async Task<bool> ShouldContinueWithAction()
    {
        if (Methods.GetEulaRequired())
        {
            EulaNotAccepted?.Invoke();
            return false;
        }

        if (!_registryUtils.IsAllowedToUseInMeteredConnection() && MeteredNetworkCheck.MeteredNetworkCheck.IsOnMeteredNetwork())
        {
            MeteredConnectionNotAllowed?.Invoke();
            return false;
        }

        if (!await App.Current.Services.GetRequiredService<IServerRequestsManager>().IsNetworkAvailableAsync())
        {
            NetworkNotAvailable?.Invoke();
            return false;
        }
        return true;
    }

    private void OnDevRunUpdateCheck(bool value)
    {
        AppsRefreshing = value;
    }

    /// <summary>
    /// Runs the uninstall loop on a thread pool thread. Any exception stops the remaining clients
    /// and is logged. The finally block always ends the refresh, disables the uninstall button and
    /// reapplies hide or show for deleted apps under the current setting.
    /// </summary>
    public async Task DoOmahaUninstallAsync(IDictionary<Guid, string> clients)
    {
        AppsRefreshing = true;
        try
        {
            await Task.Run(() =>
            {
                foreach (var client in clients)
                {
                    // Uninstall keys are looked up by display name, not by AppId. One name can map
                    // to several subkeys, each with its own registry view, and each is uninstalled
                    // in turn.
                    if (_registryUtils.TryGetAppUninstallKeyNames(client.Value, out Dictionary<string, RegistryView> subKeys))
                    {
                        Guid appId = client.Key;

                        // System apps are skipped without logging, but only once their uninstall
                        // keys are found; apps with no keys get the warning instead.
                        if (Methods.IsSystemApp(appId))
                        {
                            continue;
                        }

                        foreach (var subKey in subKeys)
                        {
                            Log.Instance.Info(GetType(), "Uninstalling " + client.Value);

                            // Only a successful uninstall clears the selection, removes the
                            // client's registry data and clears its leftover preferences.
                            if (Methods.DoUninstall(subKey.Key, subKey.Value))
                            {
                                AppClient? app = AppClients.FirstOrDefault(x => x.AppId.CompareTo(appId) == 0);
                                if (app != null)
                                {
                                    app.Selected = false;
                                }
                                _registryUtils.CleanupUninstalledClient(appId);
                                Methods.ClearOrphanAppPropsFromPrefs(appId);
                            }
                        }
                    }
                    else
                    {
                        Log.Instance.Warning(GetType(), "Couldn't get uninstall str for " + client.Value);
                    }
                }
            });
        }
        catch (Exception e)
        {
            Log.Instance.Error(GetType(), e.Message, e);
        }
        finally
        {
            AppsRefreshing = false;
            UninstallBtnEnabled = false;
            SetDeletedHiddenApps(SettingsManager.GeneralSettings.DisplayUninstalled, AppClients, _deletedHiddenApps, _clientLookup);
        }
    }
}
