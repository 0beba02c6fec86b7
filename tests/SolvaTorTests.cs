using Xunit;

namespace Tests;

/// <summary>SolvaTor's jobs, each through the built program in a machine of its own.</summary>
[Collection(nameof(Machine))]
public sealed class SolvaTorTests
{
    private const string LauncherPackage = "BrimetoUpdateSettingsLauncher-6748E521-EDA5-4B4A";

    [Fact]
    public void InstallTaskReplacesTheOldTasksRegistersBothAndStartsTheCheck()
    {
        using var machine = new Machine();
        // An old notifier task is present, so install_task must remove it.
        machine.Write("windows/tasks/BrimetoUpdateNotifierTask.json", "{}");
        // BrimetoUpdate.exe writes its arguments to "started", which shows whether the check was
        // launched and with what.
        machine.Write(Path.Combine(machine.ViewerDir, "BrimetoUpdate.exe"), "#!/bin/sh\necho \"$@\" > started\n");
        machine.Run("chmod", $"+x \"{Path.Combine(machine.ViewerDir, "BrimetoUpdate.exe")}\"");

        machine.RunProgram("SolvaTor", "install_task");

        Assert.False(File.Exists(machine["windows/tasks/BrimetoUpdateNotifierTask.json"]));
        string check = machine.Read("windows/tasks/MibeDor.json");
        Assert.Contains("BrimetoUpdate.exe", check);
        Assert.Contains("\"check_updates\"", check);
        Assert.Contains("\"SYSTEM\"", check);
        Assert.Contains("01:00:00", check);
        string notifications = machine.Read("windows/tasks/BrimetoUpdateNotificationsTask.json");
        Assert.Contains("\"show_notification\"", notifications);
        // The notification task fires on event 10017 from the BrimetoUpdate source, the event
        // check_updates logs when a toast is due.
        Assert.Contains("\"EventId\": 10017", notifications);
        Assert.Contains("\"Source\": \"BrimetoUpdate\"", notifications);
        // The doubled backslashes are JSON escaping of a single one.
        Assert.Contains("NT AUTHORITY\\\\INTERACTIVE", notifications);
        // The check is started without waiting, so its output can appear later, within 10 seconds
        // here.
        Assert.True(SpinWait.SpinUntil(() => machine.Read("started") == "check_updates\n", 10_000));
        Assert.Contains("Success adding background and UI tasks.", machine.EventLog("SolvaTorLog"));
    }

    [Fact]
    public void UninstallTaskDeletesTheAppsFileAndBothTasks()
    {
        using var machine = new Machine();
        machine.RunProgram("SolvaTor", "install_task");
        // The apps file is written after the install, so only uninstall_task can have removed it.
        machine.Write("4E657741707073", "apps");

        machine.RunProgram("SolvaTor", "uninstall_task");

        Assert.False(File.Exists(machine["4E657741707073"]));
        Assert.Empty(Directory.GetFiles(machine["windows/tasks"]));
    }

    [Fact]
    public void InstallAppxProvisionsTheLauncherWithItsDependencyAndUninstallAppxRemovesIt()
    {
        using var machine = new Machine(example: true);

        machine.RunProgram("SolvaTor", "install_appx");

        Assert.Matches(@"Version\s+: 1\.0\.2\.0", machine.Run(Machine.PowerShell, "Get-AppxPackage " + LauncherPackage).Output);
        Assert.Contains("Brimeto.Runtime", machine.Run(Machine.PowerShell, "Get-AppxProvisionedPackage -Online").Output);

        machine.RunProgram("SolvaTor", "uninstall_appx");

        // With -AllUsers, empty output means the package is gone for every user.
        Assert.Equal("", machine.Run(Machine.PowerShell, "Get-AppxPackage -AllUsers " + LauncherPackage).Output.Trim());
        Assert.DoesNotContain(LauncherPackage, machine.Run(Machine.PowerShell, "Get-AppxProvisionedPackage -Online").Output);
    }

    [Fact]
    public void InstallCertLogsAMissingCertificateAsAnError()
    {
        using var machine = new Machine();

        machine.RunProgram("SolvaTor", "install_cert");

        Assert.Contains("Error\tSolvaTorSource\t0\tError installing certificate", machine.EventLog("SolvaTorLog"));
    }

    [Fact]
    public void NoArgumentUnknownArgumentAndASecondCopyOnlyLogAndExit()
    {
        using var machine = new Machine();

        machine.RunProgram("SolvaTor", "");
        machine.RunProgram("SolvaTor", "install_everything");
        // While the mutex is held, install_task exits as a second copy. The missing tasks
        // directory shows nothing was installed.
        var running = new Mutex(true, "28C8185C-EB54-48D6-9572-67B58436AA9C");
        machine.RunProgram("SolvaTor", "install_task");
        running.ReleaseMutex();
        running.Dispose();

        string log = machine.EventLog("SolvaTorLog");
        Assert.Contains("args.Length == 0, exiting.", log);
        Assert.Contains("Argument is not recognized: install_everything exiting.", log);
        Assert.Contains("SolvaTor is already running.", log);
        Assert.False(Directory.Exists(machine["windows/tasks"]));
        // The sources are registered where Windows keeps them, before anything is logged.
        Assert.Contains("Services\\\\EventLog\\\\Application\\\\BrimetoUpdate", machine.Read("windows/registry.json"));
    }
}
