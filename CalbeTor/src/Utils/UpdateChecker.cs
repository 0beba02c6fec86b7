/*
 * Compares the newest version the server offers on each app's update channel with the versions
 * installed locally, and keeps the backup client records and pending new versions held through
 * registryUtils in step. CheckForUpdates fetches the apps and picks one latest version per app
 * with GetLatestServerClients. It then runs CheckVersion for each installed client, syncs update
 * channels, and lets ProcessNewApps reconcile the backup client records. With recordChanges false
 * each change is written at once; with true the same changes are queued in an IUpdateVersionRecord
 * through SetOrRecord and RemoveOrRecord, and that record is serialized to a file at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using CalbeTor.Services;

namespace CalbeTor.Utils;

/// <summary>
/// Holds no state besides registryUtils, so each CheckForUpdates call works everything out again
/// from the server and the store.
/// </summary>
public class UpdateChecker : IUpdateChecker
{
    /// <summary>
    /// Source of installed clients, management data and backup client records, and target of every
    /// direct-mode write except update channels, which go through Methods.
    /// </summary>
    private readonly IRegistryUtils registryUtils;

    /// <summary>
    /// Reconciles backup client records with the server list and counts as new each offered app
    /// that is not installed and whose record is neither installed nor deleted. Both out values are
    /// set even on null or empty input: 0 and null.
    /// </summary>
    private void ProcessNewApps(in IDictionary<Guid, ServerClient> serverClients, out int newAppsCount,
        out ICollection<string> newAppsRecord, IUpdateVersionRecord record, bool recordChanges)
    {
        newAppsCount = 0;
        newAppsRecord = null;
        if (serverClients == null || !serverClients.Any())
        {
            return;
        }

        // backupClients is a working map: AddBackupClient inserts into it and the unavailable pass
        // removes from it, so later lookups in this method see those edits.
        var backupClients = this.registryUtils.GetBackupClientsMap();
        var newAppsLog = new StringBuilder();
        var appClientsIds = this.registryUtils.GetAppClientsIds();

        foreach (var serverClient in serverClients.Values)
        {
            var backupClient = backupClients.TryGetValue(serverClient.AppId, out var found) ? found : null;

            // Installed status comes from the client ids in the store, not from the backup
            // record's Installed flag.
            if (appClientsIds.Contains(serverClient.AppId))
            {
                if (backupClient != null)
                {
                    this.MarkBackupClientInstalled(in backupClient, in serverClient, record, recordChanges);
                }
                else
                {
                    this.AddBackupClient(in serverClient, true, backupClients, record, recordChanges);
                }
            }
            else
            {
                this.ProcessUninstalledApp(in backupClient, in serverClient, record, backupClients, recordChanges);
            }

            // For a new app, AddBackupClient has just put a record into backupClients. Looking it
            // up again lets an uninstalled new app be counted below. Existing records keep the
            // state they had before this pass, because only the store or the record is changed,
            // so an app installed here is never counted as new, whatever its record says.
            if (backupClient == null)
            {
                backupClients.TryGetValue(serverClient.AppId, out backupClient);
            }

            // Example: an offered app that is absent from appClientsIds and has no record gets a
            // record with Installed false, is found again above, passes this test and is logged
            // and counted.
            if (backupClient == null || backupClient.Installed || backupClient.HasBeenDeleted || appClientsIds.Contains(serverClient.AppId))
                continue;

            newAppsLog.Append($"{Environment.NewLine} * [{backupClient.Name} [{backupClient.LatestKnownVersion}] {backupClient.AppId:B} ({serverClient.Cohort})]");
            newAppsCount++;
            if (newAppsRecord == null)
                newAppsRecord = new Collection<string>();
            // Ids are kept in braced "B" form, the same form CheckVersion uses for updatesRecord.
            newAppsRecord.Add(backupClient.AppId.ToString("B"));
        }

        if (newAppsCount > 0)
        {
            Log.Instance.Info(typeof(UpdateChecker), $"New apps detected [{newAppsCount}]:{newAppsLog}");
        }

        //these backup clients don't exist on the server - the apps are unavailable
        var unavailableIds = backupClients.Keys.Except(serverClients.Keys).ToHashSet();
        if (!unavailableIds.Any())
            return;

        // Removing from backupClients only edits the local map; the store changes either through
        // BackupClientsToDelete or, in direct mode, through one DeleteBackupClient call with the
        // whole set after the loop.
        foreach (var appId in unavailableIds)
        {
            backupClients.Remove(appId);
            if (!recordChanges) continue;

            if (record?.BackupClientsToDelete == null)
                continue;
            record.BackupClientsToDelete.Add(appId);
        }

        if (!recordChanges)
            this.registryUtils.DeleteBackupClient(unavailableIds);
    }

    /// <summary>
    /// Inserts into backupClients with Add, so callers use it only when the map has no entry for
    /// the app. The local map is updated in both modes; in record mode with no BackupClientsToAdd
    /// collection the client is neither written nor queued.
    /// </summary>
    private void AddBackupClient(in ServerClient serverClient, bool installed, IDictionary<Guid, BackupClient> backupClients,
        IUpdateVersionRecord record, bool recordChanges)
    {
        var backupClient = new BackupClient();
        backupClient.Name = serverClient.Name;
        backupClient.AppId = serverClient.AppId;
        backupClient.Installed = installed;
        backupClient.LatestKnownVersion = serverClient.Version;

        Func<BackupClient, BackupClient> register = client =>
        {
            if (!recordChanges)
                this.registryUtils.AddBackupClient(client, false);
            else
            {
                if (record?.BackupClientsToAdd == null)
                    return client;
                record.BackupClientsToAdd.Add(client);
            }

            return client;
        };

        backupClients.Add(serverClient.AppId, register(backupClient));
    }

    /// <summary>
    /// In record mode the channel is queued in CohortsToSet rather than written.
    /// </summary>
    private void SetCohort(in Guid appId, in string cohort, IUpdateVersionRecord record, bool recordChanges)
    {
        this.SetOrRecord(recordChanges, appId, cohort,
            (guid, value) => Methods.SetUpdateChannel(in guid, in value),
            record?.CohortsToSet);
    }

    /// <summary>
    /// Writes only what differs: the server name when it changed, and the server version as a
    /// string when it is non-null and not equal to LatestKnownVersion. Example: known 2.1 and
    /// server 2.2 sets "2.2"; a null server version leaves the stored one alone.
    /// </summary>
    private void UpdateBackupClientProps(in BackupClient backupClient, in ServerClient serverClient, IUpdateVersionRecord record, bool recordChanges)
    {
        var appId = backupClient.AppId;
        var knownVersion = backupClient.LatestKnownVersion;
        var name = serverClient.Name;

        if (backupClient.Name != name)
        {
            this.SetOrRecord<string>(recordChanges, appId, name, this.registryUtils.SetBackupClientNameProp, record?.BackupClientNamePropsToSet);
        }

        var serverVersion = serverClient.Version;
        if (serverVersion != null && serverVersion != knownVersion)
        {
            this.SetOrRecord<string>(recordChanges, appId, serverVersion.ToString(), this.registryUtils.SetBackupClientLatestVersionProp, record?.BackupClientLatestVersionPropsToSet);
        }
    }

    /// <summary>
    /// The Installed flag is written only on a change from false to true, after name and version
    /// are brought up to date.
    /// </summary>
    private void MarkBackupClientInstalled(in BackupClient backupClient, in ServerClient serverClient, IUpdateVersionRecord record, bool recordChanges)
    {
        if (backupClient == null)
            return;

        this.UpdateBackupClientProps(in backupClient, in serverClient, record, recordChanges);

        if (!backupClient.Installed)
        {
            this.SetOrRecord<bool>(recordChanges, backupClient.AppId, true, this.registryUtils.SetBackupClientInstalledProp, record?.BackupClientInstallPropsToSet);
        }
    }

    /// <summary>
    /// Handles an offered app that is not installed. With no record it adds one marked not
    /// installed and sets its channel. A record that still says installed means the app is gone: it
    /// is flagged not installed and deleted, its latest version is cleared, and its channel is left
    /// as is. Otherwise props and channel are refreshed.
    /// </summary>
    private void ProcessUninstalledApp(in BackupClient backupClient, in ServerClient serverClient, IUpdateVersionRecord record,
        IDictionary<Guid, BackupClient> backupClients, bool recordChanges)
    {
        if (backupClient == null)
        {
            this.AddBackupClient(in serverClient, false, backupClients, record, recordChanges);
            var newAppId = serverClient.AppId;
            var newCohort = serverClient.Cohort;
            this.SetCohort(in newAppId, in newCohort, record, recordChanges);
            return;
        }

        this.UpdateBackupClientProps(in backupClient, in serverClient, record, recordChanges);

        if (backupClient.Installed)
        {
            var appId = backupClient.AppId;
            this.SetOrRecord<bool>(recordChanges, appId, false, this.registryUtils.SetBackupClientInstalledProp, record?.BackupClientInstallPropsToSet);
            this.SetOrRecord<bool>(recordChanges, appId, true, this.registryUtils.SetBackupClientDeletedProp, record?.BackupClientDeletedPropsToSet);
            this.SetOrRecord(recordChanges, appId, string.Empty, this.registryUtils.SetBackupClientLatestVersionProp, record?.BackupClientLatestVersionPropsToSet);
            return;
        }

        var serverAppId = serverClient.AppId;
        var cohort = serverClient.Cohort;
        this.SetCohort(in serverAppId, in cohort, record, recordChanges);
    }

    /// <summary>
    /// In record mode the first value queued for an app wins and later ones are dropped.
    /// </summary>
    private void SetOrRecord<T>(bool recordChanges, Guid appId, T value, Action<Guid, T> apply, IDictionary<Guid, T> pending)
    {
        // In record mode a null pending collection makes the comparison false, so the change is
        // neither queued nor applied.
        if (recordChanges)
        {
            if (pending?.ContainsKey(appId) == false)
            {
                pending.Add(appId, value);
            }
        }
        else
        {
            apply(appId, value);
        }
    }

    /// <summary>
    /// Same rule as SetOrRecord: each app is queued at most once.
    /// </summary>
    private void RemoveOrRecord(bool recordChanges, Guid appId, Action<Guid> apply, ICollection<Guid> pending)
    {
        // A null pending collection drops the removal, as in SetOrRecord.
        if (recordChanges)
        {
            if (pending?.Contains(appId) == false)
            {
                pending.Add(appId);
            }
        }
        else
        {
            apply(appId);
        }
    }

    /// <summary>
    /// An older installed version counts as an update and stores serverVersion as the app's new
    /// version; otherwise a new version left from an earlier check is removed. An unparsable
    /// installed version ends the check with no change.
    /// </summary>
    private void CheckVersion(in string installedVersion, in Version serverVersion, in Guid appId, in string name, in string cohort, StringBuilder updatesLog,
        ref int updatesCount, ref ICollection<string> updatesRecord,
        bool recordChanges,
        in IUpdateVersionRecord record, in string newVersion)
    {
        if (!Version.TryParse(installedVersion, out var currentVersion)) return;

        // Version treats missing components as lower, so installed "2.0" against server 2.0.0
        // counts as an update.
        if (currentVersion < serverVersion)
        {
            // A system app that is behind is neither counted nor given a new version, and a stored
            // new version for it is kept.
            if (Methods.IsSystemApp(appId)) return;

            updatesLog.Append($"{Environment.NewLine} ~ {name} [{serverVersion}] ({cohort})");
            updatesCount++;
            if (updatesRecord == null)
                updatesRecord = new Collection<string>();
            updatesRecord.Add(appId.ToString("B"));

            this.SetOrRecord(recordChanges, appId, serverVersion,
                this.SetNewVersion,
                record?.NewVersionsToSet
            );
        }
        else
        {
            if (string.IsNullOrEmpty(newVersion) == false)
            {
                this.RemoveOrRecord(recordChanges, appId, this.registryUtils.DeleteNewVersion, record?.NewVersionsToDelete);
            }
        }
    }

    /// <summary>
    /// Picks for each app the latest server version offered to its update channel.
    /// </summary>
    private ICollection<ServerClient> GetLatestServerClients(in IDictionary<Guid, TransitionalClient> apps,
        in IDictionary<Guid, string> cohorts)
    {
        // Null comes back only for null apps; apps without versions add no entry, so the result
        // may be empty.
        if (apps == null)
            return null;

        var serverClients = new Collection<ServerClient>();
        var systemFamily = Methods.GetSystemFamily();

        foreach (var entry in apps)
        {
            var app = entry.Value;
            if (app == null || app.Versions == null || !app.Versions.Any())
                continue;

            var appId = entry.Key;

            // Each app has its own try, so a failure is logged and only that app is skipped.
            try
            {
                string channel;
                // System apps always use the system channel, even when a cohort is stored for
                // them; other apps fall back to the system family when none is stored.
                if (Methods.IsSystemApp(appId))
                {
                    channel = Constants.SystemUpdateChannel;
                }
                else if (!cohorts.TryGetValue(appId, out channel))
                {
                    channel = systemFamily;
                }

                if (string.IsNullOrEmpty(channel))
                {
                    Log.Instance.Warning(typeof(UpdateChecker), $"Couldn't get channel for [{app.Name} {appId.ToString()}]");
                    continue;
                }

                // Channel matching ignores case. Example: versions 1.0 [stable], 1.1 [Stable] and
                // 1.2 [beta] on channel "stable" give 1.1.
                var latestVersion = app.Versions
                    .Where(x => x.Cohorts?.Contains(channel, StringComparer.OrdinalIgnoreCase) == true)
                    .Select(x => x.Version)
                    .Where(x => x != null)
                    .OrderByDescending(x => x)
                    .FirstOrDefault();
                // An app with no version on its channel is left out, so later its stored new
                // version is removed and its backup record dropped as unavailable.
                if (latestVersion != null)
                    serverClients.Add(new ServerClient()
                    {
                        Name = app.Name,
                        AppId = appId,
                        Version = latestVersion,
                        Cohort = channel
                    });
            }
            catch (Exception ex)
            {
                Log.Instance.Error(typeof(UpdateChecker),
                    $"Error in processing [{appId}{Environment.NewLine + ex.Message}]",
                    ex);
            }
        }

        return serverClients;
    }

    /// <summary>
    /// Wraps registryUtils.SetNewVersion so CheckVersion can pass it as SetOrRecord's apply
    /// delegate.
    /// </summary>
    private void SetNewVersion(System.Guid appId, System.Version version)
    {
        this.registryUtils.SetNewVersion(appId, version);
    }

    /// <summary>
    /// Writes only when the record reports updates, replacing any earlier file. Failures are logged
    /// and swallowed, so the check still returns its result.
    /// </summary>
    private void WriteRecordFile(IUpdateVersionRecord record)
    {
        if (record == null)
            return;
        if (!record.HasUpdate())
            return;

        try
        {
            Directory.CreateDirectory(Constants.McsUpdateViewerCommonAppDataDir);

            var content = Methods.Serialize(record);
            var filePath = Path.Combine(Constants.McsUpdateViewerCommonAppDataDir, Constants.UpdateVersionTempRecordFile);
            Log.Instance.Info(typeof(UpdateChecker), "Writing update version temp record file " + filePath);
            File.WriteAllText(filePath, content);
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(UpdateChecker), ex.Message, ex);
        }
    }

    public UpdateChecker(IRegistryUtils registryUtils)
    {
        this.registryUtils = registryUtils;
    }

    /// <summary>
    /// Order matters in record mode: the channel loop adds to CohortsToSet directly, and SetCohort
    /// calls made later by ProcessNewApps go through SetOrRecord and skip apps already queued
    /// there.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdates(IServerRequestsManager serverRequestsManager, bool recordChanges)
    {
        var input = await serverRequestsManager.GetAppsAsync();
        var cohorts = Methods.GetAllCohorts();
        var serverClients = this.GetLatestServerClients(in input, in cohorts);

        // No offered versions gives an empty result with no store changes at all, not even removal
        // of stale new versions or backup records.
        if (serverClients == null || !serverClients.Any())
            return new UpdateCheckResult();

        // Keys are unique because GetLatestServerClients adds at most one entry per key of the
        // input dictionary.
        var serverClientsMap = serverClients.ToDictionary(x => x.AppId);

        //update management data also
        IUpdateVersionRecord record = null;
        if (recordChanges)
            record = new UpdateVersionRecord();

        var clientsData = this.registryUtils.GetClientsData();
        var managementData = this.registryUtils.GetAllUpdateManagementData();

        var updatesLog = new StringBuilder();

        var updatesCount = 0;
        ICollection<string> updatesRecord = null;
        foreach (var clientData in clientsData)
        {
            managementData.TryGetValue(clientData.AppId, out var data);
            var newVersion = data?.NewVersion;

            if (serverClientsMap.TryGetValue(clientData.AppId, out var serverClient) && serverClient.Version != null)
            {
                this.CheckVersion(clientData.Version, serverClient.Version, clientData.AppId, clientData.Name, serverClient.Cohort, updatesLog, ref updatesCount, ref updatesRecord, recordChanges, record, newVersion);
                continue;
            }

            // An installed client that the server no longer offers loses any stored new version.
            if (string.IsNullOrEmpty(newVersion))
            {
                continue;
            }

            if (recordChanges)
            {
                record.NewVersionsToDelete.Add(clientData.AppId);
            }
            else
            {
                this.registryUtils.DeleteNewVersion(clientData.AppId);
            }
        }

        var result = new UpdateCheckResult();
        // UpdatesCount is set only when positive and otherwise keeps its default.
        if (updatesCount > 0)
        {
            result.UpdatesCount = updatesCount;
            Log.Instance.Info(typeof(UpdateChecker), $"New versions detected [{updatesCount}]:{updatesLog}");
        }

        //cohorts
        var channels = serverClientsMap.Where(x => x.Key != System.Guid.Empty && cohorts.ContainsKey(x.Key))
            .DistinctBy(x => x.Key)
            .ToDictionary(x => x.Key, x => x.Value.Cohort);
        if (channels.Any())
        {
            if (recordChanges)
            {
                if (record != null)
                {
                    foreach (var channel in channels)
                    {
                        record.CohortsToSet.Add(channel.Key, channel.Value);
                    }
                }
            }
            else
            {
                Methods.SetUpdateChannels(channels);
            }
        }

        // clients
        this.ProcessNewApps(serverClientsMap, out var newAppsCount, out var newAppsRecord, record, recordChanges);
        result.NewAppsCount = newAppsCount;
        if (newAppsRecord != null)
            result.NewAppsRecord = newAppsRecord;

        if (updatesRecord != null)
            result.UpdatesRecord = updatesRecord;

        // In record mode none of the writes above reached the store or the update channels, so
        // this file carries every change found.
        if (recordChanges && record != null)
            this.WriteRecordFile(record);

        return result;
    }
}
