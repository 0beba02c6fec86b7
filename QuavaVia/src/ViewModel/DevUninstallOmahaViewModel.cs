/*
 * Uninstalls each given client, then the updater, then the viewer app itself. Progress is shown
 * through AppBeingDeleted, and FinishedUninstall is raised once at the end. For each client,
 * DoOmahaUninstall looks up uninstall entries in the registry, runs each one, and drops the client
 * record when an entry succeeds. The viewer's own entries are held back and run last, so it is
 * removed only after the other apps and the updater are gone.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.Services;

namespace QuavaVia.ViewModel;

public class DevUninstallOmahaViewModel : ViewModelBase
{
    #region Fields

    private string _appBeingDeleted;

    #endregion

    #region Properties

    /// <summary>
    /// Raised from the finally block, so it fires both after success and after a logged exception.
    /// </summary>
    public event Action FinishedUninstall;

    public string AppBeingDeleted
    {
        get => _appBeingDeleted;
        set => SetProperty(ref _appBeingDeleted, value);
    }

    #endregion

    #region Constructor

    public DevUninstallOmahaViewModel()
    {
        _registryUtils = App.Current.Services.GetRequiredService<IRegistryUtils>();
        _updater = App.Current.Services.GetRequiredService<IUpdater>();
    }

    #endregion

    #region Other methods
    private readonly IRegistryUtils _registryUtils;
    private readonly IUpdater _updater;
    public void DoOmahaUninstall(ICollection<Client> clients)
    {
        try
        {
            // Holds the viewer's uninstall entries until everything else is removed. It stays null
            // if the viewer is not among the clients or has no entries.
            Dictionary<string, RegistryView>? updateViewerRemovers = null;
            foreach (var client in clients)
            {
                if (_registryUtils.TryGetAppUninstallKeyNames(client.Name, out var removers))
                {
                    if (client.Name == "QuavaVia")
                    {
                        updateViewerRemovers = removers;
                        continue;
                    }
                    foreach (var (key, value) in removers)
                    {
                        AppBeingDeleted = client.Name;
                        // The client record is removed only when an uninstall entry reports
                        // success. A failed entry leaves the record in place.
                        if (key.DoUninstall(value))
                        {
                            _registryUtils.RemoveClient(client.Id);
                        }
                    }

                }
                else
                {
                    // A client with no uninstall entries is logged and skipped, and the loop
                    // carries on.
                    Log.Instance.Warning(GetType(), $"Couldn't get uninstall str for {client.Name}");
                }
            }
            // Runs even if some client uninstalls failed.
            _registryUtils.RemoveClient(Constants.QuavaViaAppId);
            AppBeingDeleted = "Brimeto Update";
            _updater.DevUninstallUpdater();
            if (updateViewerRemovers != null)
            {
                AppBeingDeleted = "QuavaVia";
                foreach (var (key, value) in updateViewerRemovers)
                {
                    key.DoUninstall(value);
                }
            }
        }
        catch (Exception e)
        {
            // Any exception stops the remaining steps and is logged, not rethrown.
            Log.Instance.Error(GetType(), e.Message, e);
        }
        finally
        {
            FinishedUninstall?.Invoke();
        }
    }

    #endregion
}
