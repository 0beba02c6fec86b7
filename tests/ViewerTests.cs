using System.Collections.Specialized;
using CalbeTor.Model;
using CalbeTor.Utils;
using QuavaVia;
using QuavaVia.Model;
using QuavaVia.Settings;
using Xunit;

namespace Tests;

/// <summary>
/// The viewer's classes that use no WPF type, over the stand-in registry. No app's update
/// permission changes here: that setter reaches App.Current, which needs WPF.
/// </summary>
[Collection(nameof(Machine))]
public sealed class ViewerTests : IDisposable
{
    private static readonly Guid A = Guid.Parse("{11111111-1111-1111-1111-111111111111}");
    private static readonly Guid B = Guid.Parse("{22222222-2222-2222-2222-222222222222}");
    private static readonly Guid N = Guid.Parse("{44444444-4444-4444-4444-444444444444}");
    private static readonly Guid D = Guid.Parse("{55555555-5555-5555-5555-555555555555}");

    private readonly Machine _machine = new Machine().Enter();
    private readonly RegistryUtils _registryUtils = new();

    public ViewerTests()
    {
        _machine.WriteRegistry(new Dictionary<string, object>
        {
            [$@"{Machine.UpdateKey}\Clients\{A:B}"] = new { name = "A", pv = "1.0.0.0" },
            [$@"{Machine.UpdateKey}\UpdateManagement\{A:B}"] = new { NewVersion = "1.0.0.0", UpdatePermission = 2 },
            [$@"{Machine.UpdateKey}\ClientState\{A:B}"] = new { InstallTime = 86400 },
            [$@"{Machine.UpdateKey}\Clients\{B:B}"] = new { name = "B", pv = "1.0.0.0" },
            [$@"{Machine.UpdateKey}\Backup\{B:B}"] = new { Name = "B", Installed = 0, HasBeenDeleted = 1, LatestKnownVersion = "2.0.0.0" },
            [$@"{Machine.UpdateKey}\Backup\{N:B}"] = new { Name = "N", Installed = 1, HasBeenDeleted = 1, LatestKnownVersion = "3.0.0.0" },
            [$@"{Machine.UpdateKey}\Backup\{D:B}"] = new { Name = "D", Installed = 0, HasBeenDeleted = 1, LatestKnownVersion = "1.0.0.0" }
        });
    }

    public void Dispose() => _machine.Dispose();

    [Fact]
    public void GetAppClientsListsInstalledNewAndDeletedAppsAndDropsAStaleNewVersion()
    {
        var apps = new ClientsManager(_registryUtils).GetAppClients().ToDictionary(app => app.AppId);

        Assert.True(apps[A].Installed);
        // The stale NewVersion is dropped both from the listed app and from the registry.
        Assert.Null(apps[A].NewVersion);
        Assert.Null(_registryUtils.GetUpdateManagementData(A).NewVersion);
        Assert.Equal("2.0.0.0", apps[B].NewVersion);
        Assert.Equal("2.0.0.0", _registryUtils.GetUpdateManagementData(B).NewVersion);
        Assert.True(apps[N].IsNewApp);
        Assert.Equal("3.0.0.0", apps[N].VersionForNewApp);
        Assert.True(apps[D].HasBeenDeleted);
        Assert.False(apps[D].IsNewApp);
        // The registry backup entry for D is marked deleted too.
        Assert.True(_registryUtils.GetBackupClientsMap()[D].HasBeenDeleted);
    }

    [Fact]
    public void SyncsFollowTheRegistryAndMarkAnAppThatLeftItDeleted()
    {
        var manager = new SyncClientsManager(_registryUtils);
        var map = new Dictionary<Guid, AppClient>
        {
            [A] = new() { AppId = A, Name = "old", Version = "0.9.0.0", Installed = true },
            [D] = new() { AppId = D, Name = "D", Version = "1.0.0.0", Installed = true, NewVersion = "1.1.0.0" }
        };
        HashSet<Guid>? deleted = null;
        // The event passes the set of ids that left the registry.
        manager.ClientsDeleted += ids => deleted = ids;

        // The backup sync runs first and adds N. A's NewVersion is set just before the
        // UpdateManagement sync, which then reads 1.2.
        manager.SyncWithBackupClients(map, _registryUtils.GetBackupClientsMap().AsReadOnly());
        manager.SyncWithClientsData(map);
        manager.SyncWithClientStateData(map);
        _registryUtils.SetNewVersion(A, new Version(1, 2));
        manager.SyncWithUpdateManagementData(map);

        Assert.Equal([A, N, D], map.Keys.Order());
        Assert.Equal("3.0.0.0", map[N].VersionForNewApp);
        Assert.Equal(("A", "1.0.0.0", 86400), (map[A].Name, map[A].Version, map[A].InstallTimeSec));
        Assert.Equal("1.2", map[A].NewVersion);
        Assert.Equal([D], deleted);
        Assert.True(map[D].HasBeenDeleted);
        // A deleted app loses its NewVersion, and its backup entry is no longer installed.
        Assert.Null(map[D].NewVersion);
        Assert.False(_registryUtils.GetBackupClientsMap()[D].Installed);
    }

    [Fact]
    public void SyncDeletedHiddenAppsPrunesTheHiddenStoreAndAddsNoNewApp()
    {
        var gone = Guid.Parse("{66666666-6666-6666-6666-666666666666}");
        var hidden = new Dictionary<Guid, AppClient>
        {
            [D] = new() { AppId = D, Name = "D", HasBeenDeleted = true },
            [gone] = new() { AppId = gone, Name = "gone", HasBeenDeleted = true }
        };

        // "gone" has no backup entry and is pruned. N has a backup entry but is not hidden, and it
        // is not added.
        new SyncClientsManager(_registryUtils).SyncDeletedHiddenApps(hidden, _registryUtils.GetBackupClientsMap().AsReadOnly());

        Assert.Equal([D], hidden.Keys);
    }

    [Fact]
    public void SyncActualClientsWithLookupUpdatesRemovesAndAddsInOneChangeEach()
    {
        var kept = new AppClient { AppId = A, Name = "A" };
        // The collection holds A and D, and the lookup holds A and N, so D must leave and N come
        // in.
        var actual = new RangeObservableCollection<AppClient>([kept, new AppClient { AppId = D, Name = "D" }]);
        var changes = new List<NotifyCollectionChangedAction>();
        actual.CollectionChanged += (_, e) => changes.Add(e.Action);

        new SyncClientsManager(_registryUtils).SyncActualClientsWithLookup(actual, new Dictionary<Guid, AppClient>
        {
            [A] = new() { AppId = A, Name = "A", VersionForNewApp = "2.0.0.0" },
            [N] = new() { AppId = N, Name = "N" }
        });

        Assert.Equal([A, N], actual.Select(app => app.AppId));
        // The existing A object is kept and updated in place, not replaced.
        Assert.Same(kept, actual[0]);
        Assert.Equal("2.0.0.0", kept.VersionForNewApp);
        Assert.Equal(2, changes.Count);
    }

    [Fact]
    public async Task UpdateRunsTheUpdaterAndAStopAfterTheRunFindsNothingToKill()
    {
        // active_version selects the updater's "1.0" subdirectory.
        _machine.WritePrefs(new { active_version = "1.0" });
        string updaterExe = Path.Combine(_machine.UpdaterDir, "1.0", "updater.exe");
        // The updater exits at once with 0, so the run completes before StopUpdate is called.
        _machine.Write(updaterExe, "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(updaterExe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var updater = new QuavaVia.Updater(_registryUtils);

        await updater.UpdateAsync(new Dictionary<Guid, string> { [A] = "A" });
        // After a completed run, StopUpdate finds no process and must not throw.
        updater.StopUpdate();

        // The update run records an update time for the app.
        Assert.NotEqual(0, _registryUtils.GetClientStateData(A).UpdateTimeSec);
    }

    [Fact]
    public void ACommandWithAPredicateCanExecuteOnlyWhenThePredicateAllows()
    {
        Assert.False(new MyICommand(() => { }, () => false).CanExecute(null));
        // Without a predicate, the command can always execute.
        Assert.True(new MyICommand(() => { }).CanExecute(null));
    }

    [Fact]
    public void SettingsStartFromDefaultsWhenTheFileIsMissingOrEmptyAndSaveKeepsThem()
    {
        // The settings file does not exist yet.
        string file = _machine["settings/settings.json"];
        var settings = new SettingsManager(file);
        // An unset window size is NaN, and LongIntoFile defaults to true.
        Assert.True(double.IsNaN(settings.GeneralSettings.WindowWidth));
        Assert.True(settings.LogSettings.LongIntoFile);

        settings.GeneralSettings.WindowWidth = 800;
        settings.GeneralSettings.DisplayUninstalled = true;
        settings.LogSettings.EventLevel = LogSettings.LogEventLevel.All;
        settings.Save();
        var saved = new SettingsManager(file);
        Assert.Equal(800, saved.GeneralSettings.WindowWidth);
        // An unset WindowTop stays NaN through a save and a reload.
        Assert.True(double.IsNaN(saved.GeneralSettings.WindowTop));
        Assert.True(saved.GeneralSettings.DisplayUninstalled);
        Assert.Equal(LogSettings.LogEventLevel.All, saved.LogSettings.EventLevel);

        // An empty file gives the defaults instead of throwing.
        File.WriteAllText(file, "");
        Assert.False(new SettingsManager(file).GeneralSettings.DisplayUninstalled);
    }
}
