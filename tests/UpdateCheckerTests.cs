using CalbeTor;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using CalbeTor.Utils;
using Xunit;

namespace Tests;

/// <summary>
/// UpdateChecker over one machine: A has an update on its channel, the system app's update is not
/// counted, S holds a stale NewVersion, G is no longer offered on its channel, N is new, D was
/// installed and is gone, and X is a backup client the server no longer has.
/// </summary>
[Collection(nameof(Machine))]
public sealed class UpdateCheckerTests : IDisposable
{
    private static readonly Guid A = Guid.Parse("{11111111-1111-1111-1111-111111111111}");
    private static readonly Guid S = Guid.Parse("{22222222-2222-2222-2222-222222222222}");
    private static readonly Guid G = Guid.Parse("{33333333-3333-3333-3333-333333333333}");
    private static readonly Guid N = Guid.Parse("{44444444-4444-4444-4444-444444444444}");
    private static readonly Guid D = Guid.Parse("{55555555-5555-5555-5555-555555555555}");
    private static readonly Guid X = Guid.Parse("{66666666-6666-6666-6666-666666666666}");
    /// <summary>
    /// The viewer's app: its offered update is not counted.
    /// </summary>
    private static readonly Guid System = Constants.QuavaViaAppId;

    private readonly Machine _machine = new Machine().Enter();
    private readonly RegistryUtils _registryUtils = new();

    public UpdateCheckerTests()
    {
        _machine.WriteRegistry(new Dictionary<string, object>
        {
            [$@"{Machine.UpdateKey}\Clients\{A:B}"] = new { name = "A", pv = "1.9.0.0" },
            [$@"{Machine.UpdateKey}\Clients\{System:B}"] = new { name = "Viewer", pv = "1.0.0.0" },
            [$@"{Machine.UpdateKey}\Clients\{S:B}"] = new { name = "S", pv = "2.0.0.0" },
            [$@"{Machine.UpdateKey}\UpdateManagement\{S:B}"] = new { NewVersion = "2.0.0.0" },
            [$@"{Machine.UpdateKey}\Clients\{G:B}"] = new { name = "G", pv = "1.0.0.0" },
            [$@"{Machine.UpdateKey}\UpdateManagement\{G:B}"] = new { NewVersion = "1.5.0.0" },
            [$@"{Machine.UpdateKey}\Backup\{D:B}"] = new { Name = "D", Installed = 0, HasBeenDeleted = 1, LatestKnownVersion = "1.0.0.0" },
            [$@"{Machine.UpdateKey}\Backup\{X:B}"] = new { Name = "X", Installed = 1, HasBeenDeleted = 1 }
        });
        _machine.WritePrefs(new { updateclientdata = new { apps = new Dictionary<string, object>
        {
            [A.ToString("B")] = new { ap = "alpha" },
            [S.ToString("B")] = new { ap = "alpha" },
            [G.ToString("B")] = new { ap = "alpha" },
            [N.ToString("B")] = new { ap = "bone" },
            [D.ToString("B")] = new { ap = "alpha" }
        } } });
    }

    public void Dispose() => _machine.Dispose();

    /// <summary>
    /// A new RegistryUtils is built at each call, so the checker reads the registry as it stands at
    /// that moment.
    /// </summary>
    private static Task<UpdateCheckResult> Check(bool recordChanges) => new UpdateChecker(new RegistryUtils()).CheckForUpdates(new Offer
    {
        [A] = ["1.9.5.0 alpha", "1.10.0.0 alpha", "2.0.0.0 bone"],
        [System] = ["2.0.0.0 system"],
        [S] = ["2.0.0.0 alpha"],
        [G] = ["1.5.0.0 bone"],
        [N] = ["3.0.0.0 bone"],
        [D] = ["1.1.0.0 alpha"]
    }, recordChanges);

    private static void AssertFindings(UpdateCheckResult result)
    {
        // Only A counts as an update. The viewer's update is left out, and N counts as the one new
        // app.
        Assert.Equal(1, result.UpdatesCount);
        Assert.Equal([A.ToString("B")], result.UpdatesRecord);
        Assert.Equal(1, result.NewAppsCount);
        Assert.Equal([N.ToString("B")], result.NewAppsRecord);
    }

    [Fact]
    public async Task DirectModeAppliesEveryChangeToTheRegistry()
    {
        AssertFindings(await Check(recordChanges: false));

        var management = _registryUtils.GetAllUpdateManagementData();
        Assert.Equal("1.10.0.0", management[A].NewVersion);
        // No UpdateManagement entry is written for the viewer's app.
        Assert.False(management.ContainsKey(System));
        Assert.Null(management[S].NewVersion);
        Assert.Null(management[G].NewVersion);
        var backups = _registryUtils.GetBackupClientsMap();
        Assert.False(backups[N].Installed);
        Assert.Equal(new Version(3, 0, 0, 0), backups[N].LatestKnownVersion);
        Assert.True(backups[A].Installed);
        Assert.True(backups[D].HasBeenDeleted);
        Assert.False(backups[D].Installed);
        Assert.Null(backups[D].LatestKnownVersion);
        // A backup client the server no longer offers is removed.
        Assert.False(backups.ContainsKey(X));
        // Direct mode writes no record file.
        Assert.False(File.Exists(Machine.ProgramData(Constants.UpdateVersionTempRecordFile)));
    }

    [Fact]
    public async Task RecordModeRecordsTheSameChangesAndLeavesTheRegistry()
    {
        string registry = _machine.Read("windows/registry.json");

        AssertFindings(await Check(recordChanges: true));

        // Record mode leaves the registry unchanged, byte for byte.
        Assert.Equal(registry, _machine.Read("windows/registry.json"));
        var record = Methods.Deserialize<UpdateVersionRecord>(File.ReadAllText(Machine.ProgramData(Constants.UpdateVersionTempRecordFile)))!;
        Assert.Equal(new Dictionary<Guid, Version> { [A] = new Version(1, 10, 0, 0) }, record.NewVersionsToSet);
        Assert.Equal([S, G], record.NewVersionsToDelete.Order());
        Assert.Equal([System, A, S, N], record.BackupClientsToAdd.Select(x => x.AppId).Order());
        Assert.False(record.BackupClientsToAdd.Single(x => x.AppId == N).Installed);
        // The same D change as in direct mode: no longer installed, and marked deleted.
        Assert.Equal(new Dictionary<Guid, bool> { [D] = false }, record.BackupClientInstallPropsToSet);
        Assert.Equal(new Dictionary<Guid, bool> { [D] = true }, record.BackupClientDeletedPropsToSet);
        Assert.Equal([X], record.BackupClientsToDelete);
        // The record carries the channel read from prefs.
        Assert.Equal("alpha", record.CohortsToSet[A]);
    }

    /// <summary>The server's answer: per app, versions written as "version channel;channel".</summary>
    private sealed class Offer : Dictionary<Guid, string[]>, IServerRequestsManager
    {
        /// <summary>
        /// Each offer string splits on a space into the version and the channel.
        /// </summary>
        public Task<IDictionary<Guid, TransitionalClient>> GetAppsAsync()
            => Task.FromResult<IDictionary<Guid, TransitionalClient>>(this.ToDictionary(app => app.Key, app => new TransitionalClient
            {
                Name = app.Key.ToString(),
                Versions = app.Value.Select(offer => offer.Split(' ')).Select(offer =>
                {
                    var version = Version.Parse(offer[0]);
                    // The fourth version part goes to Patch.
                    return new VersionResponse { Major = version.Major, Minor = version.Minor, Build = version.Build, Patch = version.Revision, ApplicationId = app.Key.ToString("B"), Cohort = offer[1] };
                }).ToList()
            }));

        /// <summary>
        /// These members throw, so any call the checker was not expected to make fails the test.
        /// </summary>
        public Task<TransitionalClient> GetAppAsync(Guid appId) => throw new NotSupportedException();
        public Task<ICollection<AppResponse>> GetAppListAsync() => throw new NotSupportedException();
        public Task<ICollection<PlatformResponse>> GetPlatformListAsync() => throw new NotSupportedException();
        public Task<ICollection<ArchitectureResponse>> GetArchitectureListAsync() => throw new NotSupportedException();
        public Task<HttpResponseMessage> UploadVersion(AppVersionPostRequest data) => throw new NotSupportedException();
        public Task<bool> IsNetworkAvailableAsync() => throw new NotSupportedException();
        public void CancelAllRequests() => throw new NotSupportedException();
        public void Dispose()
        {
        }
    }
}
