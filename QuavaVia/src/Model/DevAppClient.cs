/*
 * Bindable model of one application for developer views, holding its name, local and server
 * versions, install flag and channel, each of which raises PropertyChanged when changed.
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
    public class DevAppClient : AppBase, INotifyPropertyChanged
    {
        #region Private Members

        private string _version;
        private string _serverVersion;
        private bool _isInstalled;
        private string _channel;

        #endregion

        #region Public Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name is stored in AppBase; the override only adds the change notification.
        /// </summary>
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
        /// Held next to Version so both versions can be shown side by side; nothing here compares
        /// them.
        /// </summary>
        public string ServerVersion
        {
            get => _serverVersion;
            set
            {
                if (_serverVersion != value)
                {
                    _serverVersion = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Unlike the other properties, Channel raises PropertyChanged on every set, even when the
        /// value is the same.
        /// </summary>
        public string Channel 
        { 
            get => _channel;
            set
            {
                _channel = value;
                NotifyPropertyChanged();
            }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// CallerMemberName supplies the name of the property that calls this.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
