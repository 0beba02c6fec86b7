/*
 * A backup client is an app with install, deletion and latest-known-version flags.
 */
using System;

namespace CalbeTor.Model
{
    public class BackupClient : AppBase
    {
        public bool Installed { get; set; }
        public bool HasBeenDeleted { get; set; }
        public Version LatestKnownVersion { get; set; }
    }
}
