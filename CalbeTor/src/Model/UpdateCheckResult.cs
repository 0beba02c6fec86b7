/*
 * A serializable summary of an update check, with counts of updates and new apps and string
 * records of each kind.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Model
{
    [Serializable]
    public sealed class UpdateCheckResult
    {
        public int UpdatesCount { get; set; }
        public int NewAppsCount { get; set; }
        public ICollection<string> UpdatesRecord { get; set; }
        public ICollection<string> NewAppsRecord { get; set; }
    }
}
