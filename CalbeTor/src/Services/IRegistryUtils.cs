using System;
using System.Collections.Generic;
using Microsoft.Win32;
using CalbeTor.Model;

namespace CalbeTor.Services
{
    public interface IRegistryUtils
    {
        // Client apps
        ICollection<Client> GetClients();
        /// <summary>
        /// Only the registry data; state and management data come from the other getters.
        /// </summary>
        ICollection<ClientData> GetClientsData();
        IDictionary<Guid, ClientData> GetClientsDataMap();
        HashSet<Guid> GetAppClientsIds();
        ICollection<BackupClient> GetBackupClients();
        IDictionary<Guid, BackupClient> GetBackupClientsMap();
        ICollection<ClientStateData> GetClientStateData();
        /// <summary>
        /// The id-set overloads return only entries whose ids are present, so the result may hold
        /// fewer items than requested.
        /// </summary>
        List<ClientStateData> GetClientStateData(HashSet<Guid> ids);
        Dictionary<Guid, UpdateManagementData> GetAllUpdateManagementData();
        /// <summary>
        /// Same filtering as the id-set GetClientStateData overload.
        /// </summary>
        List<UpdateManagementData> GetAllUpdateManagementData(HashSet<Guid> requiredIds);
        ClientStateData GetClientStateData(Guid id);
        UpdateManagementData GetUpdateManagementData(Guid id);
        /// <summary>
        /// IsAppInstalled is built on this, so what it returns for a missing app decides whether an
        /// app counts as installed.
        /// </summary>
        string GetAppVersion(Guid id);

        // Legacy wrapper around GetAppVersion
        bool IsAppInstalled(Guid appId);

        // Add a Backup client. Returns false if a Backup client with the same ID was already installed, else return true.
        // Setting <paramref name="updateIfExists" /> to true will silently overwrite an existing version
        bool AddBackupClient(BackupClient backupClient, bool updateIfExists = false);

        // Writes backup client properties to registry
        void SetBackupClientNameProp(Guid id, string name);
        /// <summary>
        /// The version is written as a string; callers convert it from Version first.
        /// </summary>
        void SetBackupClientLatestVersionProp(Guid id, string version);
        void SetBackupClientInstalledProp(Guid id, bool value);
        void SetBackupClientDeletedProp(Guid id, bool value);
        /// <summary>
        /// Distinct from SetBackupClientDeletedProp, which only writes the flag value.
        /// </summary>
        void SetBackupClientDeleted(Guid id);
        /// <summary>
        /// Time in seconds, the same unit as ClientStateData.UpdateTimeSec.
        /// </summary>
        void WriteUpdateTime(Guid id, int time);

        // gets the stored permission type
        UpdatePermissionType GetUpdatePermissionType(Guid appId);

        // sets the update permission
        void SetUpdatePermissionType(Guid appId, UpdatePermissionType type);

        // Any of the new version setters will silence if the key for the id is not found (meaning not installed)
        // sets the new version string
        bool SetNewVersion(Guid id, Version version);
        // Sets to null if the id exists
        void DeleteNewVersion(Guid id);
        // Sets the new version to the current version if if exists (meaning update was successful)
        void VerifyNewVersion(Guid id);

        // sets defaults, in case registry values are null
        void SetAutoUpdateDefaults();

        // Delete existing backup client
        void DeleteBackupClient(Guid id);
        // Delete existing backup client batched
        void DeleteBackupClient(HashSet<Guid> ids);

        // Deletes app state, except some properties such as backup client areas
        void RemoveClient(Guid id);

        // cleans up an existing installed but not found in cloud client
        void CleanupUninstalledClient(Guid id);

        // Expecting PreffEnable and UseMeteredConnection -> deletes these keys if one or both exist
        void RemoveLegacyRegValues();

        // Delete LastChecked value from registry
        void DeleteLastCheckedValue();

        // Write the "AllowedToUseInMeteredConnection" value in registry
        void SetAllowedToUseInMeteredConnection(bool value);

        /// <summary>
        /// Takes no argument; the value it writes is fixed inside the implementation.
        /// </summary>
        void SetUserStatsSwitch();

        void SetLogEnabled(bool enabled);

        void SetEventLogLevel(int level);

        // "true" if Updater is allowed to make server requests when connection is metered, otherwise "false"
        bool IsAllowedToUseInMeteredConnection();
        // Checks if the Log is enabled to be written
        bool CheckLogValueSet(bool value); 
        // Checks if the Event Log Level is matches value
        bool CheckLogLevelSet(int value);
        /// <summary>
        /// Both out maps pair each found key or string with the registry view, 32 or 64 bit, where
        /// it was found.
        /// </summary>
        bool TryGetAppUninstallKeyNames(string name, out Dictionary<string, RegistryView> appUninstallKeys);

        bool TryGetQuietUninstallStrings(string name, out Dictionary<string, RegistryView> appQuietUninstallStrings);
    }
}
