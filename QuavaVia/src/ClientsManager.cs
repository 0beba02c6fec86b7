using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.Services;
using QuavaVia.Model;
using System.Text;

namespace QuavaVia
{
    /// <summary>
    /// Reg managment API for MCS clients's reg keys
    /// </summary>
    public class ClientsManager
    {
        #region events

        public event Action<Guid, string>? InstallTriggered;

        #endregion events

        #region fields

        private readonly IRegistryUtils _registryUtils;

        #endregion

        #region public methods
        public ClientsManager(IRegistryUtils registryUtils)
        {
            _registryUtils = registryUtils;
        }

        /// <summary>
        /// Returns an empty collection when the registry reports no clients, without looking at
        /// backup clients.
        /// </summary>
        public ICollection<AppClient> GetAppClients()
        {
            var clients = _registryUtils.GetClients();

            if (clients == null || clients.Count == 0)
            {
                Log.Instance.Warning(GetType(), $"No apps detected - Reg Clients [{clients?.Count ?? 0}]");
                return new ObservableCollection<AppClient>();
            }

            IDictionary<Guid, string> allCohorts = CalbeTor.Methods.GetAllCohorts();
            ICollection<AppClient> appClients = new ObservableCollection<AppClient>();

            var regAppsDetectedSb = new StringBuilder();

            foreach (var reg in clients)
            {
                var cohortName = allCohorts.TryGetValue(reg.Id, out string cohortNameFromDictionary) ? cohortNameFromDictionary : "Unknown";

                // Appending using interpolated string handler is efficient
                regAppsDetectedSb.AppendLine($" - {reg.Name} [{reg.ClientData.Version}] {reg.Id.ToString("B")} [{cohortName}]");

                // Null unless the registry's pending version parses and is strictly newer than the
                // installed one.
                string? newVersion = VerifyNewVersion(reg.Id, reg.ClientData.Version, reg.UpdateManagementData.NewVersion);
                // Every registered client is marked installed; UpdatePermission is true only for
                // the Always setting.
                var client = new AppClient
                {
                    AppId = reg.Id,
                    Name = reg.Name,
                    Version = reg.ClientData.Version,
                    InstallTimeSec = reg.ClientStateData.InstallTimeSec,
                    UpdateTimeSec = reg.ClientStateData.UpdateTimeSec,
                    NewVersion = newVersion,
                    UpdatePermission = reg.UpdateManagementData.UpdatePermission == UpdatePermissionType.Always,
                    Installed = true
                };
                appClients.Add(client);
            }
            Log.Instance.Info(GetType(), $"Detected installed clients [{clients.Count}]:{Environment.NewLine}{regAppsDetectedSb}");

            var backupClients = _registryUtils.GetBackupClients();
            // Runs after all registered clients are added, because the merge looks them up by id
            // and appends the unmatched backup clients.
            SyncAppClientsWithBackupClients(appClients, backupClients);

            // NewVersion here includes versions set from backup clients during the merge, not only
            // registry values.
            var updatedApps = appClients.Where(a => a.NewVersion != null).ToList();
            var newApps = appClients.Where(a => a.IsNewApp == true).ToList();

            if (updatedApps.Count > 0)
            {
                StringBuilder updatedAppsSb = new StringBuilder();
                foreach (var app in updatedApps)
                {
                    var cohortName = allCohorts.TryGetValue(app.AppId, out string cohortNameFromDictionary) ? cohortNameFromDictionary : "Unknown";
                    updatedAppsSb.AppendLine($" ~ {app.Name} [{app.NewVersion}] ({cohortName})");
                }
                Log.Instance.Info(GetType(), $"New versions detected [{updatedApps.Count}]:{Environment.NewLine}{updatedAppsSb}");
            }

            if (newApps.Count > 0)
            {
                var newAppsDetectedSb = new StringBuilder();
                foreach (var app in newApps)
                {
                    newAppsDetectedSb.AppendLine($" * [{app.Name} [{app.VersionForNewApp}] {app.AppId:B}]");
                }
                Log.Instance.Info(GetType(), $"New apps detected [{newApps.Count}]:{Environment.NewLine}{newAppsDetectedSb}");
            }

            return appClients;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Writes the deleted state to the registry and mirrors it on the passed instance, so the
        /// caller sees Installed false and HasBeenDeleted true.
        /// </summary>
        private void SetBackupClientDeleted(ref BackupClient backupClient)
        {
            _registryUtils.SetBackupClientDeleted(backupClient.AppId);
            backupClient.Installed = false;
            backupClient.HasBeenDeleted = true;
        }

        /// <summary>
        /// Precondition: appClients holds distinct AppIds, since ToDictionary throws on a duplicate
        /// key. Matched backup entries can raise a client's NewVersion; unmatched ones become new
        /// AppClient entries.
        /// </summary>
        private void SyncAppClientsWithBackupClients(ICollection<AppClient> appClients, in ICollection<BackupClient> backupClients)
        {
            if (backupClients == null || backupClients.Count < 1) return;

            // Build a dictionary of appClients by AppId for faster lookups
            var appClientDict = appClients.ToDictionary(c => c.AppId);

            foreach (var backupClient in backupClients)
            {
                if (appClientDict.TryGetValue(backupClient.AppId, out var appClient))
                {
                    // Check if backup version is newer than current version
                    if (backupClient.LatestKnownVersion != null && Version.TryParse(appClient.Version, out var currentVersion) && backupClient.LatestKnownVersion > currentVersion)
                    {
                        appClient.NewVersion = backupClient.LatestKnownVersion.ToString();
                        _registryUtils.SetNewVersion(appClient.AppId, backupClient.LatestKnownVersion);
                    }
                }
                else
                {
                    // fill viewer app client model instance with Model.BackupClient data
                    var backupClientCopy = backupClient;
                    // The foreach variable cannot be passed by ref, so SetBackupClientDeleted
                    // updates the local copy. A backup client still flagged installed but absent
                    // from the registered clients is treated as removed.
                    if (backupClientCopy.Installed)
                    {
                        SetBackupClientDeleted(ref backupClientCopy);
                    }

                    AppClient convertedAppClient = new()
                    {
                        Name = backupClientCopy.Name,
                        AppId = backupClientCopy.AppId,
                        HasBeenDeleted = backupClientCopy.HasBeenDeleted
                    };
                    convertedAppClient.InstallCommandTriggered += OnAppClientInstallCommandTriggered;

                    // A client just marked deleted above has HasBeenDeleted true and so gets no
                    // VersionForNewApp; only never-installed entries with a known version get one.
                    if (!backupClientCopy.Installed && !backupClientCopy.HasBeenDeleted && backupClientCopy.LatestKnownVersion != null)
                    {
                        convertedAppClient.VersionForNewApp = backupClientCopy.LatestKnownVersion.ToString();
                    }

                    appClients.Add(convertedAppClient);
                }
            }
        }

        private string? VerifyNewVersion(Guid id, string currentVersion, string newVersionFromReg)
        {
            if (string.IsNullOrEmpty(newVersionFromReg))
                return null;

            // Parse versions for comparison
            if (!Version.TryParse(newVersionFromReg, out var regVersion))
            {
                Log.Instance.Warning(GetType(), $"Invalid new version format in registry for {id}: {newVersionFromReg}");
                return null;
            }

            if (!Version.TryParse(currentVersion, out var local))
            {
                Log.Instance.Warning(GetType(), $"Invalid current version format for {id}: {currentVersion}");
                return null; // Better safe than sorry
            }

            // Registry version is SMALLER or EQUAL = Stale -> Delete it immediately
            if (regVersion <= local)
            {
                Log.Instance.Info(GetType(), $"Stale update detected for {id}. Current: {currentVersion}, Reg: {newVersionFromReg}. Clearing registry.");
                _registryUtils.DeleteNewVersion(id);
                return null;
            }

            // Valid future version found
            return newVersionFromReg;
        }

        private void OnAppClientInstallCommandTriggered(Guid id, string name)
        {
            InstallTriggered?.Invoke(id, name);
        }
        #endregion
    }
}
