/*
 * Base for view models: resolves the settings manager from the app's services and offers a closing
 * hook that does nothing unless overridden.
 */
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.ServerAPIManagement;
using QuavaVia.Settings;

namespace QuavaVia.ViewModel
{
    public abstract class ViewModelBase : BindableViewModel
    {
        public virtual void OnViewClosing()
        {
        }

        public ISettingsManager SettingsManager = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ISettingsManager>(App.Current.Services);
    }
}
