/*
 * These are the per-app records read from the registry, and each is keyed by the AppId it gets
 * from the shared base class.
 */
using System;

namespace CalbeTor.Model
{
    public abstract class ClientDataBase
    {
        public Guid AppId { get; set; }
    }

    // App registry data
    public sealed class ClientData : ClientDataBase
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    // App state registry data
    public sealed class ClientStateData : ClientDataBase
    {
        public int InstallTimeSec { get; set; }
        public int UpdateTimeSec { get; set; }
    }

    // App management registry data
    public sealed class UpdateManagementData : ClientDataBase
    {
        public string NewVersion { get; set; }
        /// <summary>
        /// This defaults to NA, so a record with no permission stored can be told apart from Always
        /// or No.
        /// </summary>
        public UpdatePermissionType UpdatePermission { get; set; } = UpdatePermissionType.NA;
    }
}
