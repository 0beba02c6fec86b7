using CalbeTor.Utils.Listeners;

#pragma warning disable SA1402 // File may only contain a single type
namespace QuavaVia
{
    /// <summary>
    /// This interface provide handling WmiRegistryEventListener's.
    /// </summary>
    public interface IWmiRegListenersContainer
    {
        /// <summary>
        /// Add new listener
        /// </summary>
        void AddListener(WmiRegistryEventListener listener);

        /// <summary>
        /// Remove listener
        /// </summary>
        /// <returns>true if success</returns>
        bool RemoveListener(WmiRegistryEventListener listener);

        /// <summary>
        /// Start all listeners 
        /// </summary>
        void StartAll();

        /// <summary>
        /// STop all listeners from listening
        /// </summary>
        void StopAll();

        /// <summary>
        /// Dispose all listeners
        /// </summary>
        void DisposeAll();

        /// <summary>
        /// Start concrette listener
        /// </summary>
        /// <returns>true if success</returns>
        bool Start(WmiRegistryEventListener listener);

        /// <summary>
        /// Stop concrette listener
        /// </summary>
        /// <returns>true if success</returns>
        bool Stop(WmiRegistryEventListener listener);

        /// <summary>
        /// Dispose concrette listener
        /// </summary>
        void Dispose(WmiRegistryEventListener listener);
    }
}
#pragma warning restore SA1402 // File may only contain a single type
