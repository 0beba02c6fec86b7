/*
 * Reads and writes per-application update records under the local machine registry hive, always
 * through its 64-bit view, except the uninstall search, which also reads the 32-bit view. Each
 * application is a GUID-named subkey under up to four stores beside the update root: Clients holds
 * name and version, ClientState holds install and update times, UpdateManagement holds the update
 * permission and a pending new version, and Backup holds a separate record of known applications.
 * Every public method opens the hive, opens only the keys it needs, and disposes them before
 * returning, so no key handle is shared between calls. The private helpers at the end do the
 * reads, writes and key opens. Read failures are logged and usually treated as "absent", while
 * failures to open keys or list subkeys are logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using Microsoft.Win32;

using CalbeTor.Model;
using CalbeTor.Services;

namespace CalbeTor.Utils;

public class RegistryUtils : IRegistryUtils
{
    /// <summary>
    /// Root key of all the per-application stores; the four constants after it only append a subkey
    /// name to it.
    /// </summary>
    private const string c_UpdateKey = Constants.BrimetoUpdateKeyName;
    private const string c_ClientsKey = c_UpdateKey + "\\Clients";
    private const string c_ClientStateKey = c_UpdateKey + "\\ClientState";
    private const string c_UpdateManagementKey = c_UpdateKey + "\\UpdateManagement";
    private const string c_BackupKey = c_UpdateKey + "\\Backup";
    private const string c_UpdateDevKey = Constants.BrimetoUpdateDevKeyName;
    private const string c_LegacyPoliciesKey = "Software\\\\Policies\\\\Brimeto\\\\Update";
    /// <summary>
    /// Uninstall key read under both the 64-bit and 32-bit views by the two uninstall searches.
    /// </summary>
    private const string c_UninstallKey = Constants.WinUninstallKey;

    /// <summary>
    /// Only the two SetValue overloads take this lock, so it orders their writes across threads
    /// sharing one instance; DeleteValue, DeleteSubKeyTree, SetValueDWord and the direct SetValue
    /// calls in the backup helpers do not take it.
    /// </summary>
    private readonly object m_writeLock = new object();

    #region IRegistryUtils implementation

    #region Clients

    /// <summary>
    /// Joins the three stores for each client found under Clients. Each client costs two more hive
    /// opens, and because GetClientStateData(Guid) and GetUpdateManagementData never return null, a
    /// client with no state or management key still gets objects holding only its AppId.
    /// </summary>
    public ICollection<Client> GetClients()
    {
        ICollection<Client> clients = new List<Client>();

        foreach (ClientData clientData in GetClientsData())
        {
            Client client = new Client
            {
                ClientData = clientData,
                ClientStateData = GetClientStateData(clientData.AppId),
                UpdateManagementData = GetUpdateManagementData(clientData.AppId)
            };

            clients.Add(client);
        }

        return clients;
    }

    public ICollection<ClientData> GetClientsData()
    {
        // Returned empty, not null, when the Clients key is missing.
        ICollection<ClientData> clientsData = new Collection<ClientData>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey clientsKey =
                   GetSubKey(localMachine, c_ClientsKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (clientsKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetClientsData Couldn't open {localMachine}\\\\{c_ClientsKey}");
                    return clientsData;
                }

                // GetSubKeyNames logs and rethrows, so a failure to list subkeys leaves this
                // method by exception rather than returning a partial collection.
                foreach (string subKeyName in GetSubKeyNames(clientsKey))
                {
                    // Guid.TryParse accepts both braced and bare forms, so "{…}" and the same GUID
                    // without braces both pass; names that are not GUIDs and the legacy
                    // application id are skipped.
                    if (!Guid.TryParse(subKeyName, out Guid id) || id == Constants.LegacyBrimetoUpdateAppId)
                    {
                        continue;
                    }

                    // ReadClientData returns null only when the subkey cannot be opened, so every
                    // readable GUID subkey yields an entry, even one with no name or version
                    // values.
                    ClientData clientData = ReadClientData(clientsKey, subKeyName, id);

                    if (clientData != null)
                    {
                        clientsData.Add(clientData);
                    }
                }
            }

        return clientsData;
    }

    /// <summary>
    /// Same scan as GetClientsData, but keyed by GUID for lookups.
    /// </summary>
    public IDictionary<Guid, ClientData> GetClientsDataMap()
    {
        IDictionary<Guid, ClientData> clientsData = new Dictionary<Guid, ClientData>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey clientsKey =
                   GetSubKey(localMachine, c_ClientsKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (clientsKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetClientsData: Couldn't open {localMachine}\\{c_ClientsKey}");
                    return clientsData;
                }

                foreach (string subKeyName in GetSubKeyNames(clientsKey))
                {
                    if (!Guid.TryParse(subKeyName, out Guid id) || id == Constants.LegacyBrimetoUpdateAppId)
                    {
                        continue;
                    }

                    ClientData clientData = ReadClientData(clientsKey, subKeyName, id);

                    // Two subkey names can parse to one GUID, for example the braced and bare
                    // forms; the first one listed is kept and later ones are dropped.
                    if (clientData != null && !clientsData.ContainsKey(id))
                    {
                        clientsData.Add(id, clientData);
                    }
                }
            }

        return clientsData;
    }

    /// <summary>
    /// Unlike the other client readers this returns null, not an empty result, when the Clients key
    /// is missing or has no subkeys; when subkeys exist but none is a usable GUID the result is an
    /// empty set.
    /// </summary>
    public HashSet<Guid> GetAppClientsIds()
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey clientsKey =
                   GetSubKey(localMachine, c_ClientsKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (clientsKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetClientsData Couldn't open {localMachine}\\\\{c_ClientsKey}");
                    return null;
                }

                string[] subKeyNames = GetSubKeyNames(clientsKey);

                if (subKeyNames == null || subKeyNames.Length == 0)
                {
                    return null;
                }

                HashSet<Guid> ids = new HashSet<Guid>();

                foreach (string subKeyName in subKeyNames)
                {
                    if (Guid.TryParse(subKeyName, out Guid id) && id != Constants.LegacyBrimetoUpdateAppId)
                    {
                        ids.Add(id);
                    }
                }

                return ids;
            }
    }

    /// <summary>
    /// Lists every Backup subkey without a GUID filter of its own; GetBackupClientFromRegKey parses
    /// the name and returns null for non-GUID names, which are then skipped. The legacy application
    /// id is not excluded here, unlike in GetBackupClientsMap.
    /// </summary>
    public ICollection<BackupClient> GetBackupClients()
    {
        ICollection<BackupClient> backupClients = new Collection<BackupClient>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey backupKey =
                   GetSubKey(localMachine, c_BackupKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (backupKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetBackupClients Couldn't open {localMachine}\\\\{c_BackupKey}");
                    return backupClients;
                }

                foreach (string subKeyName in GetSubKeyNames(backupKey))
                {
                    // A subkey that vanishes or cannot be opened between listing and opening
                    // yields null and is skipped.
                    using (RegistryKey clientKey =
                           GetSubKey(backupKey, subKeyName, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (clientKey == null)
                        {
                            continue;
                        }

                        BackupClient backupClient = GetBackupClientFromRegKey(clientKey);

                        if (backupClient != null)
                        {
                            backupClients.Add(backupClient);
                        }
                    }
                }
            }

        return backupClients;
    }

    /// <summary>
    /// Keyed variant of GetBackupClients that also skips the legacy application id and keeps the
    /// first entry when two subkey names parse to the same GUID.
    /// </summary>
    public IDictionary<Guid, BackupClient> GetBackupClientsMap()
    {
        IDictionary<Guid, BackupClient> backupClients = new Dictionary<Guid, BackupClient>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey backupKey =
                   GetSubKey(localMachine, c_BackupKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (backupKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetBackupClients Couldn't open {localMachine}\\{c_BackupKey}");
                    return backupClients;
                }

                foreach (string subKeyName in GetSubKeyNames(backupKey))
                {
                    if (!Guid.TryParse(subKeyName, out Guid id) || id == Constants.LegacyBrimetoUpdateAppId)
                    {
                        continue;
                    }

                    using (RegistryKey clientKey =
                           GetSubKey(backupKey, subKeyName, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (clientKey == null)
                        {
                            continue;
                        }

                        BackupClient backupClient = GetBackupClientFromRegKey(clientKey);

                        if (backupClient != null)
                        {
                            // GetBackupClientFromRegKey parses the last segment of the key's full
                            // name, which normally equals subKeyName; the id parsed here is what
                            // the map uses either way.
                            if (backupClient.AppId != id)
                            {
                                backupClient.AppId = id;
                            }

                            if (!backupClients.ContainsKey(backupClient.AppId))
                            {
                                backupClients.Add(backupClient.AppId, backupClient);
                            }
                        }
                    }
                }
            }

        return backupClients;
    }

    /// <summary>
    /// Returns true when the client already exists and updateIfExists is false, without writing
    /// anything; otherwise it returns the result of updating the existing subkey or of creating a
    /// new one. It returns false when the Backup key can neither be opened nor created.
    /// </summary>
    public bool AddBackupClient(BackupClient backupClient, bool updateIfExists = false)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey existingBackupKey =
                   GetSubKey(localMachine, c_BackupKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // The key opened here is disposed by the using statement, and a key created here
                // by the using declaration of createdBackupKey.
                RegistryKey backupKey = existingBackupKey;
                using RegistryKey createdBackupKey = backupKey == null ? localMachine.CreateSubKey(c_BackupKey) : null;

                // When the Backup key was missing, the key created above takes its place. That
                // CreateSubKey call goes straight to localMachine rather than through the logging
                // wrapper, so an exception from it leaves this method without a log entry from
                // this class.
                if (backupKey == null)
                {
                    backupKey = createdBackupKey;

                    if (backupKey == null)
                    {
                        Log.Instance.Info(typeof(RegistryUtils),
                            $"AddBackupClient {backupClient.AppId:B} Couldn't create {localMachine}\\\\{c_BackupKey}");
                        return false;
                    }
                }

                // A freshly created Backup key has no subkeys, so this path falls straight through
                // to AddNewBackupClient.
                string[] subKeyNames = GetSubKeyNames(backupKey);

                if (subKeyNames.Length != 0)
                {
                    // Match ignores case: a stored "{ABCD…}" matches the "B" format's lowercase
                    // "{abcd…}". A bare GUID name without braces does not match, so such a record
                    // is not found here and a braced one is added beside it.
                    string existingKeyName = subKeyNames.FirstOrDefault(subKeyName =>
                        string.Compare(subKeyName, backupClient.AppId.ToString("B"), true) == 0);

                    if (existingKeyName != null)
                    {
                        if (!updateIfExists)
                        {
                            return true;
                        }

                        using (RegistryKey clientKey = GetSubKey(backupKey, existingKeyName,
                                   RegistryKeyPermissionCheck.ReadWriteSubTree))
                        {
                            // UpdateBackupClient rewrites Name, Installed and HasBeenDeleted only;
                            // LatestKnownVersion of an existing record is left as stored.
                            return UpdateBackupClient(clientKey, backupClient);
                        }
                    }
                }

                return AddNewBackupClient(backupKey, backupClient);
            }
    }

    /// <summary>
    /// Writes the Name value of an existing Backup record; a missing record is logged and not
    /// created.
    /// </summary>
    public void SetBackupClientNameProp(Guid id, string name)
    {
        SetClientNameProperty(c_BackupKey, id, name);
    }

    /// <summary>
    /// A string binds to the object overload of SetValue, which catches and logs its own failures
    /// and returns false; that result is not checked here. The record must already exist, since
    /// nothing creates it.
    /// </summary>
    public void SetBackupClientLatestVersionProp(Guid id, string version)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine, c_BackupKey + "\\\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key != null)
                {
                    try
                    {
                        SetValue(key, "LatestKnownVersion", version);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(typeof(RegistryUtils), id.ToString("B"), ex);
                    }
                }
                else
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"SetClientNameProperty {id:B} Couldn't open {localMachine}\\\\{c_BackupKey}\\\\{id:B}");
                }
            }
    }

    /// <summary>
    /// DeleteSubKeyTree with false as its second argument does nothing when the subkey is missing,
    /// so deleting an unknown id is not an error; other failures are logged and not rethrown.
    /// </summary>
    public void DeleteBackupClient(Guid id)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey backupKey =
                   GetSubKey(localMachine, c_BackupKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (backupKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"DeleteBackupClient Couldn't open {localMachine}\\\\{c_BackupKey}");
                    return;
                }

                try
                {
                    backupKey.DeleteSubKeyTree(id.ToString("B"), false);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(typeof(RegistryUtils),
                        $"DeleteBackupClient Error deleting {id:B} from {localMachine}\\\\{c_BackupKey}", ex);
                }
            }
    }

    /// <summary>
    /// One try covers the whole loop, so the first id whose deletion throws stops the loop and the
    /// remaining ids stay in place. An empty set deletes nothing.
    /// </summary>
    public void DeleteBackupClient(HashSet<Guid> ids)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey backupKey =
                   GetSubKey(localMachine, c_BackupKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (backupKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"DeleteBackupClient Couldn't open {localMachine}\\\\{c_BackupKey}");
                    return;
                }

                try
                {
                    foreach (Guid id in ids)
                    {
                        backupKey.DeleteSubKeyTree(id.ToString("B"), false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(typeof(RegistryUtils), "DeleteBackupClient Error deleting key", ex);
                }
            }
    }

    /// <summary>
    /// SetValueDWord stores the inverted encoding used for Backup records: true writes 0 and false
    /// writes 1. It has no catch of its own, so its exceptions are logged here.
    /// </summary>
    public void SetBackupClientInstalledProp(Guid id, bool value)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine, c_BackupKey + "\\\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key != null)
                {
                    try
                    {
                        SetValueDWord(key, "Installed", value);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(typeof(RegistryUtils), id.ToString("B"), ex);
                    }
                }
                else
                {
                    Log.Instance.Error(typeof(RegistryUtils),
                        $"SetBackupClientInstalledProp Couldn't open {localMachine}\\\\{c_BackupKey}\\\\{id:B}");
                }
            }
    }

    /// <summary>
    /// Same inverted encoding as Installed: marking a record deleted writes 0 to HasBeenDeleted.
    /// </summary>
    public void SetBackupClientDeletedProp(Guid id, bool value)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine, c_BackupKey + "\\\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key != null)
                {
                    try
                    {
                        SetValueDWord(key, "HasBeenDeleted", value);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(typeof(RegistryUtils), id.ToString("B"), ex);
                    }
                }
                else
                {
                    Log.Instance.Error(typeof(RegistryUtils),
                        $"SetBackupClientDeletedProp Couldn't open {localMachine}\\\\{c_BackupKey}\\\\{id:B}");
                }
            }
    }

    /// <summary>
    /// Three separate opens of the same record, in this order; if the record is missing, each step
    /// logs its own failure and none creates the key. An empty string passed for the version binds
    /// to the object overload and is stored as an empty String value.
    /// </summary>
    public void SetBackupClientDeleted(Guid id)
    {
        SetBackupClientInstalledProp(id, false);
        SetBackupClientDeletedProp(id, true);
        SetBackupClientLatestVersionProp(id, string.Empty);
    }

    #endregion

    #region GetData

    /// <summary>
    /// Lists ClientState subkeys and reads each through GetClientStateData(Guid), which opens the
    /// hive and the subkey again by id in "B" format.
    /// </summary>
    public ICollection<ClientStateData> GetClientStateData()
    {
        ICollection<ClientStateData> clientStates = new Collection<ClientStateData>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey clientStateKey =
                   GetSubKey(localMachine, c_ClientStateKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (clientStateKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetClientStateData Couldn't open {localMachine}\\\\{c_ClientStateKey}");
                    return clientStates;
                }

                // Names are not filtered against the legacy application id here, so its state
                // record is returned if present.
                foreach (string subKeyName in GetSubKeyNames(clientStateKey))
                {
                    if (Guid.TryParse(subKeyName, out Guid id))
                    {
                        ClientStateData clientState = GetClientStateData(id);

                        if (clientState != null)
                        {
                            clientStates.Add(clientState);
                        }
                    }
                }
            }

        return clientStates;
    }

    /// <summary>
    /// A null or empty filter returns an empty list without touching the registry. Subkey names
    /// that parse to a GUID in the set are read; others are ignored.
    /// </summary>
    public List<ClientStateData> GetClientStateData(HashSet<Guid> requiredIds)
    {
        if (requiredIds == null || !requiredIds.Any())
        {
            return new List<ClientStateData>();
        }

        List<ClientStateData> clientStates = new List<ClientStateData>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey clientStateKey =
                   GetSubKey(localMachine, c_ClientStateKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (clientStateKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetClientStateData Couldn't open {localMachine}\\\\{c_ClientStateKey}");
                    return clientStates;
                }

                foreach (string subKeyName in GetSubKeyNames(clientStateKey))
                {
                    if (Guid.TryParse(subKeyName, out Guid id) && requiredIds.Contains(id))
                    {
                        ClientStateData clientState = GetClientStateData(id);

                        if (clientState != null)
                        {
                            clientStates.Add(clientState);
                        }
                    }
                }
            }

        return clientStates;
    }

    /// <summary>
    /// Never returns null: a missing key gives an object holding only AppId, with both times left
    /// at their defaults.
    /// </summary>
    public ClientStateData GetClientStateData(Guid id)
    {
        ClientStateData clientState = new ClientStateData
        {
            AppId = id
        };

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine, c_ClientStateKey + "\\\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key == null)
                {
                    return clientState;
                }

                // Only a DWord value is taken; a value stored with another kind, such as QWord or
                // String, is ignored and the time stays at its default.
                if (IsKeyValueUpdated(key, "InstallTime", RegistryValueKind.DWord, out object installTime))
                {
                    clientState.InstallTimeSec = (int)installTime;
                }

                if (IsKeyValueUpdated(key, "UpdateTime", RegistryValueKind.DWord, out object updateTime))
                {
                    clientState.UpdateTimeSec = (int)updateTime;
                }
            }

        return clientState;
    }

    /// <summary>
    /// Returns an object holding only AppId when the key is missing; otherwise
    /// ReadUpdateManagementValues fills the permission and, if present, the pending version.
    /// </summary>
    public UpdateManagementData GetUpdateManagementData(Guid id)
    {
        UpdateManagementData updateManagementData = new UpdateManagementData
        {
            AppId = id
        };

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine,
                       c_UpdateManagementKey + "\\\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetUpdateManagementData {id:B} Couldn't open {localMachine}\\\\{c_UpdateManagementKey}");
                    return updateManagementData;
                }

                ReadUpdateManagementValues(key, updateManagementData);
            }

        return updateManagementData;
    }

    /// <summary>
    /// Unlike GetClientsDataMap, the indexer assignment lets a later subkey overwrite an earlier
    /// one whose name parses to the same GUID, so the last one listed wins.
    /// </summary>
    public Dictionary<Guid, UpdateManagementData> GetAllUpdateManagementData()
    {
        Dictionary<Guid, UpdateManagementData> allData = new Dictionary<Guid, UpdateManagementData>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey updateManagementKey =
                   GetSubKey(localMachine, c_UpdateManagementKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (updateManagementKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetAllUpdateManagementData Couldn't open {localMachine}\\\\{c_UpdateManagementKey}");
                    return allData;
                }

                foreach (string subKeyName in GetSubKeyNames(updateManagementKey))
                {
                    if (!Guid.TryParse(subKeyName, out Guid id))
                    {
                        continue;
                    }

                    // Opened read-only with the framework call directly, not through GetSubKey, so
                    // an exception here is not logged by this class.
                    using (RegistryKey key = updateManagementKey.OpenSubKey(subKeyName))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        UpdateManagementData data = new UpdateManagementData
                        {
                            AppId = id
                        };

                        ReadUpdateManagementValues(key, data);

                        allData[id] = data;
                    }
                }
            }

        return allData;
    }

    /// <summary>
    /// Filtered list form of GetAllUpdateManagementData. A null or empty filter returns an empty
    /// list without reading; two subkey names that parse to the same GUID both appear in the list.
    /// </summary>
    public List<UpdateManagementData> GetAllUpdateManagementData(HashSet<Guid> requiredIds)
    {
        if (requiredIds == null || !requiredIds.Any())
        {
            return new List<UpdateManagementData>();
        }

        List<UpdateManagementData> allData = new List<UpdateManagementData>();

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey updateManagementKey =
                   GetSubKey(localMachine, c_UpdateManagementKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (updateManagementKey == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetAllUpdateManagementData Couldn't open {localMachine}\\\\{c_UpdateManagementKey}");
                    return allData;
                }

                foreach (string subKeyName in GetSubKeyNames(updateManagementKey))
                {
                    if (!Guid.TryParse(subKeyName, out Guid id) || !requiredIds.Contains(id))
                    {
                        continue;
                    }

                    using (RegistryKey key = updateManagementKey.OpenSubKey(subKeyName))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        UpdateManagementData data = new UpdateManagementData
                        {
                            AppId = id
                        };

                        ReadUpdateManagementValues(key, data);

                        allData.Add(data);
                    }
                }
            }

        return allData;
    }

    /// <summary>
    /// Returns the "pv" String value of the client's Clients record, or null when the record or the
    /// value is missing or the value has another kind.
    /// </summary>
    public string GetAppVersion(Guid id)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine,
                       $"{c_ClientsKey}\\{id.ToString("B")}",
                       RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key != null)
                {
                    if (IsKeyValueUpdated(key, "pv", RegistryValueKind.String, out var value))
                    {
                        return value.ToString();
                    }
                }

                return null;
            }
    }

    #endregion

    #region AppInstalled

    /// <summary>
    /// Installed means only that a Clients subkey in "B" format exists; its values are not checked.
    /// A subkey stored under a bare GUID name is not found.
    /// </summary>
    public bool IsAppInstalled(Guid appId)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine, c_ClientsKey + "\\" + appId.ToString("B"),
                       RegistryKeyPermissionCheck.ReadSubTree))
            {
                return key != null;
            }
    }

    /// <summary>
    /// Returns NA when the management key or the UpdatePermission DWord is missing.
    /// </summary>
    public UpdatePermissionType GetUpdatePermissionType(Guid appId)
    {
        UpdatePermissionType permissionType = UpdatePermissionType.NA;
        string keyPath = c_UpdateManagementKey + "\\" + appId.ToString("B");

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, keyPath, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key == null)
                {
                    return permissionType;
                }

                if (IsKeyValueUpdated(key, "UpdatePermission", RegistryValueKind.DWord, out object value))
                {
                    // The boxed int unboxes directly to the enum, so any stored number comes
                    // through, including one that names no enum member.
                    permissionType = (UpdatePermissionType)value;
                }

                return permissionType;
            }
    }

    /// <summary>
    /// NA is never written: asking for it returns before any registry access, so an existing stored
    /// permission is left as is.
    /// </summary>
    public void SetUpdatePermissionType(Guid appId, UpdatePermissionType type)
    {
        if (type == UpdatePermissionType.NA)
        {
            return;
        }

        string keyPath = c_UpdateManagementKey + "\\" + appId.ToString("B");

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    // CreateSubKey rethrows after logging, so only a null result reaches the
                    // warning branch.
                    using (RegistryKey createdKey = CreateSubKey(localMachine, keyPath))
                    {
                        if (createdKey != null)
                        {
                            SetUpdatePermissionType(createdKey, type);
                        }
                        else
                        {
                            Log.Instance.Warning(typeof(RegistryUtils), $"Couldn't set PermissionType for {appId}");
                        }
                    }

                    return;
                }

                // The private overload writes only when the stored DWord differs from the
                // requested type or is missing.
                SetUpdatePermissionType(key, type);
            }
    }

    /// <summary>
    /// Deletes the application's Clients, UpdateManagement and ClientState subtrees, then its
    /// Backup record. Missing subkeys are ignored, but any other deletion error propagates, and one
    /// raised in an earlier store leaves the later stores untouched.
    /// </summary>
    public void RemoveClient(Guid id)
    {
        using (RegistryKey localMachine = GetLocalMachine())
        {
            DeleteAppRelatedRegistryKeys(localMachine, id);

            using (RegistryKey backupKey =
                   GetSubKey(localMachine, c_BackupKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (backupKey != null)
                {
                    backupKey.DeleteSubKeyTree(id.ToString("B"), false);
                }
            }
        }
    }

    /// <summary>
    /// Same deletions as RemoveClient except the Backup record, which is kept.
    /// </summary>
    public void CleanupUninstalledClient(Guid id)
    {
        using (RegistryKey localMachine = GetLocalMachine())
        {
            DeleteAppRelatedRegistryKeys(localMachine, id);
        }
    }

    /// <summary>
    /// Stores the version as a String named NewVersion, creating the management key when needed.
    /// The round trip through ToString and TryParse gives the stored text: new Version(1, 2, 3) is
    /// written as "1.2.3". A null version throws before any registry access.
    /// </summary>
    public bool SetNewVersion(Guid id, Version version)
    {
        if (!Version.TryParse(version.ToString(), out Version parsedVersion))
        {
            return false;
        }

        string keyPath = c_UpdateManagementKey + "\\" + id.ToString("B");

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    using (RegistryKey createdKey = CreateSubKey(localMachine, keyPath))
                    {
                        // If CreateSubKey returns null, the object overload of SetValue fails
                        // inside its own try and returns false.
                        return SetValue(createdKey, "NewVersion", parsedVersion.ToString());
                    }
                }

                return SetValue(key, "NewVersion", parsedVersion.ToString());
            }
    }

    /// <summary>
    /// Removes NewVersion only when the management key and the value both exist; otherwise it does
    /// nothing.
    /// </summary>
    public void DeleteNewVersion(Guid id)
    {
        string keyPath = c_UpdateManagementKey + "\\" + id.ToString("B");
        DeleteRegistryValueIfExists(keyPath, "NewVersion");
    }

    /// <summary>
    /// Collects uninstall subkeys whose DisplayName equals name exactly, as a case-sensitive
    /// comparison, first under the 64-bit view and then under the 32-bit view. Each match maps the
    /// subkey name to the view it was found in.
    /// </summary>
    public bool TryGetAppUninstallKeyNames(string name, out Dictionary<string, RegistryView> appUninstallKeys)
    {
        appUninstallKeys = new Dictionary<string, RegistryView>();
        bool found;

        using (RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                   .OpenSubKey(c_UninstallKey))
        {
            found = TryGetAppUninstallKeyNames(uninstallKey, name, ref appUninstallKeys);
        }

        using (RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                   .OpenSubKey(c_UninstallKey))
        {
            // found is overwritten here, but both calls fill the same dictionary and report
            // whether it is non-empty, so the final value is true when either view had a match.
            found = TryGetAppUninstallKeyNames(uninstallKey, name, ref appUninstallKeys);
        }

        return found;
    }

    /// <summary>
    /// Same two-view search as TryGetAppUninstallKeyNames, but the dictionary keys are the
    /// QuietUninstallString values of matching entries; entries without one are skipped.
    /// </summary>
    public bool TryGetQuietUninstallStrings(string name,
        out Dictionary<string, RegistryView> appQuietUninstallStrings)
    {
        appQuietUninstallStrings = new Dictionary<string, RegistryView>();
        bool found;

        using (RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                   .OpenSubKey(c_UninstallKey))
        {
            found = TryGetQuietUninstallStrings(uninstallKey, name, ref appQuietUninstallStrings);
        }

        using (RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                   .OpenSubKey(c_UninstallKey))
        {
            // As above, the shared dictionary makes the final found true when either view
            // contributed a string.
            found = TryGetQuietUninstallStrings(uninstallKey, name, ref appQuietUninstallStrings);
        }

        return found;
    }

    /// <summary>
    /// Deletes NewVersion when it is not newer than the installed "pv" version.
    /// </summary>
    public void VerifyNewVersion(Guid id)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine,
                       c_UpdateManagementKey + "\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // GetAppVersion opens its own hive handle; if either version is missing or does
                // not parse, VerifyNewVersionIsActuallyNewer changes nothing. When the management
                // key is missing, key is null, the read inside GetValue fails and is logged, and
                // nothing is deleted.
                string appVersion = GetAppVersion(id);
                VerifyNewVersionIsActuallyNewer(key, appVersion);
            }
    }

    #endregion

    #region SwitchSettings

    /// <summary>
    /// Writes UsageStats as DWord 0 only when the value is absent, creating the key when needed; an
    /// existing value of any kind or number is kept.
    /// </summary>
    public void SetUserStatsSwitch()
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, c_UpdateDevKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    using (RegistryKey createdKey = CreateSubKey(localMachine, c_UpdateDevKey))
                    {
                        if (createdKey != null && createdKey.GetValue("UsageStats") == null)
                        {
                            SetValue(createdKey, "UsageStats", 0);
                        }
                    }

                    return;
                }

                if (key.GetValue("UsageStats") == null)
                {
                    SetValue(key, "UsageStats", 0);
                }
            }
    }

    /// <summary>
    /// Here the encoding is the usual one, 1 for enabled and 0 for disabled, unlike the inverted
    /// DWords of the Backup records.
    /// </summary>
    public void SetLogEnabled(bool enabled)
    {
        int value = enabled ? 1 : 0;

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, c_UpdateDevKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    using (RegistryKey createdKey = CreateSubKey(localMachine, c_UpdateDevKey))
                    {
                        if (createdKey != null)
                        {
                            SetValue(createdKey, "IsEnabledLogToFile", value);
                        }
                    }

                    return;
                }

                SetValue(key, "IsEnabledLogToFile", value);
            }
    }

    /// <summary>
    /// The level is written as given with no range check, creating the key when needed.
    /// </summary>
    public void SetEventLogLevel(int level)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, c_UpdateDevKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    using (RegistryKey createdKey = CreateSubKey(localMachine, c_UpdateDevKey))
                    {
                        if (createdKey != null)
                        {
                            SetValue(createdKey, "LogEventLevel", level);
                        }
                    }

                    return;
                }

                SetValue(key, "LogEventLevel", level);
            }
    }

    /// <summary>
    /// True only when a DWord IsEnabledLogToFile matches the request. A missing key or value gives
    /// false even when value is false, so "not set" never counts as "disabled".
    /// </summary>
    public bool CheckLogValueSet(bool value)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, c_UpdateDevKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key == null)
                {
                    return false;
                }

                if (!IsKeyValueUpdated(key, "IsEnabledLogToFile", RegistryValueKind.DWord, out object logValue))
                {
                    return false;
                }

                int currentValue = (int)logValue;

                // For example, value true with a stored 1 gives true; a stored 2 gives false for
                // both true and false.
                return value ? currentValue == 1 : currentValue == 0;
            }
    }

    /// <summary>
    /// The try is there because GetSubKey and GetSubKeyNames rethrow; any such failure is logged
    /// and reported as false.
    /// </summary>
    public bool CheckLogLevelSet(int value)
    {
        try
        {
            using (RegistryKey localMachine = GetLocalMachine())
                using (RegistryKey key =
                       GetSubKey(localMachine, c_UpdateDevKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    if (!IsKeyValueUpdated(key, "LogEventLevel", RegistryValueKind.DWord, out object level))
                    {
                        return false;
                    }

                    return value == (int)level;
                }
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), "CheckLogLevelSet", ex);
        }

        return false;
    }

    /// <summary>
    /// Writes 1 for allowed and 0 for not allowed at the update root, creating the key when needed.
    /// The message is only appended to the log line.
    /// </summary>
    public void SetAllowedToUseInMeteredConnection(bool value)
    {
        const string AllowedMessage = "(0=Not Allowed, 1=Allowed)";
        int intValue = value ? 1 : 0;

        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, c_UpdateKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    using (RegistryKey createdKey = CreateSubKey(localMachine, c_UpdateKey))
                    {
                        if (createdKey != null)
                        {
                            SetValue(createdKey, "MeteredConnectionAllowed", intValue, AllowedMessage);
                        }
                    }

                    return;
                }

                object currentValue = key.GetValue("MeteredConnectionAllowed");

                // Writes when the value is missing or is an int that differs; a value stored with
                // another type, such as the string "1", is neither, so it is left unchanged.
                if (currentValue == null || (currentValue is int currentInt && currentInt != intValue))
                {
                    SetValue(key, "MeteredConnectionAllowed", intValue, AllowedMessage);
                }
            }
    }

    /// <summary>
    /// True only for a DWord equal to 1; a missing key or value, or any other number, gives false.
    /// </summary>
    public bool IsAllowedToUseInMeteredConnection()
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine, c_UpdateKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key == null)
                {
                    return false;
                }

                if (!IsKeyValueUpdated(key, "MeteredConnectionAllowed", RegistryValueKind.DWord, out object value))
                {
                    return false;
                }

                return value is int intValue && intValue == 1;
            }
    }

    #endregion

    #region Other

    /// <summary>
    /// Clears every value of the legacy policies key, then removes the EULA value from the update
    /// root if present. Subkeys of the policies key are not touched.
    /// </summary>
    public void RemoveLegacyRegValues()
    {
        using (RegistryKey localMachine = GetLocalMachine())
        {
            using (RegistryKey policiesKey = GetSubKey(localMachine, c_LegacyPoliciesKey,
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (policiesKey != null)
                {
                    string[] valueNames = policiesKey.GetValueNames();

                    // This return leaves the whole method, so the EULA cleanup after this block is
                    // also skipped on this path.
                    if (valueNames == null)
                    {
                        return;
                    }

                    foreach (string valueName in valueNames)
                    {
                        policiesKey.DeleteValue(valueName);
                    }
                }
            }

            using (RegistryKey updateKey =
                   GetSubKey(localMachine, c_UpdateKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                const string EulaValueName = "TuvEulaAccepted";

                // DeleteValue without a second argument throws when the value is missing, so the
                // GetValue check comes first.
                if (updateKey != null && updateKey.GetValue(EulaValueName) != null)
                {
                    updateKey.DeleteValue(EulaValueName);
                }
            }
        }
    }

    /// <summary>
    /// Writes the time through the int overload, which logs its own failures. The ClientState
    /// record must already exist; this method never creates it.
    /// </summary>
    public void WriteUpdateTime(Guid id, int time)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key = GetSubKey(localMachine, c_ClientStateKey + "\\\\" + id.ToString("B"),
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"GetClientStateData Couldn't open {localMachine}\\\\{c_ClientsKey}");
                    return;
                }

                SetValue(key, "UpdateTime", time);
            }
    }

    /// <summary>
    /// LastChecked is deleted only when both the update root and its Clients key exist; if either
    /// is missing, nothing happens. The keys are opened directly, so failures to open them are not
    /// logged here.
    /// </summary>
    public void DeleteLastCheckedValue()
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey updateKey =
                   localMachine.OpenSubKey(c_UpdateKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            using (RegistryKey clientsKey = localMachine.OpenSubKey(c_ClientsKey))
            {
                if (updateKey == null || clientsKey == null)
                {
                    return;
                }

                if (updateKey.GetValue("LastChecked") != null)
                {
                    updateKey.DeleteValue("LastChecked");
                }
            }
    }

    /// <summary>
    /// Sets UpdatePermission to Always for every GUID-named subkey under Clients, creating the
    /// matching UpdateManagement key when it is missing. A value already equal to Always is not
    /// rewritten.
    /// </summary>
    public void SetAutoUpdateDefaults()
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey clientsKey =
                   GetSubKey(localMachine, c_ClientsKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (clientsKey == null)
                {
                    return;
                }

                string[] subKeyNames = GetSubKeyNames(clientsKey);

                // GetSubKeyNames returns an array or throws, so an empty Clients key simply ends
                // the method here.
                if (subKeyNames.Length == 0)
                {
                    return;
                }

                foreach (string subKeyName in subKeyNames)
                {
                    if (!Guid.TryParse(subKeyName, out _))
                    {
                        continue;
                    }

                    // The Clients subkey name is reused as-is, braced or bare, so the management
                    // key gets the same spelling as the client key rather than the "B" format used
                    // elsewhere.
                    string keyPath = c_UpdateManagementKey + "\\" + subKeyName;

                    using (RegistryKey key =
                           GetSubKey(localMachine, keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (key == null)
                        {
                            using (RegistryKey createdKey = CreateSubKey(localMachine, keyPath))
                            {
                                SetUpdatePermissionType(createdKey, UpdatePermissionType.Always);
                            }

                            continue;
                        }

                        SetUpdatePermissionType(key, UpdatePermissionType.Always);
                    }
                }
            }
    }

    /// <summary>
    /// Builds ClientData from one Clients subkey: null only when the subkey cannot be opened; Name
    /// and Version stay unset when their String values are missing or have another kind.
    /// </summary>
    private ClientData ReadClientData(RegistryKey clientsKey, string subKeyName, Guid id)
    {
        using (RegistryKey clientKey =
               GetSubKey(clientsKey, subKeyName, RegistryKeyPermissionCheck.ReadSubTree))
        {
            if (clientKey == null)
            {
                return null;
            }

            ClientData clientData = new ClientData
            {
                AppId = id
            };

            if (IsKeyValueUpdated(clientKey, "name", RegistryValueKind.String, out object name))
            {
                clientData.Name = name?.ToString();
            }

            if (IsKeyValueUpdated(clientKey, "pv", RegistryValueKind.String, out object version))
            {
                clientData.Version = version?.ToString();
            }

            return clientData;
        }
    }

    /// <summary>
    /// Reads the permission and the pending version into data. A missing or non-DWord permission is
    /// set to NA, while a missing NewVersion leaves data.NewVersion untouched.
    /// </summary>
    private void ReadUpdateManagementValues(RegistryKey key, UpdateManagementData data)
    {
        if (IsKeyValueUpdated(key, "UpdatePermission", RegistryValueKind.DWord, out object permission))
        {
            data.UpdatePermission = (UpdatePermissionType)permission;
        }
        else
        {
            data.UpdatePermission = UpdatePermissionType.NA;
        }

        if (IsKeyValueUpdated(key, "NewVersion", RegistryValueKind.String, out object newVersion))
        {
            data.NewVersion = newVersion as string;
        }
    }

    /// <summary>
    /// Returns true only when the value exists and has the expected kind; value is filled either
    /// way, so callers use it only on true. GetValue already turns read failures into null.
    /// </summary>
    private bool IsKeyValueUpdated(RegistryKey registryKey, string keyName, RegistryValueKind expectedValueKind,
        out object value)
    {
        object currentValue = GetValue(registryKey, keyName);
        value = currentValue;
        // The null test short-circuits before GetValueKind, which would throw for a value that
        // does not exist.
        return currentValue != null && (registryKey.GetValueKind(keyName) == expectedValueKind);
    }

    /// <summary>
    /// This overload swallows and logs failures and returns nothing. The object overload below
    /// reports failure through its bool result instead. An int argument binds to this overload; a
    /// value of any other type binds to the other.
    /// </summary>
    private void SetValue(RegistryKey registryKey, string keyName, int value = 0, string customMessage = null)
    {
        try
        {
            lock (m_writeLock)
            {
                registryKey.SetValue(keyName, value);
                Log.Instance.Info(typeof(RegistryUtils),
                    $"Set {registryKey.Name} [{keyName}] to [{value}] {customMessage}");
            }
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"SetDWordValue {registryKey} [{keyName}] [{value}]", ex);
        }
    }

    /// <summary>
    /// The registry kind follows the runtime type of value: a string becomes a String value and a
    /// boxed int a DWord. Failures, including a null key or a null value, are logged and returned
    /// as false.
    /// </summary>
    private bool SetValue(RegistryKey registryKey, string keyName, object value)
    {
        try
        {
            lock (m_writeLock)
            {
                registryKey.SetValue(keyName, value);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"SetValue {registryKey} [{keyName}]", ex);
            return false;
        }
    }

    /// <summary>
    /// Writes UpdatePermission as a DWord only when it is missing, has another kind, or holds a
    /// different number; both write branches go through the logging int overload.
    /// </summary>
    private void SetUpdatePermissionType(RegistryKey updateManagementKey, UpdatePermissionType type)
    {
        const string PermissionMessage = "(0=Always, 2=No, 3=NA)";

        if (IsKeyValueUpdated(updateManagementKey,
                "UpdatePermission", RegistryValueKind.DWord, out object oldValue))
        {
            if (((UpdatePermissionType)oldValue) == type)
            {
                return;
            }
            else
            {
                SetValue(updateManagementKey, "UpdatePermission", (int)type,
                    PermissionMessage);
            }
        }
        else
        {
            SetValue(updateManagementKey, "UpdatePermission", (int)type,
                PermissionMessage);
        }
    }

    /// <summary>
    /// Every caller disposes the returned key, so each public method works on its own handle to the
    /// 64-bit view.
    /// </summary>
    private RegistryKey GetLocalMachine()
        => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Swallows read errors and returns null, so callers treat a failed read exactly like a missing
    /// value.
    /// </summary>
    private object GetValue(RegistryKey currentKey, string keyName)
    {
        try
        {
            return currentKey.GetValue(keyName);
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"GetValue {currentKey} [{keyName}]", ex);
            return null;
        }
    }

    /// <summary>
    /// Opens the key with the permission check it is given, including ReadWriteSubTree. A missing
    /// key returns null. Any other failure, such as access denied, is logged and rethrown.
    /// </summary>
    private RegistryKey GetSubKey(RegistryKey registryKey, string keyName,
        RegistryKeyPermissionCheck permissionCheck)
    {
        try
        {
            return registryKey.OpenSubKey(keyName, permissionCheck);
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"OpenSubKey {registryKey} [{keyName}]", ex);
            throw;
        }
    }

    /// <summary>
    /// Unlike GetValue, failures here are logged and rethrown, so callers never see a null array.
    /// </summary>
    private string[] GetSubKeyNames(RegistryKey registryKey)
    {
        try
        {
            return registryKey.GetSubKeyNames();
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"GetSubKeyNames {registryKey}", ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the opened or created key. Errors are logged and rethrown; a null result is passed
    /// back to the caller.
    /// </summary>
    private RegistryKey CreateSubKey(RegistryKey registryKey, string keyName)
    {
        try
        {
            return registryKey.CreateSubKey(keyName);
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"CreateSubKey {registryKey} [{keyName}]", ex);
            throw;
        }
    }

    /// <summary>
    /// Scans every subkey of one uninstall key and adds the names whose DisplayName equals name
    /// exactly. The ref dictionary accumulates across calls, and the result reports whether it
    /// holds any entry at all, not only entries added by this call.
    /// </summary>
    private bool TryGetAppUninstallKeyNames(RegistryKey uninstallRegistryKey, string name,
        ref Dictionary<string, RegistryView> appUninstallKeys)
    {
        if (appUninstallKeys == null)
        {
            appUninstallKeys = new Dictionary<string, RegistryView>();
        }

        string[] subKeyNames = uninstallRegistryKey.GetSubKeyNames();

        for (int i = 0; i < subKeyNames.Length; i++)
        {
            string subKeyName = subKeyNames[i];

            using (RegistryKey registryKey = uninstallRegistryKey.OpenSubKey(subKeyName))
            {
                // The cast assumes DisplayName is a string or absent; a missing value gives null
                // and is skipped by the check below.
                string dispName = (string)registryKey.GetValue("DisplayName");

                if (!string.IsNullOrEmpty(dispName) && string.Compare(dispName, name) == 0)
                {
                    appUninstallKeys.Add(subKeyName, registryKey.View);
                }
            }
        }

        if (appUninstallKeys.Count() > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a BackupClient from one Backup subkey. It returns null only when the last segment of
    /// the key's full name does not parse as a GUID; any value that is missing or has another kind
    /// leaves its field at the default.
    /// </summary>
    private BackupClient GetBackupClientFromRegKey(RegistryKey client)
    {
        BackupClient backupClient = new BackupClient();

        // Name is the full path, so the text after the last backslash is the subkey name:
        // "...\Backup\{abcd…}" yields "{abcd…}", which then parses.
        if (Guid.TryParse(client.Name.Substring(client.Name.LastIndexOf('\\') + 1), out Guid id))
        {
            backupClient.AppId = id;
        }
        else
        {
            return null;
        }

        if (IsKeyValueUpdated(client, "Name", RegistryValueKind.String,
                out object value))
        {
            backupClient.Name = value.ToString();
        }

        if (IsKeyValueUpdated(client, "Installed", RegistryValueKind.DWord,
                out object installedVal))
        {
            // Backup DWords are inverted: a stored 0 reads as true and 1 as false, matching what
            // AddNewBackupClient and SetValueDWord write.
            backupClient.Installed = ((int)installedVal) == 0;
        }

        if (IsKeyValueUpdated(client, "HasBeenDeleted", RegistryValueKind.DWord,
                out object deletedVal))
        {
            backupClient.HasBeenDeleted = ((int)deletedVal) == 0;
        }

        // A LatestKnownVersion that is present but does not parse, such as the empty string
        // SetBackupClientDeleted writes, leaves the field at its default.
        if (IsKeyValueUpdated(client, "LatestKnownVersion", RegistryValueKind.String,
                out object lkvVal) &&
            Version.TryParse(lkvVal.ToString(), out Version lkv))
        {
            backupClient.LatestKnownVersion = lkv;
        }

        return backupClient;
    }

    /// <summary>
    /// Refreshes an existing Backup record in place and returns false only when a write throws.
    /// LatestKnownVersion is not written here.
    /// </summary>
    private bool UpdateBackupClient(RegistryKey client, BackupClient backupClient)
    {
        try
        {
            if (IsKeyValueUpdated(client, "Name", RegistryValueKind.String,
                    out object nameVal))
            {
                // Name is rewritten only when it differs. A null Name writes nothing and keeps a
                // stored one, because RegistryKey.SetValue rejects null.
                if (backupClient.Name != null && nameVal.ToString() != backupClient.Name)
                {
                    client.SetValue("Name", backupClient.Name);
                }
            }
            else if (backupClient.Name != null)
            {
                client.SetValue("Name", backupClient.Name);
            }

            // SetValueDWord writes only when the stored number differs from the inverted encoding
            // of the flag.
            SetValueDWord(client, "Installed", backupClient.Installed);

            SetValueDWord(client, "HasBeenDeleted", backupClient.HasBeenDeleted);

            return true;
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"Error in UpdateBackupClient", ex);
            return false;
        }
    }

    /// <summary>
    /// Creates the "B"-named subkey under the Backup key and writes the record. A null Name and a
    /// default LatestKnownVersion are skipped, while both flags are always written in the inverted
    /// encoding.
    /// </summary>
    private bool AddNewBackupClient(RegistryKey client, BackupClient backupClient)
    {
        try
        {
            using RegistryKey newClient = client.CreateSubKey(backupClient.AppId.ToString("B"));

            if (newClient == null)
            {
                Log.Instance.Error(typeof(RegistryUtils),
                    $"AddNewBackupClient Couldn't create backup client key [{backupClient.AppId:B}]");
                return false;
            }
            else
            {
                if (backupClient.Name != null)
                {
                    newClient.SetValue("Name", backupClient.Name);
                }

                // True is stored as 0 and false as 1, the encoding GetBackupClientFromRegKey reads
                // back.
                newClient.SetValue("Installed",
                    backupClient.Installed ? 0 : 1);

                newClient.SetValue("HasBeenDeleted",
                    backupClient.HasBeenDeleted ? 0 : 1);

                // default for Version is null, so the value is written only when a version is set.
                if (backupClient.LatestKnownVersion != default)
                {
                    newClient.SetValue(
                        "LatestKnownVersion",
                        backupClient.LatestKnownVersion.ToString());
                }

                Log.Instance.Info(typeof(RegistryUtils),
                    $"Added new backup client [{backupClient.Name} {backupClient.AppId:B}]");
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Instance.Error(typeof(RegistryUtils), $"Error in AddNewBackupClient", ex);
            return false;
        }
    }

    /// <summary>
    /// Writes the inverted encoding, 0 for true and 1 for false, only when the stored DWord differs
    /// or is missing or has another kind. For example, value false with a stored 1 returns without
    /// writing. Exceptions are not caught here.
    /// </summary>
    private void SetValueDWord(RegistryKey registryKey, string keyName, bool value)
    {
        if (IsKeyValueUpdated(registryKey, keyName, RegistryValueKind.DWord, out object val))
        {
            int intValue = value ? 0 : 1;
            if ((int)val == intValue)
            {
                return;
            }

            registryKey.SetValue(keyName, intValue);
        }
        else
        {
            registryKey.SetValue(keyName, value ? 0 : 1);
        }
    }

    /// <summary>
    /// Writes Name on an existing record under prefix; a missing record is logged at Info level and
    /// not created. The string binds to the object overload, which already catches and logs its own
    /// errors.
    /// </summary>
    private void SetClientNameProperty(string prefix, Guid id, string name)
    {
        using (RegistryKey localMachine = GetLocalMachine())
            using (RegistryKey key =
                   GetSubKey(localMachine,
                       $"{prefix}\\{id.ToString("B")}",
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key != null)
                {
                    try
                    {
                        SetValue(key, "Name", name);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(typeof(RegistryUtils), $"SetClientNameProperty {id:B} {ex.Message}", ex);
                    }
                }
                else
                {
                    Log.Instance.Info(typeof(RegistryUtils),
                        $"SetClientNameProperty {id:B} Couldn't open {localMachine}\\\\{prefix}\\\\{id:B}");
                }
            }
    }

    private void VerifyNewVersionIsActuallyNewer(RegistryKey key, string installedAppVersion)
    {
        // Stays null when NewVersion is missing or not a String value; TryParse then fails and the
        // value is kept.
        string pendingAppVersion = null;

        if (IsKeyValueUpdated(key, "NewVersion", RegistryValueKind.String,
                out object newversion))
        {
            pendingAppVersion = newversion as string;
        }

        // CompareTo(installedV) <= 0 means the pending version equals or precedes the installed one.
        // For example, 1.2.0 compared with 1.2.0 gives 0, so the value is removed.
        if (Version.TryParse(pendingAppVersion, out Version pendingV) &&
            Version.TryParse(installedAppVersion, out Version installedV))
        {
            // The new is not newer -> remove the new version info
            if (pendingV.CompareTo(installedV) <= 0)
            {
                key.DeleteValue("NewVersion");
            }
        }
    }

    /// <summary>
    /// Opens the key for writing and deletes the value only when both exist; a missing key or value
    /// is a silent no-op.
    /// </summary>
    private void DeleteRegistryValueIfExists(string keyPath, string valueName)
    {
        using (RegistryKey key = GetLocalMachine())
            using (RegistryKey settings =
                   GetSubKey(key, keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if ((settings != null) && (GetValue(settings, valueName) != null))
                {
                    settings.DeleteValue(valueName);
                }
            }
    }

    /// <summary>
    /// Same scan as TryGetAppUninstallKeyNames, but it maps each matching entry's non-empty
    /// QuietUninstallString to the view it came from, accumulating in the ref dictionary across
    /// calls.
    /// </summary>
    private bool TryGetQuietUninstallStrings(RegistryKey uninstallRegistryKey, string name,
        ref Dictionary<string, RegistryView> uninstallStrings)
    {
        if (uninstallStrings == null)
        {
            uninstallStrings = new Dictionary<string, RegistryView>();
        }

        string[] subKeyNames = uninstallRegistryKey.GetSubKeyNames();

        for (int i = 0; i < subKeyNames.Length; i++)
        {
            string subKeyName = subKeyNames[i];

            using (RegistryKey registryKey = uninstallRegistryKey.OpenSubKey(subKeyName))
            {
                string dispName = (string)registryKey.GetValue("DisplayName");

                string uninstallString = (string)registryKey.GetValue("QuietUninstallString");

                if (!string.IsNullOrEmpty(dispName) && string.Compare(dispName, name) == 0)
                {
                    if (!string.IsNullOrEmpty(uninstallString))
                    {
                        uninstallStrings.Add(uninstallString, registryKey.View);
                    }
                }
            }
        }

        if (uninstallStrings.Count() > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the id's subtree from Clients, UpdateManagement and ClientState in that order, using
    /// the "B" name. A missing parent key or subkey is skipped; other deletion errors propagate and
    /// stop the remaining deletions.
    /// </summary>
    private void DeleteAppRelatedRegistryKeys(RegistryKey localMachine, Guid id)
    {
        using (RegistryKey clientsSubKey = GetSubKey(localMachine,
                   c_ClientsKey,
                   RegistryKeyPermissionCheck.ReadWriteSubTree))
        {
            if (clientsSubKey != null)
            {
                clientsSubKey.DeleteSubKeyTree(id.ToString("B"), throwOnMissingSubKey: false);
            }
        }


        using (RegistryKey registryKey = GetSubKey(localMachine,
                   c_UpdateManagementKey,
                   RegistryKeyPermissionCheck.ReadWriteSubTree))
        {
            if (registryKey != null)
            {
                registryKey.DeleteSubKeyTree(id.ToString("B"), throwOnMissingSubKey: false);
            }
        }


        using (RegistryKey clientStateSubKey = GetSubKey(localMachine,
                   c_ClientStateKey,
                   RegistryKeyPermissionCheck.ReadWriteSubTree))
        {
            if (clientStateSubKey != null)
            {
                clientStateSubKey.DeleteSubKeyTree(id.ToString("B"), throwOnMissingSubKey: false);
            }
        }
    }
    #endregion

    #endregion
}
