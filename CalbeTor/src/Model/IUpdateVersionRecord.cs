/*
 * A batch of pending changes, each keyed by app id: new versions to set or delete, backup client
 * properties to write, backup clients to add or remove, and cohorts.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Model
{
    public interface IUpdateVersionRecord
    {
        IDictionary<Guid, Version> NewVersionsToSet { get; }
        ICollection<Guid> NewVersionsToDelete { get; }
        IDictionary<Guid, string> BackupClientNamePropsToSet { get; }
        IDictionary<Guid, string> BackupClientLatestVersionPropsToSet { get; }
        IDictionary<Guid, bool> BackupClientInstallPropsToSet { get; }
        IDictionary<Guid, bool> BackupClientDeletedPropsToSet { get; }
        ICollection<BackupClient> BackupClientsToAdd { get; }
        ICollection<Guid> BackupClientsToDelete { get; }
        IDictionary<Guid, string> CohortsToSet { get; }
        /// <summary>
        /// Returns true when any change is pending.
        /// </summary>
        bool HasUpdate();
    }
}
