/*
 * Runs an update check through the given server requests manager and returns the counts and
 * records it found.
 */
using System.Threading.Tasks;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;

namespace CalbeTor.Utils
{
    public interface IUpdateChecker
    {
        Task<UpdateCheckResult> CheckForUpdates(IServerRequestsManager serverRequestsManager, bool recordChanges);
    }
}
