using CalbeTor;
using CalbeTor.ServerAPIManagement;
using Xunit;

namespace Tests;

/// <summary>ServerRequestsManager against the update server stand-in.</summary>
[Collection(nameof(Machine))]
public sealed class ServerRequestsManagerTests
{
    private static readonly Guid Audio = Guid.Parse("{A7E94F02-1B6C-4D3A-8E55-2F09D6B1C784}");

    [Fact]
    public async Task AppsAreJoinedWithTheirVersions()
    {
        using var machine = new Machine(example: true);
        using var server = new UpdateServer(machine["server-data.json"]);
        // This is set before the manager is created, so the manager targets this test's server.
        Environment.SetEnvironmentVariable(Constants.UpdateServerVariable, server.Address);
        using var manager = new ServerRequestsManager();

        var apps = await manager.GetAppsAsync();
        var audio = await manager.GetAppAsync(Audio);

        // The example data holds three apps.
        Assert.Equal(3, apps.Count);
        Assert.Equal(["1.2.0.10", "1.3.0.2"], apps[Guid.Parse("{3C2B7A10-5D41-4E8F-9A36-71B0C4D2E915}")].Versions.Select(v => v.Version.ToString()));
        Assert.Equal("Brimeto Audio", audio.Name);
        Assert.Equal(["bone", "torr"], Assert.Single(audio.Versions).Cohorts);
        Assert.True(await manager.IsNetworkAvailableAsync());
    }

    [Fact]
    public async Task AnUnreachableServerGivesEmptyAnswers()
    {
        using var machine = new Machine(example: true);
        string address;
        // The server is stopped at once, so the address names a port with nothing listening on it.
        using (var server = new UpdateServer(machine["server-data.json"]))
        {
            address = server.Address;
        }
        Environment.SetEnvironmentVariable(Constants.UpdateServerVariable, address);
        using var manager = new ServerRequestsManager();

        // Failed requests give empty collections, null and false instead of throwing.
        Assert.Empty(await manager.GetAppsAsync());
        Assert.Null(await manager.GetAppAsync(Audio));
        Assert.Empty(await manager.GetPlatformListAsync());
        Assert.False(await manager.IsNetworkAvailableAsync());
    }
}
