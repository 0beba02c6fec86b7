/*
 * The contract for talking to the server: async queries for apps, app lists, platforms and
 * architectures, a version upload, a network check, and request cancellation.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using CalbeTor.Model;

namespace CalbeTor.ServerAPIManagement
{
    public interface IServerRequestsManager
    {
        Task<IDictionary<Guid, TransitionalClient>> GetAppsAsync();
        Task<TransitionalClient> GetAppAsync(Guid appId);
        Task<ICollection<AppResponse>> GetAppListAsync();
        Task<ICollection<PlatformResponse>> GetPlatformListAsync();
        Task<ICollection<ArchitectureResponse>> GetArchitectureListAsync();
        Task<HttpResponseMessage> UploadVersion(AppVersionPostRequest data);
        Task<bool> IsNetworkAvailableAsync();
        void CancelAllRequests();
        /// <summary>
        /// Dispose is a plain interface member here and does not come from IDisposable, so a using
        /// statement cannot call it.
        /// </summary>
        void Dispose();
    }
}
