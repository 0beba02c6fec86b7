/*
 * Lets a developer see each registered app and move it to a different update channel. Initialize
 * fills UpdateChannels from Constants. It then fetches the app list and the newest server versions
 * at the same time and merges them into AppClients, adding install state and the local version
 * from the registry. Selecting an app copies its name and, if it has a channel, selects the
 * matching entry in UpdateChannels. SetChannelCmd writes SelectedChannel for SelectedApp and
 * copies it onto the app only when the write reports success. Initialize has to run before any
 * selection, because OnAppSelected reads UpdateChannels.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using CalbeTor.Services;
using QuavaVia.Model;
using AppResponse = CalbeTor.ServerAPIManagement.AppResponse;

namespace QuavaVia.ViewModel;

public class DevSetChannelsViewModel : ViewModelBase
{
    #region Fields

    private ObservableCollection<DevAppClient> _appClients;
    private DevAppClient _selectedApp;
    private string _appName;
    private bool _appsRefreshing;
    private ObservableCollection<string> _updateChannels;
    private string _selectedChannel;
    /// <summary>
    /// Resolved from the service container and used for install checks and local version lookups.
    /// </summary>
    private readonly IRegistryUtils _registryUtils;

    #endregion

    public ObservableCollection<DevAppClient> AppClients
    {
        get => _appClients;
        set => SetProperty(ref _appClients, value);
    }

    public DevAppClient SelectedApp
    {
        get => _selectedApp;
        set
        {
            SetProperty(ref _selectedApp, value);
            AppName = value.Name;
            // An app with no channel leaves SelectedChannel at whatever it held before.
            if (value.Channel != null)
                OnAppSelected(value.Channel);
        }
    }

    public string AppName
    {
        get => _appName;
        set => SetProperty(ref _appName, value);
    }

    public bool AppsRefreshing
    {
        get => _appsRefreshing;
        set => SetProperty(ref _appsRefreshing, value);
    }

    public ObservableCollection<string> UpdateChannels
    {
        get => _updateChannels;
        set => SetProperty(ref _updateChannels, value);
    }

    public string SelectedChannel
    {
        get => _selectedChannel;
        set => SetProperty(ref _selectedChannel, value);
    }

    public MyICommand<string> SetChannelCmd { get; set; }

    #region Constructor

    public DevSetChannelsViewModel()
    {
        _registryUtils = App.Current.Services.GetRequiredService<IRegistryUtils>();
        SetChannelCmd = new MyICommand<string>(OnSetChannelCmd);
    }

    #endregion

    #region Other methods

    public async Task Initialize()
    {
        // Stays true for the whole load and is cleared only after the dispatcher work has been
        // awaited.
        AppsRefreshing = true;
        await Application.Current.Dispatcher.Invoke(async () =>
        {
            var serverRequestsManager = App.Current.Services.GetRequiredService<IServerRequestsManager>();
            // Filled before the merge, so that server cohort names below can be checked against
            // it.
            UpdateChannels = new ObservableCollection<string>(Constants.UpdateChannels);
            var appListTask = serverRequestsManager.GetAppListAsync();
            var lastVersionTask = GetLatestAppsFromServer(serverRequestsManager);
            // Both requests run at the same time, so the awaits that follow only read results that
            // are already there.
            await Task.WhenAll(appListTask, lastVersionTask);
            var appList = await appListTask;
            var lastVersions = await lastVersionTask;
            AppClients = new ObservableCollection<DevAppClient>();
            foreach (var client in appList)
            {
                var appId = client.AppId;
                // Apps with an empty AppId get no row at all.
                if (appId == Guid.Empty)
                    continue;
                var devClient = new DevAppClient()
                    { AppId = appId, Name = client.Name, IsInstalled = _registryUtils.IsAppInstalled(appId) };
                var lastVersion = lastVersions.FirstOrDefault(x => x.AppId == client.AppId);
                if (lastVersion != null)
                {
                    var version = new Version(lastVersion.Major, lastVersion.Minor, lastVersion.Build,
                        lastVersion.Patch);
                    devClient.ServerVersion = version + Environment.NewLine;
                    var cohorts = lastVersion.Cohort.Split(";");
                    foreach (var cohort in cohorts)
                    {
                        var chan = UpdateChannels.FirstOrDefault(x => x == cohort);
                        if (chan != null)
                            devClient.ServerVersion += $"[{chan}]";
                    }
                }

                // The channel comes from the client's Identifier parsed as a Guid. When GetCohort
                // returns nothing, Channel stays null, so selecting this app later does not change
                // SelectedChannel.
                var clientGuid = new Guid(client.Identifier);
                var channel = clientGuid.GetCohort();
                if (!string.IsNullOrEmpty(channel))
                    devClient.Channel = channel;
                // A local version is read only for installed apps.
                if (devClient.IsInstalled)
                    devClient.Version = _registryUtils.GetAppVersion(appId);
                AppClients.Add(devClient);
            }
        });
        AppsRefreshing = false;
    }

    private void OnAppSelected(string channel)
    {
        // FirstOrDefault returns null when the channel is not in the list, which clears the
        // selection.
        SelectedChannel = UpdateChannels.FirstOrDefault(x => x == channel);
    }

    private void OnSetChannelCmd(string obj)
    {
        // The command parameter is not used. The command works on the current selections and does
        // nothing if either one is missing.
        if (SelectedApp == null || SelectedChannel == null)
            return;
        var guid = SelectedApp.AppId;
        var channel = SelectedChannel;
        // The displayed Channel is updated only on success.
        if (guid.SetUpdateChannel(in channel))
        {
            SelectedApp.Channel = SelectedChannel;
        }
    }

    private async Task<ICollection<VersionResponse>> GetLatestAppsFromServer(IServerRequestsManager serverRequestsManager)
    {
        var appDictionary = await serverRequestsManager.GetAppsAsync();
        ICollection<VersionResponse> versionResponses = new Collection<VersionResponse>();

        foreach (var client in appDictionary.Values)
        {
            if (client?.Versions != null && client.Versions.Any())
            {
                var latestVersion = client.Versions
                    .MaxBy(v => new Version(v.Major, v.Minor, v.Build, v.Patch));

                if (latestVersion != null)
                {
                    versionResponses.Add(latestVersion);
                }
            }
        }

        return versionResponses;
    }

    #endregion
}
