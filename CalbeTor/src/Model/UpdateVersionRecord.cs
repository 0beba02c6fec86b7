/*
 * A serializable implementation of the pending-change batch. Every collection starts empty, so
 * callers can add entries right away without creating them first. Each property has a public
 * setter, so a caller may replace any collection or set it to null.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Model
{
    [Serializable]
    public sealed class UpdateVersionRecord : IUpdateVersionRecord
    {
        /// <summary>
        /// Because these setters are public, any of the nine collections may be null when HasUpdate
        /// runs, and it treats that case the same as empty.
        /// </summary>
        public IDictionary<Guid, Version> NewVersionsToSet { get; set; } = new Dictionary<Guid, Version>();
        public ICollection<Guid> NewVersionsToDelete { get; set; } = new List<Guid>();
        public IDictionary<Guid, string> BackupClientNamePropsToSet { get; set; } = new Dictionary<Guid, string>();
        public IDictionary<Guid, string> BackupClientLatestVersionPropsToSet { get; set; } = new Dictionary<Guid, string>();
        public IDictionary<Guid, bool> BackupClientInstallPropsToSet { get; set; } = new Dictionary<Guid, bool>();
        public IDictionary<Guid, bool> BackupClientDeletedPropsToSet { get; set; } = new Dictionary<Guid, bool>();
        public ICollection<BackupClient> BackupClientsToAdd { get; set; } = new List<BackupClient>();
        public ICollection<Guid> BackupClientsToDelete { get; set; } = new List<Guid>();
        public IDictionary<Guid, string> CohortsToSet { get; set; } = new Dictionary<Guid, string>();

        /// <summary>
        /// Checks each collection in the same way and combines the results with a plain OR, so the
        /// order of the checks does not change the result.
        /// </summary>
        public bool HasUpdate()
        {
            // Null counts as empty here. For example, a record whose NewVersionsToSet is null and
            // whose other eight collections are empty returns false.
            var noNewVersionsToSet = NewVersionsToSet == null || NewVersionsToSet.Count == 0;
            var noNewVersionsToDelete = NewVersionsToDelete == null || NewVersionsToDelete.Count == 0;
            var noBackupClientsNameToSet = BackupClientNamePropsToSet == null || BackupClientNamePropsToSet.Count == 0;
            var noBackupClientsLatestVersionToSet = BackupClientLatestVersionPropsToSet == null || BackupClientLatestVersionPropsToSet.Count == 0;
            var noBackupClientsInstallToSet = BackupClientInstallPropsToSet == null || BackupClientInstallPropsToSet.Count == 0;
            var noBackupClientsDeletedToSet = BackupClientDeletedPropsToSet == null || BackupClientDeletedPropsToSet.Count == 0;
            var noBackupClientsToAdd = BackupClientsToAdd == null || BackupClientsToAdd.Count == 0;
            var noBackupClientsToDelete = BackupClientsToDelete == null || BackupClientsToDelete.Count == 0;
            var noCohortsToSet = CohortsToSet == null || CohortsToSet.Count == 0;

            // One entry anywhere is enough: a single id in BackupClientsToDelete returns true even
            // when every other collection is empty or null.
            return !noNewVersionsToSet
                   || !noNewVersionsToDelete
                   || !noCohortsToSet
                   || !noBackupClientsNameToSet
                   || !noBackupClientsLatestVersionToSet
                   || !noBackupClientsInstallToSet
                   || !noBackupClientsDeletedToSet
                   || !noBackupClientsToAdd
                   || !noBackupClientsToDelete;
        }
    }
}
