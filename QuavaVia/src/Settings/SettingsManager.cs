/*
 * Loads the application settings from one file at construction, writing a default file first if
 * none exists, and keeps them in memory. Each section property creates an empty section on first
 * read when the file lacks it, so callers always get an object to change. Changes stay in memory
 * until Save serializes the whole object back to the same file, and Dispose calls Save.
 */
using System;
using System.IO;
using CalbeTor;

namespace QuavaVia.Settings
{
    public class SettingsManager : ISettingsManager, IDisposable
    {
        public SettingsManager(string file)
        {
            if (!File.Exists(file))
            {
                WriteNewSettingsFile(file);
            }

            // A failed load or an empty file yields null, so default settings are used in memory;
            // the file on disk is left unchanged until Save.
            _settings = GetAppSettings(file);

            if (_settings == null)
            {  
                _settings = new AppSettings();
            }

             _file = file;
        }

        public GeneralSettings GeneralSettings 
        {
            get
            {
                if (_settings?.GeneralSettings == null)
                {
                    _settings.GeneralSettings = new GeneralSettings();
                }
                return _settings?.GeneralSettings;
            }
        }

        public LogSettings LogSettings
        {
            get
            {
                if (_settings?.LogSettings == null)
                {
                    _settings.LogSettings = new LogSettings();
                }
                return _settings?.LogSettings;
            }
        }

        public DeveloperSettings DeveloperSettings
        {
            get
            {
                if (_settings?.DeveloperSettings == null)
                {
                    _settings.DeveloperSettings = new DeveloperSettings();
                }
                return _settings.DeveloperSettings;
            }
        }

        public SpecialSettings SpecialSettings
        {
            get
            {
                if(_settings?.SpecialSettings == null)
                {
                    _settings.SpecialSettings = new SpecialSettings();
                }
                return _settings.SpecialSettings;
            }
        }

        public void Save()
        {
            if (_settings != null)
            {
                // The lock stops two Save calls from writing the file at the same time; reads and
                // changes to the sections take no lock.
                lock (_settingsLock)
                {
                    // A failed write is only logged, and the in-memory settings stay as they were.
                    if (!Methods.WriteToFile(Methods.Serialize(_settings), _file))
                    {
                        Log.Instance.Error(GetType(), $"Error writing file {_file}");
                    }
                }
            }
        }

        private void WriteNewSettingsFile(string file)
        {
            // Creates the missing folder so that writing the default settings can succeed.
            if (!Directory.Exists(Path.GetDirectoryName(file)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
            }
            Methods.WriteToFile(Methods.Serialize(new AppSettings()), file);
        }

        private AppSettings GetAppSettings(string file)
        {
            if (!Methods.LoadFile(file, out byte[] bytes))
            {
                Log.Instance.Error(GetType(), $"Couldn't load settings file {file}");
                return null;
            }

            // A zero-length file counts as unreadable, and the constructor then falls back to
            // defaults.
            if (bytes != null && bytes.Length < 1)
            {
                Log.Instance.Error(GetType(), "[GetAppSettings] bytes empty");
                return null;
            }

            return Methods.Deserialize<AppSettings>(bytes);
        }

        public void Dispose()
        {
            // Disposing writes the current settings to the file.
            Save();
            GC.SuppressFinalize(this);
        }

        private AppSettings _settings;
        private readonly string _file;
        private readonly object _settingsLock = new object();
    }
}
