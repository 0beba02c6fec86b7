using CalbeTor;
using Xunit;

namespace Tests;

/// <summary>BrimetoUpdate's jobs through the built program, in the example machine.</summary>
[Collection(nameof(Machine))]
public sealed class BrimetoUpdateTests : IDisposable
{
    private const string ControlCenter = "{3c2b7a10-5d41-4e8f-9a36-71b0c4d2e915}";

    private readonly Machine _machine = new(example: true);
    private readonly UpdateServer _server;

    /// <summary>
    /// Each test gets its own update server, serving the example machine's data file, so no
    /// findings carry over from another test.
    /// </summary>
    public BrimetoUpdateTests() => _server = new UpdateServer(_machine["server-data.json"]);

    public void Dispose()
    {
        _server.Dispose();
        _machine.Dispose();
    }

    /// <summary>
    /// A dictionary passed in replaces the server's environment entirely, so a caller that adds a
    /// variable must start from a copy of _server.Environment.
    /// </summary>
    private string CheckUpdates(Dictionary<string, string>? environment = null)
        => Machine.LogOf(() => _machine.RunProgram("BrimetoUpdate", "check_updates", environment ?? _server.Environment));

    [Fact]
    public void CheckUpdatesInstallsTheLauncherRecordsTheFindingsAndSignalsTheToast()
    {
        CheckUpdates();

        Assert.Matches(@"Version\s+: 1\.0\.2\.0", _machine.Run(Machine.PowerShell, "Get-AppxPackage " + Constants.UpdateSettingsPackageName).Output);
        // The first number is the count of updates the toast shows (see the "2,0" case below).
        Assert.Equal("1,1", File.ReadAllText(Machine.ProgramData("pending_toast.txt")));
        Assert.Contains("\tBrimetoUpdate\t10017\tTrigger Toast", _machine.EventLog("Application"));
        string record = File.ReadAllText(Machine.ProgramData(Constants.UpdateVersionTempRecordFile));
        // The record keys the app by its id without the braces.
        Assert.Contains($"\"{ControlCenter.Trim('{', '}')}\": \"1.3.0.2\"", record);
        Assert.Contains("\"Name\": \"Brimeto Audio\"", record);
    }

    [Fact]
    public void ShowNotificationShowsThePendingCountsOnceAndDeletesTheFile()
    {
        File.WriteAllText(Machine.ProgramData("pending_toast.txt"), "2,0");

        string output = _machine.RunProgram("BrimetoUpdate", "show_notification").Output;

        Assert.Contains("Toast attribution: Updates: 2\n", output);
        Assert.Contains("Toast tag: mcs_omaha_toast_tag", output);
        Assert.False(File.Exists(Machine.ProgramData("pending_toast.txt")));
    }

    [Fact]
    public void TheSameFindingsShowNoSecondToastAndADroppedItemOnlyRewritesTheRecord()
    {
        CheckUpdates();
        // With the file gone, its absence after the next check shows that the check wrote no new
        // toast.
        File.Delete(Machine.ProgramData("pending_toast.txt"));

        Assert.Contains("Notification will Not be shown", CheckUpdates());
        Assert.False(File.Exists(Machine.ProgramData("pending_toast.txt")));

        _machine.Write("windows/registry.json", _machine.Read("windows/registry.json").Replace("1.2.0.10", "1.3.0.2"));
        CheckUpdates();

        Assert.False(File.Exists(Machine.ProgramData("pending_toast.txt")));
        string notified = File.ReadAllText(Machine.ProgramData("notifications_record.json"));
        Assert.DoesNotContain(ControlCenter, notified);
        Assert.Contains("\"UpdatesCount\": 0", notified);
        // Only the first check logged the toast trigger event; the later two add no line.
        Assert.Single(File.ReadAllLines(_machine["windows/eventlog/Application.log"]));
    }

    [Fact]
    public void ItRefusesWithoutTheEulaOnAMeteredNetworkWhileTheViewerRunsAndAsASecondCopy()
    {
        _machine.Write(Path.Combine(_machine.UpdaterDir, "prefs.json"), "{ \"eula_required\": true }");
        Assert.Contains("EULA not accepted", CheckUpdates());
        _machine.Write(Path.Combine(_machine.UpdaterDir, "prefs.json"), "{ \"eula_required\": false }");

        // Copied from the server's environment so that only NETWORK_COST differs.
        var metered = new Dictionary<string, string>(_server.Environment) { ["NETWORK_COST"] = "Variable" };
        Assert.Contains(TelmeVex.Resources.MeteredConnectionIsNotAllowed, CheckUpdates(metered));

        // A copy of sleep under the viewer's name gives a running process with that name for 60
        // seconds.
        File.Copy("/bin/sleep", _machine["QuavaVia"]);
        using (var viewer = System.Diagnostics.Process.Start(_machine["QuavaVia"], "60"))
        {
            Assert.Contains("QuavaVia is already running.", CheckUpdates());
            viewer.Kill();
        }

        // Holding the program's named mutex makes the run see a second copy of itself.
        var running = new Mutex(true, "559D067D-0B9E-4CFD-9E90-18ADB774FF18");
        Assert.Contains("is already running.", CheckUpdates());
        running.ReleaseMutex();
        running.Dispose();

        // None of the refused runs got far enough to write the record or the toast file.
        Assert.False(File.Exists(Machine.ProgramData(Constants.UpdateVersionTempRecordFile)));
        Assert.False(File.Exists(Machine.ProgramData("pending_toast.txt")));
    }
}
