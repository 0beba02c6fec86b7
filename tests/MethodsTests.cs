using System.Text.Json.Nodes;
using CalbeTor;
using Microsoft.Win32;
using Xunit;

namespace Tests;

/// <summary>Methods' prefs.json functions, in a machine that is the current directory.</summary>
[Collection(nameof(Machine))]
public sealed class MethodsTests : IDisposable
{
    private static readonly Guid App = Guid.Parse(Machine.AppId);
    private static readonly Guid Other = Guid.Parse("{A7E94F02-1B6C-4D3A-8E55-2F09D6B1C784}");

    /// <summary>
    /// Enter makes this machine the current directory, which the static Methods calls work in.
    /// </summary>
    private readonly Machine _machine = new Machine().Enter();

    public void Dispose() => _machine.Dispose();

    private JsonNode Prefs => JsonNode.Parse(File.ReadAllText(Path.Combine(_machine.UpdaterDir, "prefs.json")))!;

    private JsonNode Apps => Prefs["updateclientdata"]!["apps"]!;

    [Fact]
    public void SetUpdateChannelWritesOneAppAndKeepsItsOtherProperties()
    {
        _machine.WritePrefs(new { updateclientdata = new { apps = new Dictionary<string, object> { [App.ToString("B")] = new { ap = "alpha", pv = "1.0" } } } });

        Assert.True(Methods.SetUpdateChannel(App, "bone"));
        // It returns true only when something changed, so setting the same channel again gives
        // false.
        Assert.False(Methods.SetUpdateChannel(App, "bone"));
        // An app with no entry in prefs is added.
        Assert.True(Methods.SetUpdateChannel(Other, "torr"));

        Assert.Equal("bone", Methods.GetCohort(App));
        Assert.Equal("1.0", (string?)Apps[App.ToString("B")]!["pv"]);
        Assert.Equal(new Dictionary<Guid, string> { [App] = "bone", [Other] = "torr" }, Methods.GetAllCohorts());
    }

    [Fact]
    public void SetUpdateChannelsAddsAndChangesManyAppsAndSkipsBlankChannels()
    {
        _machine.WritePrefs(new { updateclientdata = new { apps = new Dictionary<string, object> { [App.ToString("B")] = new { ap = "alpha" } } } });

        // A channel of only whitespace is skipped, so that app gets no entry.
        Methods.SetUpdateChannels(new Dictionary<Guid, string> { [App] = "gbar", [Other] = "ttab", [Guid.NewGuid()] = " " });

        Assert.Equal(new Dictionary<Guid, string> { [App] = "gbar", [Other] = "ttab" }, Methods.GetAllCohorts());
    }

    [Fact]
    public void SetDefaultUpdateChannelsPutsSystemAppsOnTheSystemChannelAndAddsMissingOnes()
    {
        _machine.WritePrefs(new { updateclientdata = new { apps = new Dictionary<string, object>
        {
            [App.ToString("B")] = new { ap = "alpha" },
            [Constants.QuavaViaAppId.ToString("B")] = new { ap = "alpha" }
        } } });

        // QuavaVia and the updater end up on "system", and the updater is added although prefs
        // lacked it; other apps get the given channel.
        Methods.SetDefaultUpdateChannels("gskl");

        Assert.Equal(new Dictionary<Guid, string>
        {
            [App] = "gskl",
            [Constants.QuavaViaAppId] = "system",
            [Constants.BrimetoUpdaterAppId] = "system"
        }, Methods.GetAllCohorts());
    }

    [Fact]
    public void EulaIsNotRequiredWithoutPrefsRequiredWithoutTheFlagAndRecordedWhenSet()
    {
        // No prefs file means no EULA is required. A prefs file without the flag means one is
        // required.
        Assert.False(Methods.GetEulaRequired());

        _machine.WritePrefs(new { });
        Assert.True(Methods.GetEulaRequired());

        Methods.SetEulaRequired(false);
        Assert.False(Methods.GetEulaRequired());
        Assert.False((bool)Prefs["eula_required"]!);
    }

    [Fact]
    public void ClearOrphanAppPropsKeepsOnlyTheChannel()
    {
        // The key is in lower case. The app is still matched by its id.
        _machine.WritePrefs(new { updateclientdata = new { apps = new Dictionary<string, object> { [App.ToString("B").ToLowerInvariant()] = new { ap = "alpha", pv = "1.0", fp = "x" } } } });

        Methods.ClearOrphanAppPropsFromPrefs(App);

        Assert.Equal("{\"ap\":\"alpha\"}", Apps[App.ToString("B").ToLowerInvariant()]!.ToJsonString());
    }

    [Fact]
    public void DoUninstallReportsAnUninstallerStillRunningAfterThirtySecondsAsFailed()
    {
        // The uninstaller sleeps 32 seconds, just past the 30 seconds DoUninstall waits.
        _machine.Write("bin/msiexec.exe", "#!/bin/sh\nsleep 32\n");
        File.SetUnixFileMode(_machine["bin/msiexec.exe"], UnixFileMode.UserRead | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", _machine["bin"] + ":" + path);
        try
        {
            Assert.False("AudioX64".DoUninstall(RegistryView.Registry64));
        }
        finally
        {
            // Restored in finally, so later tests in the collection see the original PATH even if
            // the assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void FindVersionInArrayTakesTheFirstFourPartVersionOnALineWithThePrefix()
    {
        string[] lines = ["Name              : Launcher", "PackageFullName   : Launcher_9.9.9.9_x64", "Version           : 1.0.12.3"];

        Assert.True(Methods.FindVersionInArray(lines, out var version, "Version"));
        Assert.Equal(new Version(1, 0, 12, 3), version);
        Assert.True(Methods.FindVersionInArray(lines, out version));
        Assert.Equal(new Version(9, 9, 9, 9), version);
        Assert.False(Methods.FindVersionInArray(["Version : 1.2.3"], out _, "Version"));
    }

    [Fact]
    public void EncryptedStringsDecryptBackAndTruncatedOnesGiveNull()
    {
        byte[] key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();

        byte[] encrypted = Methods.EncryptString("secret text", key)!;

        // Encrypting the same text twice gives different bytes, so a comparison of ciphertexts
        // cannot tell two equal strings apart.
        Assert.NotEqual(encrypted, Methods.EncryptString("secret text", key));
        Assert.Equal("secret text", Methods.GetDecryptedString(encrypted, key));
        // A ciphertext one byte short gives null rather than an exception.
        Assert.Null(Methods.GetDecryptedString(encrypted[..^1], key));
    }
}
