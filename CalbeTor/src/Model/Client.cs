/*
 * Groups one app's three registry records into one object, and takes its identity from the app
 * data record only.
 */
namespace CalbeTor.Model
{
    // Both "client data/state data" retrieved from registry
    public sealed class Client
    {
        private ClientData clientData;
        private ClientStateData clientStateData;
        private UpdateManagementData updateManagementData;

        /// <summary>
        /// Id and Name come only from ClientData, so if it is null Id is Guid.Empty and Name is
        /// null, even when the other two records are set.
        /// </summary>
        public System.Guid Id => ClientData?.AppId ?? System.Guid.Empty;
        public string Name => ClientData?.Name;
        public ClientData ClientData { get => clientData; set => clientData = value; }
        public ClientStateData ClientStateData { get => clientStateData; set => clientStateData = value; }
        public UpdateManagementData UpdateManagementData { get => updateManagementData; set => updateManagementData = value; }
    }
}
