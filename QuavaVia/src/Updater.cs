/*
 * Drives an external updater executable, located through Methods.GetUpdaterPath, to install one
 * app, update a list of apps, force an update check, uninstall the updater and stop its services.
 * Each run starts the executable hidden, waits for it to exit and keeps it in _updateProcess, so
 * StopUpdate can kill the run in progress. InstallAsync, UpdateAsync and StartExeUpdateCheckAsync
 * first terminate running updater processes, raise the state events with true, and raise them with
 * false when they finish. UpdateAsync and StopUpdate share _multipleUpdates and _stoppingUpdate,
 * which let a stop request end a multi-app run before its next app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.Services;

namespace QuavaVia;

public class Updater: IUpdater
{
    /// <summary>
    /// Holds the process of the current or most recent run. Each run replaces it and disposes it
    /// through its using block.
    /// </summary>
    private Process _updateProcess;
    /// <summary>
    /// Set by StopUpdate only during multi-app runs, and cleared by UpdateAsync either when it
    /// honours the request or when the loop finishes.
    /// </summary>
    private bool _stoppingUpdate;


    /// <summary>
    /// True only while UpdateAsync is running more than one app.
    /// </summary>
    private bool _multipleUpdates;
    private readonly IRegistryUtils _registryUtils;

    public event Action<string> ErrorOccurred;
    public event Action<bool> UpdateClientStateChanged;
    public event Action<bool> UpdateStateChanged;
    public event Action<string> UpdateStatus;
    public event Action<Guid, bool> InstallComplete;
    public event Action<bool> DevRunUpdateCheck;
    public Updater(IRegistryUtils registryUtils)
    {
        _registryUtils = registryUtils;
    }

    /// <summary>
    /// The catch does not rethrow, so InstallComplete and both state events with false still fire
    /// after an error. In that case exitCode keeps its initial value of 1.
    /// </summary>
    public async Task InstallAsync(Guid id, string name)
    {
        Methods.TerminateUpdaterProcesses();

        int exitCode = 1;
        UpdateStateChanged?.Invoke(true);
        UpdateClientStateChanged?.Invoke(true);
        try
        {
            Log.Instance.Info(typeof(Updater), $"Install [{name} {id:B}]");

            UpdateStatus?.Invoke(name);

            // The blocking wait for the updater runs on a thread-pool thread, so the caller's
            // thread is not held.
            await Task.Run(() =>
            {
                exitCode = RunUpdaterInstallCommand(id);
            });
        }
        catch (Exception e)
        {
            ErrorOccurred?.Invoke(e.ToString());
        }

        if (exitCode != (int)UpdateResultType.Success)
        {
            InstallComplete?.Invoke(id, false);
        }
        else
        {
            InstallComplete?.Invoke(id, true);
        }

        UpdateClientStateChanged?.Invoke(false);
        UpdateStateChanged?.Invoke(false);

        Log.Instance.Info(typeof(Updater), $"Install exit code: [{exitCode}]");
    }

    /// <summary>
    /// Updates the given apps one after another. A stop request is honoured between apps. Each
    /// app's update permission is set to Always during its run and restored afterwards.
    /// </summary>
    public async Task UpdateAsync(IDictionary<Guid, string> apps)
    {
        Methods.TerminateUpdaterProcesses();

        UpdateStateChanged?.Invoke(true);
        UpdateClientStateChanged?.Invoke(true);

        // Starts as null; appending to null yields a string. For two apps the result is two lines,
        // each "name {guid}".
        string appIdNameStr = null;
        foreach (var app in apps)
        {
            appIdNameStr += $"{Environment.NewLine}{app.Value} {app.Key:B}";
        }

        Log.Instance.Info(typeof(Updater), $"Selected apps for update: {appIdNameStr}");

        _multipleUpdates = apps.Count > 1;

        foreach (var app in apps)
        {
            int exitCode;
            // Starts as Always, so if reading the old permission throws, the restore after the
            // catch writes Always.
            var updatePermission = UpdatePermissionType.Always;

            try
            {
                // Checked only before each app starts; the app already running is ended by
                // StopUpdate killing its process. Returning here skips the restore, but this app's
                // permission has not been changed yet.
                if (_stoppingUpdate)
                {
                    _stoppingUpdate = false;
                    Log.Instance.Info(typeof(Updater), $"Exit update due to StopUpdate command");

                    UpdateClientStateChanged?.Invoke(false);
                    UpdateStateChanged?.Invoke(false);
                    _multipleUpdates = false;
                    return;
                }

                UpdateStatus?.Invoke(app.Value);
                Log.Instance.Info(typeof(Updater), $"Updating [{app.Value} {app.Key:B}]");

                // The previous permission is read before it is overwritten, so the call after the
                // try block can put it back.
                updatePermission = _registryUtils.GetUpdatePermissionType(app.Key);
                _registryUtils.SetUpdatePermissionType(app.Key, UpdatePermissionType.Always);

                // Stays -1 until the updater process returns its own exit code.
                exitCode = -1;
                await Task.Run(() =>
                {
                    exitCode = RunUpdaterInstallCommand(app.Key);
                });

                Log.Instance.Info(typeof(Updater), $"Update exit code: [{exitCode}]");

                // Only a successful run verifies the new version and records the update time as
                // Unix seconds. DateTimeOffset built from local time converts to the correct UTC
                // epoch.
                if (exitCode == (int)UpdateResultType.Success)
                {
                    _registryUtils.VerifyNewVersion(app.Key);
                    _registryUtils.WriteUpdateTime(app.Key,
                        (int)new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds());
                }
            }
            catch (Exception e)
            {
                ErrorOccurred?.Invoke(e.ToString());
            }

            // Runs after both success and a caught exception, putting back the permission read
            // before the run.
            _registryUtils.SetUpdatePermissionType(app.Key, updatePermission);
        }

        UpdateClientStateChanged?.Invoke(false);
        UpdateStateChanged?.Invoke(false);
        _multipleUpdates = false;
        _stoppingUpdate = false;
    }

    /// <summary>
    /// A single-app run is only killed, never flagged, so no stale stop request carries over to a
    /// later UpdateAsync.
    /// </summary>
    public void StopUpdate()
    {
        if (_multipleUpdates)
        {
            _stoppingUpdate = true;
        }

        Log.Instance.Info(typeof(Updater), "Stopping update...");

        // The last updater process is disposed once its run ends. Asking it then throws, and there
        // is nothing left to kill.
        try
        {
            if (_updateProcess != null && !_updateProcess.HasExited)
            {
                _updateProcess.Kill();
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    public async Task DevStartUpdateCheckAsync()
    {
        await StartExeUpdateCheckAsync();
    }

    /// <summary>
    /// Runs synchronously on the caller's thread. The two client registrations are removed after
    /// the process exits, whatever its exit code.
    /// </summary>
    public void DevUninstallUpdater()
    {
        string updaterExe = Methods.GetUpdaterPath();
        if (!File.Exists(updaterExe))
        {
            return;
        }

        using (_updateProcess = new Process
               {
                   StartInfo = new ProcessStartInfo(updaterExe)
                   {
                       Arguments = $"--uninstall --system",
                       WindowStyle = ProcessWindowStyle.Hidden
                   }
               })
        {
            _updateProcess.Start();
            _updateProcess.WaitForExit();
        }

        _registryUtils.RemoveClient(Constants.BrimetoUpdaterAppId);
        _registryUtils.RemoveClient(Constants.LegacyBrimetoUpdateAppId);
    }

    /// <summary>
    /// Event handlers are invoked synchronously through the WPF dispatcher, because this method
    /// resumes off the UI thread. The finally block raises the events with false even after an
    /// error.
    /// </summary>
    private async Task StartExeUpdateCheckAsync()
    {
        Methods.TerminateUpdaterProcesses();

        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateClientStateChanged?.Invoke(true);
                DevRunUpdateCheck?.Invoke(true);
            });

            // For dev/QA purposes force prefs to not delay, skip or snooze updates
            // by removing last_checked from prefs.json and from registry
            var prefsFile = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);
            if (File.Exists(prefsFile))
            {
                // Prefs content that is not a JSON object makes AsObject throw, and the catch
                // reports it through ErrorOccurred; the other keys are written back indented.
                var jsonObject = JsonNode.Parse(File.ReadAllText(prefsFile)).AsObject();
                jsonObject.Remove("last_checked");

                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                Methods.WriteToFile(jsonObject.ToJsonString(jsonOptions), prefsFile);
            }

            _registryUtils.DeleteLastCheckedValue();

            string updaterExe = Methods.GetUpdaterPath();
            if (!File.Exists(updaterExe))
            {
                // Thrown so that the missing executable is reported through ErrorOccurred like any
                // other failure.
                throw new FileNotFoundException($"[{updaterExe}] doesn't exist");
            }

            await Task.Run(() =>
            {
                using (_updateProcess = new Process
                       {
                           StartInfo = new ProcessStartInfo(updaterExe)
                           {
                               Arguments = $"--wake --system",
                               WindowStyle = ProcessWindowStyle.Hidden
                           }
                       })
                {
                    _updateProcess.Start();
                    _updateProcess.WaitForExit();
                }
            });
        }
        catch (Exception e)
        {
            ErrorOccurred?.Invoke(e.ToString());
        }
        finally
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateClientStateChanged?.Invoke(false);
                DevRunUpdateCheck?.Invoke(false);
            });
        }
    }


    /// <summary>
    /// Returns the updater's exit code, or -1 without starting a process when the executable is
    /// missing. The app id is formatted in braces, for example
    /// "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}".
    /// </summary>
    private int RunUpdaterInstallCommand(Guid appId)
    {
        string args = $"--install=appguid=\"{appId:B}\" --system --silent";
        string updaterExe = Methods.GetUpdaterPath();

        if (!File.Exists(updaterExe))
        {
            Log.Instance.Error(typeof(Updater), $"Updater [{updaterExe}] doesn't exist!");
            return -1;
        }

        using (_updateProcess = new Process
               {
                   StartInfo = new ProcessStartInfo(updaterExe)
                   {
                       Arguments = args,
                       WindowStyle = ProcessWindowStyle.Hidden,
                   }
               })
        {
            _updateProcess.Start();
            _updateProcess.WaitForExit();
            return _updateProcess.ExitCode;
        }
    }

    /// <summary>
    /// Stops every service whose name starts with ServicePrefix, ignoring case, if it is running or
    /// paused. A failure on one service is logged and the loop moves on; leftover updater processes
    /// are terminated last.
    /// </summary>
    public void StopUpdater()
    {
        Log.Instance.Info(typeof(Updater), "Initiating graceful shutdown of updater services...");

        var targetServices = ServiceController.GetServices()
            .Where(s => s.ServiceName.StartsWith(ServicePrefix, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var service in targetServices)
        {
            try
            {
                if (service.Status == ServiceControllerStatus.Running ||
                    service.Status == ServiceControllerStatus.Paused)
                {
                    Log.Instance.Info(typeof(Updater), $"Sending stop command to service: {service.ServiceName}");

                    service.Stop();

                    // Waits up to 15 seconds per service and throws
                    // System.ServiceProcess.TimeoutException if the service has not stopped by
                    // then.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    Log.Instance.Info(typeof(Updater), $"Service {service.ServiceName} stopped successfully.");
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                Log.Instance.Error(typeof(Updater),
                    $"Warning: Service {service.ServiceName} took too long to stop.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(typeof(Updater),
                    $"Error stopping service {service.ServiceName}: {ex.Message}");
            }
        }

        Methods.TerminateUpdaterProcesses();
    }


    private const string ServicePrefix = Constants.BrimetoUpdaterName;
}
