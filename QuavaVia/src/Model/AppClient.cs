/*
 * Holds one application's install and update state as a bindable item, raising PropertyChanged for
 * each changed value so a view can follow it. Date and time strings are derived from second
 * counts. NewVersion is kept only when it is newer than Version. Apps that Methods.IsSystemApp
 * flags by AppId never show an update and always report update permission. SyncFrom copies another
 * instance's state through the same setters, so each change still notifies. InstallCommand
 * forwards to InstallCommandTriggered, whose handler MarkAsRuntimeDeleted attaches and which is
 * cleared once Installed turns true.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using CalbeTor;
using CalbeTor.Model;
using CalbeTor.Services;
using QuavaVia.Settings;

namespace QuavaVia.Model
{
    public class AppClient : AppBase, INotifyPropertyChanged
    {
        #region Private Members

        private string _version;
        private bool _hasBeenDeleted;
        private string _newVersion;
        /// <summary>
        /// Seconds behind InstallDate and InstallTime; SyncFromClientStateData treats a zero or
        /// negative incoming value as absent and does not copy it.
        /// </summary>
        private int _installTimeSec;
        private int _updateTimeSec;
        private string _installDate;
        private string _installTime;
        private string _updateDate;
        private string _updateTime;
        private bool _updatePermission;
        private bool _installed;
        private bool _selected;
        private string _versionForNewApp;
        #endregion

        #region Public Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by InstallCommand with AppId and Name. MarkAsRuntimeDeleted attaches the handler,
        /// and setting Installed to true removes every subscriber.
        /// </summary>
        public event Action<Guid, string> InstallCommandTriggered;

        public override string Name
        {
            get => base.Name;
            set
            {
                if (base.Name != value)
                {
                    base.Name = value;

                    NotifyPropertyChanged();
                }
            }
        }

        public string Version
        {
            get => _version;
            set
            {
                if(_version != value)
                {
                    _version = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Checked against Version only at the moment it is set, and changing Version later does
        /// not recheck it. Version must therefore be set first, as SyncFrom does.
        /// </summary>
        public string NewVersion
        {
            get => _newVersion;
            set
            {
                if(_newVersion != value)
                {
                    // System apps never carry a new version, so the value is dropped without
                    // touching the field or notifying.
                    if(Methods.IsSystemApp(AppId))
                    {
                        return;
                    }

                    // Only a version strictly above Version is kept. With Version 1.2.0, value 1.3
                    // is stored while 1.1 or an unparsable string becomes null, as does any value
                    // while Version itself does not parse.
                    if (!string.IsNullOrEmpty(value)
                        && !string.IsNullOrEmpty(Version)
                        && System.Version.TryParse(value, out System.Version tmpNewVersion)
                        && System.Version.TryParse(Version, out System.Version installedVersion)
                        && tmpNewVersion.CompareTo(installedVersion) > 0)
                    {
                        _newVersion = value;
                    }
                    else
                    {
                        _newVersion = null;
                    }
                   
                    // HasUpdate is computed from NewVersion, so its binding is notified here as
                    // well.
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("HasUpdate");
                }
            }
        }

        public bool HasBeenDeleted
        {
            get => _hasBeenDeleted;
            set
            {
                if (_hasBeenDeleted != value)
                {
                    _hasBeenDeleted = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("IsNewApp");
                }
            }
        }

        /// <summary>
        /// Setting the seconds also recomputes the InstallDate and InstallTime strings through
        /// Methods. A string set directly on those properties is overwritten on the next change of
        /// the seconds.
        /// </summary>
        public int InstallTimeSec
        {
            get => _installTimeSec;
            set
            {
                if (_installTimeSec != value)
                {
                    _installTimeSec = value;
                    InstallDate = Methods.GetDateFromSeconds(value);
                    NotifyPropertyChanged("InstallDate");
                    InstallTime = Methods.GetTimeFromSeconds(value);
                    NotifyPropertyChanged("InstallTime");
                }
            }
        }

        /// <summary>
        /// Works like InstallTimeSec, deriving UpdateDate and UpdateTime from the seconds.
        /// </summary>
        public int UpdateTimeSec
        {
            get => _updateTimeSec;
            set
            {
                if (_updateTimeSec != value)
                {
                    _updateTimeSec = value;
                    UpdateDate = Methods.GetDateFromSeconds(value);
                    NotifyPropertyChanged("UpdateDate");
                    UpdateTime = Methods.GetTimeFromSeconds(value);
                    NotifyPropertyChanged("UpdateTime");
                }
            }
        }

        public bool IsSystemApp
        {
            get => Methods.IsSystemApp(AppId);
        }

        /// <summary>
        /// True only for a non-system app whose NewVersion passed the newer-than-Version check.
        /// </summary>
        public bool HasUpdate
        {
            get => !string.IsNullOrEmpty(NewVersion) && !Methods.IsSystemApp(AppId);
        }

        public string InstallDate
        {
            get => _installDate;
            set
            {
                if (_installDate != value)
                {
                    _installDate = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string InstallTime
        {
            get => _installTime;
            set
            {
                if (_installTime != value)
                {
                    _installTime = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string UpdateDate
        {
            get => _updateDate;
            set
            {
                if (_updateDate != value)
                {
                    _updateDate = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string UpdateTime
        {
            get => _updateTime;
            set
            {
                if (_updateTime != value)
                {
                    _updateTime = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// System apps always read true and their setter is ignored. For other apps a change is
        /// also written to the registry through SetUpdatePermissionType.
        /// </summary>
        public bool UpdatePermission
        {
            get
            {
                if (IsSystemApp)
                {
                    return true;
                }

                return _updatePermission;
            }
            set
            {
                if (!IsSystemApp && _updatePermission != value)
                {
                    _updatePermission = value;

                    NotifyPropertyChanged();

                    // Allowing maps to Always; blocking maps to No.
                    SetUpdatePermissionType(value ? UpdatePermissionType.Always : UpdatePermissionType.No);
                }
            }
        }

        public bool Installed
        {
            get => _installed;
            set
            {
                if (_installed != value)
                {
                    _installed = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("IsNewApp");
                }

                // Runs even when the value is unchanged: an installed app is no longer marked
                // deleted, and any pending install handler is removed.
                if (value)
                {
                    HasBeenDeleted = false;
                    InstallCommandTriggered = null;
                }
            }
        }

        /// <summary>
        /// True for an entry that is neither installed nor marked deleted; the Installed and
        /// HasBeenDeleted setters both notify it.
        /// </summary>
        public bool IsNewApp
        {
            get => !Installed && !HasBeenDeleted;
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                if(_selected != value)
                {
                    _selected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string VersionForNewApp
        {
            get => _versionForNewApp;
            set
            {
                // Only strings that System.Version can parse are stored. For example, "2.0.1" is
                // kept, while "beta" or null leaves the previous value in place.
                if (_versionForNewApp != value && System.Version.TryParse(value, out System.Version tmp))
                {
                    _versionForNewApp = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public MyICommand InstallCommand { get; set; }

        #endregion

        #region Constructor
        public AppClient()
        {

            InstallCommand = new MyICommand(OnInstallCommand);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Turns an entry into one shown as removed: it clears install data, deselects it, and
        /// subscribes the given handler to InstallCommandTriggered.
        /// </summary>
        public void MarkAsRuntimeDeleted(Action<Guid, string> installHandler)
        {
            // Installed goes false before HasBeenDeleted goes true, so IsNewApp is false once both
            // have run.
            Installed = false;

            HasBeenDeleted = true;

            Version = null;
            InstallDate = null;
            InstallTime = null;
            InstallTimeSec = 0;
            VersionForNewApp = null;

            if (Selected)
            {
                Selected = false;
            }

            // Removing before adding keeps the handler attached only once when this is called
            // repeatedly with the same handler.
            InstallCommandTriggered -= installHandler;

            InstallCommandTriggered += installHandler;
        }

        /// <summary>
        /// Will copy all values from new client into this instance.
        /// </summary>
        /// <param name="lookupCli"> The new client that we want to compare current instance with. </param>
        public void SyncFrom(AppClient lookupCli)
        {
#region Local Properties 

            // The direct copies come first. The helper calls at the end then set the seconds,
            // which recompute the date and time strings copied here. They next set Name and
            // Version, and last NewVersion, which must follow Version because it is compared with
            // the stored Version.
            if(HasBeenDeleted != lookupCli.HasBeenDeleted)
            {
                HasBeenDeleted = lookupCli.HasBeenDeleted;
            }            

            if (InstallDate != lookupCli.InstallDate)
            {
                InstallDate = lookupCli.InstallDate;
            }            

            // Copying true here also clears HasBeenDeleted and the install handler through the
            // Installed setter.
            if (Installed != lookupCli.Installed)
            {
                Installed = lookupCli.Installed;
            }

            if (InstallTime != lookupCli.InstallTime)
            {
                InstallTime = lookupCli.InstallTime;
            }

            if(Selected != lookupCli.Selected)
            {
                Selected = lookupCli.Selected;
            }

            if(UpdateDate != lookupCli.UpdateDate)
            {
                UpdateDate = lookupCli.UpdateDate;
            }

            if(UpdateTime != lookupCli.UpdateTime)
            {
                UpdateTime = lookupCli.UpdateTime;
            }

            if (VersionForNewApp != lookupCli.VersionForNewApp)
            {
                VersionForNewApp = lookupCli.VersionForNewApp;
            }
#endregion

            //client state
            SyncFromClientStateData(lookupCli.InstallTimeSec, lookupCli.UpdateTimeSec);
            //client data
            SyncFromClientData(lookupCli.Name, lookupCli.Version);
            //app management
            SyncWithUpdateManagementData(lookupCli.NewVersion, lookupCli.UpdatePermission);
        }

        /// <summary>
        /// An install time of zero or less is not copied, so the local one is kept, while the
        /// update time is copied as given, zero included. For example, (0, 500) keeps
        /// InstallTimeSec and sets UpdateTimeSec to 500.
        /// </summary>
        public void SyncFromClientStateData(int installTimeSec, int updateTimeSec)
        {
            if (installTimeSec > 0 && InstallTimeSec != installTimeSec)
            {
                InstallTimeSec = installTimeSec;
            }

            if (UpdateTimeSec != updateTimeSec)
            {
                UpdateTimeSec = updateTimeSec;
            }
        }

        public void SyncFromClientData(string name, string version)
        {
            if (Name != name)
            {
                Name = name;
            }
            if (Version != version)
            {
                Version = version;
            }
        }

        /// <summary>
        /// For system apps NewVersion is rejected, and UpdatePermission reads true and ignores
        /// writes, so syncing them changes nothing.
        /// </summary>
        public void SyncWithUpdateManagementData(string newVersion, bool updatePermission)
        {
            if (NewVersion != newVersion)
            {
                NewVersion = newVersion;
            }
            // A differing permission goes through the setter, which also writes it to the
            // registry.
            if (UpdatePermission != updatePermission)
            {
                UpdatePermission = updatePermission;
            }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Executed from InstallCommand
        /// </summary>
        private void OnInstallCommand()
        {
            // Does nothing when no handler is attached, as after Installed has turned true.
            InstallCommandTriggered?.Invoke(AppId, Name);
        }

        /// <summary>
        /// Pauses the WMI registry listeners around the registry write and restarts them after it.
        /// GetService returns null when the container isn't registered, so pausing and resuming are
        /// then skipped, while GetRequiredService throws if IRegistryUtils is missing.
        /// </summary>
        private void SetUpdatePermissionType(UpdatePermissionType permissionType)
        {
            var wmiRegListenerContainer = App.Current.Services.GetService<IWmiRegListenersContainer>();

            wmiRegListenerContainer?.StopAll();

            var registryUtils = App.Current.Services.GetRequiredService<IRegistryUtils>();

            registryUtils.SetUpdatePermissionType(AppId, permissionType);

            App.Current.Services.GetService<IWmiRegListenersContainer>()?.StartAll();
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name; derived properties pass their
        /// names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
