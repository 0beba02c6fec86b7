/*
 * Keeps maps of AppClient objects keyed by app id in step with backup client records, and with the
 * client data, client state data and update management data read through IRegistryUtils. It also
 * makes a displayed client collection match a lookup. SyncWithBackupClients adds entries for
 * backup records that are not yet mapped, not installed and not deleted. It then prunes and
 * refreshes the map through SyncAppsWithBackupClients, the same helper that SyncDeletedHiddenApps
 * uses. SyncWithClientsData marks clients that have client data as installed, and marks installed,
 * non-new clients without it as deleted, raising ClientsDeleted once with their ids. Install
 * commands from the AppClient objects subscribed here are relayed as InstallTriggered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalbeTor.Model;
using CalbeTor.Services;
using QuavaVia.Model;

namespace QuavaVia;

public class SyncClientsManager
{
    /// <summary>
    /// Source of client, state and update-management data, and the target for deleted-client and
    /// new-version writes.
    /// </summary>
    private readonly IRegistryUtils _registryUtils;

    /// <summary>
    /// Raised at most once per SyncWithClientsData call, carrying every id marked deleted in that
    /// call; not raised when none were.
    /// </summary>
    public event Action<HashSet<Guid>> ClientsDeleted;
    /// <summary>
    /// Relays the id and name from any AppClient whose InstallCommandTriggered is wired to
    /// OnAppClientInstallCommandTriggered.
    /// </summary>
    public event Action<Guid, string> InstallTriggered;

    public SyncClientsManager(IRegistryUtils registryUtils)
    {
        _registryUtils = registryUtils;
    }

    public void SyncWithBackupClients(IDictionary<Guid, AppClient> appClientsMap,
        IReadOnlyDictionary<Guid, BackupClient> backupClientsMap)
    {
        // A null map on either side leaves appClientsMap untouched, pruning included.
        if (appClientsMap == null || backupClientsMap == null)
        {
            return;
        }


        // Add new BackupClients to appClientsMap
        foreach (var item in backupClientsMap.Values
                     .Where(x =>
                         !appClientsMap.ContainsKey(x.AppId)
                         && !x.Installed
                         && !x.HasBeenDeleted))
        {
            // Project to AppClient
            var appClient = new AppClient
            {
                Name = item.Name,
                AppId = item.AppId,
                HasBeenDeleted = item.HasBeenDeleted,
                VersionForNewApp = item.LatestKnownVersion?.ToString()
            };

            // Removing before adding keeps at most one subscription of this handler on the client.
            appClient.InstallCommandTriggered -= OnAppClientInstallCommandTriggered;
            appClient.InstallCommandTriggered += OnAppClientInstallCommandTriggered;

            // Where is evaluated lazily, so ContainsKey sees entries added in earlier iterations.
            // A second backup record with the same AppId is therefore skipped rather than making
            // Add throw.
            appClientsMap.Add(item.AppId, appClient);
        }


        // Runs after the additions, so entries just added are pruned and refreshed in the same
        // pass.
        SyncAppsWithBackupClients(appClientsMap, backupClientsMap);
    }

    public void SyncWithClientsData(IDictionary<Guid, AppClient> appClients)
    {
        if (appClients == null)
        {
            return;
        }

        // Read once here; the second loop uses its keys to detect clients that no longer have
        // client data.
        var clientsDataMap = _registryUtils.GetClientsDataMap();


        foreach (var clientData in clientsDataMap.Values)
        {
            var appId = clientData.AppId;
            if (appClients.TryGetValue(appId, out var appClient))
            {
                appClient.SyncFromClientData(clientData.Name, clientData.Version);

                // Any client found in the client data counts as installed, whatever its previous
                // state.
                if (!appClient.Installed)
                {
                    appClient.Installed = true;
                }
            }
        }

        // Stays null until the first deletion, so a call that deletes nothing allocates no set.
        HashSet<Guid> deletedAppIds = null;


        foreach (var appClient in appClients.Values)
        {
            // A client is treated as removed only when it has no client data, is marked installed
            // and is not a new app. Uninstalled or new clients without data are left alone.
            if (!clientsDataMap.ContainsKey(appClient.AppId) &&
                appClient.Installed &&
                !appClient.IsNewApp)
            {
                // A pending new version is cleared both in memory and in the registry before the
                // client is marked deleted.
                if (appClient.HasUpdate)
                {
                    appClient.NewVersion = null;
                    _registryUtils.DeleteNewVersion(appClient.AppId);
                }

                _registryUtils.SetBackupClientDeleted(appClient.AppId);
                // Receives the same install handler that is wired to clients created in
                // SyncWithBackupClients.
                appClient.MarkAsRuntimeDeleted(OnAppClientInstallCommandTriggered);

                deletedAppIds ??= [];
                deletedAppIds.Add(appClient.AppId);
            }
        }

        if (deletedAppIds != null && deletedAppIds.Any())
        {
            ClientsDeleted?.Invoke(deletedAppIds);
        }
    }

    public void SyncWithClientStateData(IDictionary<Guid, AppClient> appClientsMap)
    {
        if (appClientsMap == null)
        {
            return;
        }

        // Only ids already in the map are requested, and results for ids missing from the map are
        // skipped.
        var clientStateDataSet = _registryUtils.GetClientStateData(appClientsMap.Keys.ToHashSet());

        foreach (var clientStateData in clientStateDataSet)
        {
            if (appClientsMap.TryGetValue(clientStateData.AppId, out var appClient))
            {
                appClient.SyncFromClientStateData(clientStateData.InstallTimeSec, clientStateData.UpdateTimeSec);
            }
        }
    }

    public void SyncWithUpdateManagementData(IDictionary<Guid, AppClient> appClientsMap)
    {
        if (appClientsMap == null)
        {
            return;
        }

        // Queried for the map's ids only; each result is matched back to its client by AppId.
        var updateManagementDataSet = _registryUtils.GetAllUpdateManagementData(appClientsMap.Keys.ToHashSet());

        foreach (var updateManagementData in updateManagementDataSet)
        {
            if (appClientsMap.TryGetValue(updateManagementData.AppId, out var appClient))
            {
                // The second argument is true only when the update permission is Always.
                appClient.SyncWithUpdateManagementData(updateManagementData.NewVersion,
                    updateManagementData.UpdatePermission == UpdatePermissionType.Always);
            }
        }
    }

    /// <summary>
    /// An empty or null map is skipped. The hidden entries are only pruned and refreshed from the
    /// backup records; new apps are not added here, so they stay in the shown list only. A null
    /// backup map does nothing.
    /// </summary>
    public void SyncDeletedHiddenApps(IDictionary<Guid, AppClient> deletedHiddenApps,
        IReadOnlyDictionary<Guid, BackupClient> backupClientsMap)
    {
        if (deletedHiddenApps == null
            || !deletedHiddenApps.Any())
        {
            return;
        }

        SyncAppsWithBackupClients(deletedHiddenApps, backupClientsMap);
    }

    /// <summary>
    /// Makes actualClients match the lookup while keeping matched objects in place. Clients whose
    /// id is in the lookup are updated through SyncFrom, the rest are removed, and lookup values
    /// with no matching id are appended. Example: actual {A, B} and lookup {B, C} gives B synced, A
    /// removed and C added, so the result is {B, C}.
    /// </summary>
    public void SyncActualClientsWithLookup(ICollection<AppClient> actualClients,
        IReadOnlyDictionary<Guid, AppClient> appClientsLookup)
    {
        if (appClientsLookup == null || actualClients == null)
        {
            return;
        }


        var matchedClientIds = new HashSet<Guid>();
        var toRemove = new List<AppClient>();

        foreach (var appClient in actualClients)
        {
            if (appClientsLookup.TryGetValue(appClient.AppId, out var newApp))
            {
                matchedClientIds.Add(appClient.AppId);
                appClient.SyncFrom(newApp);
            }
            else
            {
                toRemove.Add(appClient);
            }
        }


        // A RangeObservableCollection removes the batch in one call. A List uses RemoveAll with
        // the same membership test as toRemove, and any other collection removes items one by one.
        if (actualClients is RangeObservableCollection<AppClient> roc)
        {
            roc.RemoveRange(toRemove);
        }
        else
        {
            if (actualClients is List<AppClient> list)
            {
                list.RemoveAll(c => !appClientsLookup.ContainsKey(c.AppId));
            }
            else
            {
                foreach (var remove in toRemove)
                {
                    actualClients.Remove(remove);
                }
            }
        }


        // Built from the lookup's enumeration order after matching, so an id already present is
        // never added twice.
        var toAdd = appClientsLookup.Values.Where(x => !matchedClientIds.Contains(x.AppId)).ToList();

        if (actualClients is RangeObservableCollection<AppClient> observableClients)
        {
            observableClients.AddRange(toAdd);
        }
        else
        {
            foreach (var item in toAdd)
            {
                actualClients.Add(item);
            }
        }
    }


    /// <summary>
    /// Shared by SyncWithBackupClients and SyncDeletedHiddenApps; installed clients are never
    /// removed here, even without a backup record.
    /// </summary>
    private void SyncAppsWithBackupClients(IDictionary<Guid, AppClient> appClients,
        IReadOnlyDictionary<Guid, BackupClient> backupClientsMap)
    {
        if (appClients == null || backupClientsMap == null)
        {
            return;
        }


        // Remove non-installed apps which are deleted
        foreach (var toDelete in appClients.Values
                     .Where(app => !backupClientsMap.ContainsKey(app.AppId) && !app.Installed)
                     .Select(app => app.AppId).ToList())
        {
            // The ids are materialised with ToList first, because removing from the dictionary
            // while enumerating its Values would throw.
            appClients.Remove(toDelete);
        }

        // Sync new apps
        foreach (var appClient in appClients.Values)
        {
            // Only new apps with a backup record are refreshed; other clients keep their name and
            // version.
            if (appClient.IsNewApp && backupClientsMap.TryGetValue(appClient.AppId, out var backupClient))
            {
                if (appClient.Name != backupClient.Name)
                {
                    appClient.Name = backupClient.Name;
                }

                // Versions are compared as text, so the property is written only when the string
                // form differs.
                var latestVersion = backupClient.LatestKnownVersion.ToString();
                if (appClient.VersionForNewApp != latestVersion)
                {
                    appClient.VersionForNewApp = latestVersion;
                }
            }
        }
    }

    private void OnAppClientInstallCommandTriggered(Guid id, string name)
    {
        InstallTriggered?.Invoke(id, name);
    }
}
