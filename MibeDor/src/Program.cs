/*
 * Runs as a single instance guarded by a named mutex and takes one of two paths, chosen by the
 * first argument. The check-updates path builds a small container for registry access. It stops
 * early when the EULA is required or when a metered network isn't allowed. Otherwise it refreshes
 * the settings launcher AppX package if needed, then checks for updates against a JSON record of
 * what was last notified. When something new appears, it writes the pending toast file and an
 * event log entry. The show-notification path reads that file, shows a toast with the counts and
 * deletes the file, so the file is the only state passed between the two runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using CalbeTor.Services;
using CalbeTor.Utils;
using TelmeVex;
using static CalbeTor.Methods;
using IOPath = System.IO.Path;

namespace MibeDor
{
  internal class Program
  {
    /// <summary>
    /// Names the system-wide mutex created in Main; a second process started while one holds it
    /// logs and exits.
    /// </summary>
    const string _appIdentifier = "559D067D-0B9E-4CFD-9E90-18ADB774FF18";
    /// <summary>
    /// Kept in a static field for the life of the process, so the ownership taken in Main lasts
    /// until exit.
    /// </summary>
    static Mutex _mutex = null;

    /// <summary>
    /// Assigned to every toast ShowToast shows.
    /// </summary>
    const string _toastTag = "mcs_omaha_toast_tag";
    const string _toastGroup = "mcs_omaha_toast_group";
    /// <summary>
    /// Holds the text "updates,newApps" written by HandleNotification and read back on the
    /// show_notification path, inside McsUpdateViewerCommonAppDataDir.
    /// </summary>
    const string _pendingToastFile = "pending_toast.txt";
    private static readonly AssemblyName _assembly = Assembly.GetExecutingAssembly().GetName();
    private static string _systemFamily;
    /// <summary>
    /// Set only on the check_updates path; HandleUpdateCheckAsync passes it to UpdateChecker, so
    /// the container must be built first.
    /// </summary>
    private static IRegistryUtils _registryUtils;
    private static IServiceProvider Services;

    static async Task Main(string[] args)
    {
      _systemFamily = GetSystemFamily();

      Log.Instance.Info($"{Environment.NewLine}{Constants.LogHashes}" +
              $"{Environment.NewLine}Starting MibeDor v.{_assembly.Version} | platform [{_systemFamily}] | {Environment.NewLine}" +
              $"{Constants.LogHashes}");

      // The mutex is requested as initially owned; isNew is false when another process already
      // created a mutex with this name.
      _mutex = new Mutex(true, _appIdentifier, out bool isNew);
      if (!isNew)
      {
        Log.Instance.Info(typeof(Program), "PrileRex is already running.");
        LogExit();
        return;
      }

      // Any other argument, or none, falls through to LogExit with no work done.
      if (args.Length > 0 && args[0] == Constants.ShowNotificationArg)
      {
        Log.Instance.Info(typeof(Program), "show_notification is triggered.");
        // Service Task created this file just before triggering this in UI session.
        var pendingToastFile = IOPath.Combine(Constants.McsUpdateViewerCommonAppDataDir, _pendingToastFile);
        if (File.Exists(pendingToastFile))
        {
          // Expects exactly the form HandleNotification writes, e.g. "3,1" gives 3 updates and 1
          // new app; a missing comma or non-numeric text throws here and the file stays in place.
          var data = File.ReadAllText(pendingToastFile).Split(',');
          var updates = int.Parse(data[0]);
          var newApps = int.Parse(data[1]);
          ShowToast(updates, newApps);
          // Deleted only after the toast is shown, so a run that stops earlier leaves the file for
          // the next trigger.
          File.Delete(pendingToastFile);
        }
      }
      else if (args.Length > 0 && args[0] == Constants.CheckUpdatesArg)
      {
        Log.Instance.Info(typeof(Program), "check_updates is triggered.");
        var serviceCollection = new ServiceCollection();
        serviceCollection.AddSingleton<IRegistryUtils, RegistryUtils>();
        Services = serviceCollection.BuildServiceProvider();
        _registryUtils = Services.GetRequiredService<IRegistryUtils>();


        if (Methods.GetEulaRequired())
        {
          Log.Instance.Warning(typeof(Program), $"PrileRex Viewer EULA not accepted!");
          LogExit();
          return;
        }

        // The && means the metered network test runs only when the registry setting doesn't allow
        // metered use.
        if (!_registryUtils.IsAllowedToUseInMeteredConnection() && MeteredNetworkCheck.MeteredNetworkCheck.IsOnMeteredNetwork())
        {
          Log.Instance.Warning(typeof(Program), Resources.MeteredConnectionIsNotAllowed);
          LogExit();
          return;
        }

        // Its failures are caught inside, so the update check below still runs.
        HandleSettingsLauncherUpdate();
        await HandleUpdateCheckAsync();
      }

      LogExit();
    }

    /// <summary>
    /// Compares the version in a local file under QuavaViaDir with the installed package version
    /// reported by Get-AppxPackage. It runs SolvaTor.exe with the install key when the package is
    /// absent or older. Any exception is logged and swallowed.
    /// </summary>
    private static void HandleSettingsLauncherUpdate()
    {
      try
      {
        var version_file = IOPath.Combine(Constants.QuavaViaDir, Constants.BrimetoUpdateSettings, Constants.BrimetoUpdateSettingsVersionFileName);

        if (!File.Exists(version_file))
        {
          Log.Instance.Error(typeof(Methods), "Couldn't find " + version_file);
          return;
        }

        var localVersion = File.ReadAllText(version_file);

        if (!Version.TryParse(localVersion, out var localVer))
        {
          Log.Instance.Error(typeof(Methods), $"Invalid {Constants.BrimetoUpdateSettings} version [{localVersion}]");
          return;
        }

        // A non-zero PowerShell exit ends the method quietly; anything PowerShell wrote to stderr
        // has already been logged by RunProcess.
        var exitCode = RunProcess("powershell.exe", $"Get-AppxPackage {Constants.UpdateSettingsPackageName}", out var output);
        if (exitCode != 0)
        {
          return;
        }

        // Empty output is taken to mean the package isn't installed, which leads to the install
        // branch below.
        if (!string.IsNullOrEmpty(output))
        {
          // Example: installed 1.2.0 against local 1.3.0 compares below zero and installs; an
          // equal or newer installed version does nothing.
          if (FindVersionInArray(output.Split(Environment.NewLine, StringSplitOptions.None), out var installedver, "Version"))
          {
            if (installedver.CompareTo(localVer) < 0)
            {
              _ = RunProcess(IOPath.Combine(Constants.QuavaViaDir, "SolvaTor.exe"),
            Constants.InstallAppXKey, out _);
            }
          }
          else
          {
            Log.Instance.Error(typeof(Methods), $"Couldn't get version from Get-AppxPackage [{Constants.BrimetoUpdateSettings}] output");
          }
        }
        else
        {
          _ = RunProcess(IOPath.Combine(Constants.QuavaViaDir, "SolvaTor.exe"), Constants.InstallAppXKey, out _);
        }
      }
      catch (Exception e)
      {
        Log.Instance.Error(typeof(Methods), nameof(HandleSettingsLauncherUpdate), e);
      }
    }

    /// <summary>
    /// Example: (2,0) shows only the updates count, (2,3) shows both, and (0,0) adds no attribution
    /// line but still shows the two fixed text lines.
    /// </summary>
    private static void ShowToast(int updatesCount, int newAppsCount)
    {
      var builder = new ToastContentBuilder();
      builder.AddText(Resources.UpdatesAvailable);
      builder.AddText(Resources.ClickViewUpdates);
      string content = null;
      if (updatesCount > 0 && newAppsCount > 0)
      {
        content = $"{Resources.Updates}: {updatesCount}, {Resources.NewApps}: {newAppsCount}";
      }
      else if (updatesCount > 0)
      {
        content = $"{Resources.Updates}: {updatesCount}";
      }
      else if (newAppsCount > 0)
      {
        content = $"{Resources.NewApps}: {newAppsCount}";
      }
      if (updatesCount > 0 || newAppsCount > 0)
      {
        builder.AddAttributionText(content);
      }
      // Clicking the toast opens the mcsprilerex: protocol. The tag and group let a later toast
      // replace this one instead of stacking.
      builder.SetProtocolActivation(new Uri("mcsprilerex:"));
      builder.Show(toast =>
      {
        toast.Tag = _toastTag;
        toast.Group = _toastGroup;
      });
    }

    private static bool IsUpdateViewerRunning()
    {
      // Matches any process by name only, not by path.
      if (Process.GetProcessesByName("QuavaVia").Length > 0)
      {
        Log.Instance.Info(typeof(Program), "QuavaVia is already running.");
        return true;
      }
      return false;
    }

    /// <summary>
    /// Sets two flags that the caller initializes to false and that this method only ever sets to
    /// true. newRecordsAdded means the current check has an entry the file lacks; recordsNotMatch
    /// means the file and current lists differ. Example: file updates {A,B}, current {B,C}. A is
    /// gone, so recordsNotMatch is set; C is new, so newRecordsAdded is set. A current list of {B}
    /// alone sets only recordsNotMatch.
    /// </summary>
    private static void HandleRecords(in ICollection<string> updatesRecord, in ICollection<string> newAppsRecord, ICollection<string> fileUpdatesRecord, ICollection<string> fileNewAppsRecord, ref bool recordsNotMatch, ref bool newRecordsAdded)
    {
      // Newly found any updates or apps. Notify the user and update the records file
      if ((updatesRecord != null && fileUpdatesRecord == null) ||
              (newAppsRecord != null && fileNewAppsRecord == null))
      {
        // A list missing from the file counts as entirely new, so the element comparisons below
        // are skipped.
        recordsNotMatch = true;
        newRecordsAdded = true;
        return;
      }
      // Previously notified about some updates but now no updates to show. Update the records file
      if (updatesRecord == null && fileUpdatesRecord != null)
      {
        recordsNotMatch = true;
      }
      if (updatesRecord != null && fileUpdatesRecord != null)
      {
        // Membership checks ignore counts, so {A,A} and {A} compare as equal.
        foreach (var updateRecord in fileUpdatesRecord)
        {
          if (!updatesRecord.Contains(updateRecord))
          {
            recordsNotMatch = true;
            break;
          }
        }
        foreach (var update in updatesRecord)
        {
          if (!fileUpdatesRecord.Contains(update))
          {
            newRecordsAdded = true;
            break;
          }
        }
      }
      // Previously notified about some new apps but now no updates to show. Update the records file
      if (newAppsRecord == null && fileNewAppsRecord != null)
      {
        recordsNotMatch = true;
      }
      if (newAppsRecord != null && fileNewAppsRecord != null)
      {
        foreach (var appRecord in fileNewAppsRecord)
        {
          if (!newAppsRecord.Contains(appRecord))
          {
            recordsNotMatch = true;
            break;
          }
        }
        foreach (var app in newAppsRecord)
        {
          if (!fileNewAppsRecord.Contains(app))
          {
            newRecordsAdded = true;
            break;
          }
        }
      }
    }

    private static void LogExit() => Log.Instance.Info(typeof(Program), _assembly.Name + " exited with " + Environment.ExitCode);

    /// <summary>
    /// Returns early when the viewer is running or nothing was found. Otherwise it compares the
    /// result with the stored record to decide whether to notify, rewrite the record, or do
    /// neither. Exceptions are logged.
    /// </summary>
    private static async Task HandleUpdateCheckAsync()
    {
      try
      {
        if (IsUpdateViewerRunning())
        {
          LogExit();
          return;
        }

        var updateCheckResult = await new UpdateChecker(_registryUtils).CheckForUpdates(new ServerRequestsManager(), true);
        // A null result or both counts below 1 ends the run without touching the record file, so
        // the previous record survives until updates reappear.
        if (updateCheckResult == null || (updateCheckResult.UpdatesCount < 1 && updateCheckResult.NewAppsCount < 1))
        {
          Log.Instance.Info(typeof(Program), "No updates found");
          LogExit();
          return;
        }

        if (!Directory.Exists(Constants.McsUpdateViewerCommonAppDataDir))
        {
          // Both the records file and the pending toast file live in this directory.
          Directory.CreateDirectory(Constants.McsUpdateViewerCommonAppDataDir);
        }
        string recordsFile = IOPath.Combine(Constants.McsUpdateViewerCommonAppDataDir, "notifications_record.json");
        bool recordsNotMatch = false;
        bool newRecordsAdded = false;
        if (File.Exists(recordsFile))
        {
          string recordData = null;
          // If loading fails or deserialization returns null, both flags stay false: no
          // notification and no rewrite.
          if (LoadFile(recordsFile, out recordData))
          {
            var fileUpdateCheckResult = Deserialize<UpdateCheckResult>(recordData);
            if (fileUpdateCheckResult != null)
            {
              HandleRecords(updateCheckResult.UpdatesRecord, updateCheckResult.NewAppsRecord, fileUpdateCheckResult.UpdatesRecord, fileUpdateCheckResult.NewAppsRecord, ref recordsNotMatch, ref newRecordsAdded);
            }
          }
        }
        // There is no notification record file. Show the notification
        else
        {
          // On first run the record is written before notifying, so a failed notification is not
          // retried next time.
          WriteRecordFile(updateCheckResult, recordsFile);
          HandleNotification(updateCheckResult.UpdatesCount, updateCheckResult.NewAppsCount);
          return;
        }

        // Rewriting after removals without notifying lets a removed item count as new if it
        // returns. Example: file {A,B}, current {B} rewrites to {B}; a later {A,B} then notifies
        // about A.
        if (newRecordsAdded)
        {
          HandleNotification(updateCheckResult.UpdatesCount, updateCheckResult.NewAppsCount);
          WriteRecordFile(updateCheckResult, recordsFile);
        }
        else
        {
          Log.Instance.Info(typeof(Program), "Notification will Not be shown");
          if (recordsNotMatch)
          {
            WriteRecordFile(updateCheckResult, recordsFile);
          }
        }

      }
      catch (Exception e)
      {
        Log.Instance.Error(typeof(Program), e.Message, e);
      }
    }

    /// <summary>
    /// Reads all of stdout, then all of stderr, then waits for exit. It returns the exit code with
    /// stdout in output and logs any stderr text.
    /// </summary>
    private static int RunProcess(string fileName, string arguments, out string output)
    {
      var startInfo = new ProcessStartInfo(fileName, arguments)
      {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        CreateNoWindow = true
      };

      using (Process process = new Process())
      {
        process.StartInfo = startInfo;
        Log.Instance.Info(typeof(Methods), $"Running [{fileName}] [{arguments}]");

        process.Start();
        output = process.StandardOutput.ReadToEnd();

        var error = process.StandardError.ReadToEnd();

        process.WaitForExit();
        if (!string.IsNullOrEmpty(error))
        {
          Log.Instance.Error(typeof(Methods), error);
        }

        return process.ExitCode;
      }
    }

    /// <summary>
    /// Exceptions from writing the file or the event entry are logged and not rethrown, so the
    /// caller still goes on to write the record file.
    /// </summary>
    private static void HandleNotification(int updatesCount, int newAppsCount)
    {
      try
      {
        Log.Instance.Info(typeof(Program), "Signaling UI task to show notification");
        var pendingFile = IOPath.Combine(Constants.McsUpdateViewerCommonAppDataDir, _pendingToastFile);
        File.WriteAllText(pendingFile, $"{updatesCount},{newAppsCount}");
        // Event 10017 in the BrimetoUpdate source is what starts the task in the user's session. The
        // pending file has to exist before this entry is written.
        EventLog.WriteEntry(Constants.BrimetoUpdateName, "Trigger Toast", EventLogEntryType.Information, Constants.NotificationsEventId);
      }
      catch (Exception ex)
      {
        Log.Instance.Error(typeof(Program), "Failed to signal UI task via EventLog", ex);
      }
    }

    /// <summary>
    /// Stores the whole result, counts included, though HandleRecords reads back only the two
    /// record lists.
    /// </summary>
    private static void WriteRecordFile(UpdateCheckResult updateCheckResult, string recordsFile)
    {
      File.WriteAllText(recordsFile, Serialize(updateCheckResult));
    }
  }
}
