/*
 * Runs the WPF application's startup and exit. A named mutex lets only the first running copy
 * continue. Startup then logs, waits for the updater, builds the dependency-injection container
 * and uses its registry service to clear legacy values and apply a pending update record left on
 * disk. After that it either shows the home view at once or first asks for license acceptance in a
 * modal dialog, shutting down on rejection. The container is kept in Services and reached through
 * the typed Current accessor; on exit it is disposed together with the singletons it created.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.Services;
using CalbeTor.Utils;
using QuavaVia.Settings;
using QuavaVia.View;

namespace QuavaVia
{
    /// <summary>
    /// Quavavia app
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Name of the system-wide mutex; processes opening a mutex with this name share it, which
        /// is how a second running copy is detected.
        /// </summary>
        private const string _appIdentifier = "636213b0-dd7e-4d91-8be4-a8699a1e89bc";

        private readonly AssemblyName _assembly = Assembly.GetExecutingAssembly().GetName();

        /// <summary>
        /// Held in a field for the app's lifetime so the mutex stays referenced while this first
        /// instance runs.
        /// </summary>
        private Mutex _mutex;
        public new static App Current => (App)Application.Current;
        public IServiceProvider Services { get; private set; }

        public static string SystemFamily;

        /// <summary>
        /// Resolved from the container during startup; ParseAndApplyUpdateCheckTempFile relies on
        /// it, so it must be set before that call.
        /// </summary>
        private IRegistryUtils _registryUtils;

        #region constructor
        /// <summary>
        /// Ctor
        /// </summary>
        public App()
        {
            SystemFamily = CalbeTor.Methods.GetSystemFamily();
        }
        #endregion // constructor

        #region events
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // createdNew is false when the named mutex already existed, that is, another process
            // opened it first; this instance then shuts down before building any services.
            _mutex = new Mutex(false, _appIdentifier, out bool createdNew);
            if (createdNew == false)
            {
                MessageBox.Show("There is another instance already running.");
                Current.Shutdown();
                // Shutdown returns normally, so the return is needed to keep the rest of the
                // handler from running.
                return;
            }

            Log.Instance.Info($"{Environment.NewLine}{Constants.LogHashes}{Environment.NewLine}Starting {_assembly.Name} v.{_assembly.Version} | platform [{SystemFamily}] | {Environment.NewLine}{Constants.LogHashes}");

            Methods.WaitForUpdaterToFinish();

            IServiceCollection services = new ServiceCollection();
            ConfigureServices(services);

            // Services must exist before the next line, because _registryUtils is resolved through
            // Current.Services.
            Services = services.BuildServiceProvider();

            _registryUtils = Current.Services.GetRequiredService<IRegistryUtils>();
            _registryUtils.RemoveLegacyRegValues();
            _registryUtils.DeleteBackupClient(Constants.LegacyBrimetoUpdateAppId);

            // Applies the pending update record after the legacy cleanup and before any view is
            // shown.
            ParseAndApplyUpdateCheckTempFile();

            _registryUtils.SetUserStatsSwitch();

            if (Methods.GetEulaRequired())
            {
                // Any outcome other than explicit acceptance, including a license load error, ends
                // in Shutdown below.
                var accepted = OfferAcceptEula();
                if (accepted == true)
                {
                    Methods.SetEulaRequired(false);
                    // Within this handler, auto-update defaults are written only on the run where
                    // the license is accepted.
                    _registryUtils.SetAutoUpdateDefaults();
                    new HomeView().Show();
                    return;
                }

                Log.Instance.Warning(GetType(), "EULA rejected, exiting.");

                Current.Shutdown();
            }
            else
            {
                new HomeView().Show();
            }
        }

        private void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IRegistryUtils, RegistryUtils>();
            services.AddSingleton<IWmiRegListenersContainer, WmiRegListenersContainer>();
            // The factory lambda builds SettingsManager on first resolve, not at registration. Its
            // path is CommonApplicationData, then Constants.CompanyName, then the assembly name,
            // then the output of Methods.StringToHex for a fixed name.
            services.AddSingleton<ISettingsManager>(provider => new SettingsManager(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.CompanyName, _assembly.Name,
                Methods.StringToHex("QuavaViaConfig"))));
            services.AddSingleton<CalbeTor.ServerAPIManagement.IServerRequestsManager, CalbeTor.ServerAPIManagement.ServerRequestsManager>();
            services.AddSingleton<IUpdater, Updater>();
        }

        /// <summary>
        /// Applies a one-shot update record: the JSON file is read and deleted, then each non-empty
        /// collection in it is replayed into the registry through _registryUtils.
        /// </summary>
        private void ParseAndApplyUpdateCheckTempFile()
        {
            var fileToParse = Path.Combine(Constants.McsUpdateViewerCommonAppDataDir, Constants.UpdateVersionTempRecordFile);
            if (!File.Exists(fileToParse))
            {
                return;
            }

            Log.Instance.Info(GetType(), "Parsing update version temp record file " + fileToParse);

            string jsonString = null;
            try
            {
                using (var reader = new StreamReader(fileToParse))
                {
                    jsonString = reader.ReadToEnd();
                }
                // Deleting after a successful read keeps the same record from being applied on the
                // next launch; if reading throws, the delete is skipped and the error is logged.
                File.Delete(fileToParse);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(GetType(), ex.Message, ex);
            }

            IUpdateVersionRecord updateRecord = Methods.Deserialize<UpdateVersionRecord>(jsonString);
            // A missing record or one reporting no update stops here, and none of the collections
            // below are touched.
            if (updateRecord is null || !updateRecord.HasUpdate())
            {
                return;
            }

            // The property pattern fails when the collection is null as well as when it is empty,
            // so each block below guards both cases.
            if (updateRecord is { NewVersionsToSet.Count: > 0 })
            {
                foreach (var item in updateRecord.NewVersionsToSet)
                {
                    _registryUtils.SetNewVersion(item.Key, item.Value);
                }
            }

            if (updateRecord is { NewVersionsToDelete.Count: > 0 })
            {
                foreach (var id in updateRecord.NewVersionsToDelete)
                {
                    _registryUtils.DeleteNewVersion(id);
                }
            }

            if (updateRecord is { BackupClientNamePropsToSet.Count: > 0 })
            {
                foreach (var item in updateRecord.BackupClientNamePropsToSet)
                {
                    _registryUtils.SetBackupClientNameProp(item.Key, item.Value);
                }
            }

            if (updateRecord is { BackupClientLatestVersionPropsToSet.Count: > 0 })
            {
                foreach (var item in updateRecord.BackupClientLatestVersionPropsToSet)
                {
                    _registryUtils.SetBackupClientLatestVersionProp(item.Key, item.Value);
                }
            }

            if (updateRecord is { BackupClientInstallPropsToSet.Count: > 0 })
            {
                foreach (var item in updateRecord.BackupClientInstallPropsToSet)
                {
                    _registryUtils.SetBackupClientInstalledProp(item.Key, item.Value);
                }
            }

            if (updateRecord is { BackupClientDeletedPropsToSet.Count: > 0 })
            {
                foreach (var item in updateRecord.BackupClientDeletedPropsToSet)
                {
                    _registryUtils.SetBackupClientDeletedProp(item.Key, item.Value);
                }
            }

            if (updateRecord is { BackupClientsToAdd.Count: > 0 })
            {
                foreach (var item in updateRecord.BackupClientsToAdd)
                {
                    // An entry is added only if its id differs from the legacy id and the updater
                    // app is installed; the installed check runs again for each item.
                    if (item.AppId.CompareTo(Constants.LegacyBrimetoUpdateAppId) != 0 && _registryUtils.IsAppInstalled(Constants.BrimetoUpdaterAppId))
                    {
                        _registryUtils.AddBackupClient(item, false);
                    }
                }
            }

            // Deletions run after additions, so for an id listed in both, the delete call comes
            // last.
            if (updateRecord is { BackupClientsToDelete.Count: > 0 })
            {
                foreach (var id in updateRecord.BackupClientsToDelete)
                {
                    _registryUtils.DeleteBackupClient(id);
                }
            }

            if (updateRecord is { CohortsToSet.Count: > 0 })
            {
                Methods.SetUpdateChannels(updateRecord.CohortsToSet);
            }
        }

        /// <summary>
        /// Copies the embedded license page to a temp file and shows it in a fixed-size modal
        /// window. Returns true only when the dialog result is true; a closed dialog, a missing
        /// file or any exception gives false.
        /// </summary>
        private bool OfferAcceptEula()
        {
            var eulaPath = Path.Combine(Path.GetTempPath(), Constants.BrimetoLicenseFile);
            bool result = false;
            try
            {
                using (Stream resource = GetResourceStream(new Uri("pack://application:,,,/Resources/BrimetoLicense.html")).Stream)
                {
                    Methods.WriteFileFromStream(resource, eulaPath);

                    // Checked because the view below loads the license from this path, not from
                    // the stream.
                    if (File.Exists(eulaPath))
                    {
                        var eulaWindow = new Window
                        {
                            Title = TelmeVex.Resources.LicenseAgreement,
                            Width = 740,
                            Height = 450,
                            ResizeMode = ResizeMode.NoResize,
                            Content = new EulaView(eulaPath)
                        };
                        // ShowDialog returns bool?, so comparing with true treats null the same as
                        // false.
                        result = eulaWindow.ShowDialog() == true;
                    }
                    else
                    {
                        MessageBox.Show(string.Format(TelmeVex.Resources.ErrorLoadingEula, "QuavaVia", TelmeVex.Resources.LicenseAgreement));
                        Log.Instance.Error(GetType(), $"Couldn't load EULA from {eulaPath}");
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(GetType(), ex.Message, ex);
            }
            finally
            {
                // Runs on every path, including exceptions; File.Delete does not throw when the
                // file is absent.
                File.Delete(eulaPath);
            }

            return result;
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // Disposing the provider disposes the IDisposable singletons it created. Services is
            // null when startup stopped at the mutex check, and the pattern then skips disposal.
            if (Services is IDisposable disposable)
            {
                disposable.Dispose();
            }

            Log.Instance.Info(GetType(), _assembly.Name + " exited with " + Environment.ExitCode.ToString());
        }
        #endregion
    }
}
