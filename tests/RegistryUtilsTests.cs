using CalbeTor.Model;
using CalbeTor.Utils;
using Microsoft.Win32;
using Xunit;

namespace Tests;

/// <summary>RegistryUtils over the stand-in registry of a machine that is the current directory.</summary>
[Collection(nameof(Machine))]
public sealed class RegistryUtilsTests : IDisposable
{
    private static readonly Guid Id = Guid.Parse(Machine.AppId);

    private readonly Machine _machine = new Machine().Enter();
    private readonly RegistryUtils _registryUtils = new();

    public void Dispose() => _machine.Dispose();

    [Fact]
    public void BackupClientsAreStoredWithInvertedFlagsAndReadBackByEveryGetter()
    {
        // The flags are stored inverted: Installed true is written as 0, and HasBeenDeleted, left
        // false, is written as 1.
        _registryUtils.AddBackupClient(new BackupClient { AppId = Id, Name = "Audio", Installed = true, LatestKnownVersion = new Version(2, 0, 5, 0) });

        string stored = _machine.Read("windows/registry.json");
        Assert.Contains("\"Installed\": 0", stored);
        Assert.Contains("\"HasBeenDeleted\": 1", stored);
        BackupClient client = Assert.Single(_registryUtils.GetBackupClients());
        Assert.Equal(Id, client.AppId);
        Assert.True(client.Installed);
        Assert.False(client.HasBeenDeleted);
        Assert.Equal(new Version(2, 0, 5, 0), client.LatestKnownVersion);

        // With true, the entry is merged. Name, which the update omits, stays "Audio", while
        // Installed is overwritten.
        Assert.True(_registryUtils.AddBackupClient(new BackupClient { AppId = Id, Installed = false }, true));
        client = _registryUtils.GetBackupClientsMap()[Id];
        Assert.Equal(("Audio", false), (client.Name, client.Installed));

        // Marking an entry deleted also clears Installed and LatestKnownVersion.
        _registryUtils.SetBackupClientDeleted(Id);

        client = _registryUtils.GetBackupClientsMap()[Id];
        Assert.False(client.Installed);
        Assert.True(client.HasBeenDeleted);
        Assert.Null(client.LatestKnownVersion);
    }

    [Fact]
    public void VerifyNewVersionKeepsOnlyAVersionNewerThanTheInstalledOne()
    {
        _machine.WriteRegistry(new Dictionary<string, object> { [$@"{Machine.UpdateKey}\Clients\{Machine.AppId}"] = new { pv = "2.3.0.0" } });

        _registryUtils.SetNewVersion(Id, new Version(2, 4));
        _registryUtils.VerifyNewVersion(Id);
        Assert.Equal("2.4", _registryUtils.GetUpdateManagementData(Id).NewVersion);

        _registryUtils.SetNewVersion(Id, new Version(2, 3));
        _registryUtils.VerifyNewVersion(Id);
        Assert.Null(_registryUtils.GetUpdateManagementData(Id).NewVersion);
    }

    [Fact]
    public void SwitchesReadBackOnlyTheValuesThatWereSet()
    {
        // An unset value reads as false.
        Assert.False(_registryUtils.IsAllowedToUseInMeteredConnection());
        _registryUtils.SetAllowedToUseInMeteredConnection(true);
        Assert.True(_registryUtils.IsAllowedToUseInMeteredConnection());
        _registryUtils.SetAllowedToUseInMeteredConnection(false);
        Assert.False(_registryUtils.IsAllowedToUseInMeteredConnection());

        // CheckLogValueSet is true only when a stored value equals the argument, so nothing stored
        // gives false even when asked for false.
        Assert.False(_registryUtils.CheckLogValueSet(false));
        _registryUtils.SetLogEnabled(true);
        Assert.True(_registryUtils.CheckLogValueSet(true));
        Assert.False(_registryUtils.CheckLogValueSet(false));

        _registryUtils.SetEventLogLevel(2);
        Assert.True(_registryUtils.CheckLogLevelSet(2));
        Assert.False(_registryUtils.CheckLogLevelSet(1));
    }

    [Fact]
    public void UninstallKeysAreFoundInBothViews()
    {
        // The third key differs only in letter case and is not found, so the display name must
        // match exactly.
        _machine.WriteRegistry(new Dictionary<string, object>
        {
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AudioX64"] = new { DisplayName = "Brimeto Audio", QuietUninstallString = "audio64 /S" },
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\AudioX86"] = new { DisplayName = "Brimeto Audio", QuietUninstallString = "audio32 /S" },
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Other"] = new { DisplayName = "brimeto audio" }
        });

        Assert.True(_registryUtils.TryGetAppUninstallKeyNames("Brimeto Audio", out var keys));
        Assert.Equal(new Dictionary<string, RegistryView> { ["AudioX64"] = RegistryView.Registry64, ["AudioX86"] = RegistryView.Registry32 }, keys);
        Assert.True(_registryUtils.TryGetQuietUninstallStrings("Brimeto Audio", out var strings));
        // The 64-bit view's string comes first.
        Assert.Equal(["audio64 /S", "audio32 /S"], strings.Keys);
    }
}
