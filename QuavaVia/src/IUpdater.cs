using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuavaVia
{
    /// <summary>
    /// This interface provide main functions to install, update, uninstall, search for updates and another module resources.
    /// <br/><br/>
    /// You can reuse their for you needs.
    /// </summary>
    public interface IUpdater
    {
        #region Events

        /// <summary>
        /// Occured than error occurred with error message
        /// </summary>
        event Action<string> ErrorOccurred;

        /// <summary>
        /// Occured than update client process changed
        /// </summary>
        event Action<bool> UpdateClientStateChanged;

        /// <summary>
        /// Occured than update process changed
        /// </summary>
        event Action<bool> UpdateStateChanged;

        /// <summary>
        /// Update current status
        /// </summary>
        event Action<string> UpdateStatus;

        /// <summary>
        /// Occured than install complete with app ID and bool value (true if complete). 
        /// Not for update
        /// </summary>
        event Action<Guid, bool> InstallComplete;

        /// <summary>
        /// Dev event for dev manager only. DEV Dev! No! Not for use!
        /// </summary>
        event Action<bool> DevRunUpdateCheck;

        #endregion Events

        #region Public Methods and Operators

        /// <summary>
        /// Install new app
        /// </summary>
        /// <param name="id">Category GUID</param>
        /// <param name="name">Category Name</param>
        /// <returns>Return installation Task</returns>
        Task InstallAsync(Guid id, string name);

        /// <summary>
        /// Update application
        /// </summary>
        /// <param name="apps">Application IDs</param>
        /// <returns>Return installation Task</returns>
        Task UpdateAsync(IDictionary<Guid, string> apps);

        /// <summary>
        /// Cancel operation
        /// </summary>
        void StopUpdate();

        /// <summary>
        /// Dev for Dev only! No! Not for use!
        /// </summary>
        Task DevStartUpdateCheckAsync();

        /// <summary>
        /// Dev for Dev only! No! Not for use!
        /// </summary>
        void DevUninstallUpdater();

        #endregion Public Methods and Operators
    }
}
