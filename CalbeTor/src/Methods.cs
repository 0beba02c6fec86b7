using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Updater.Models;

namespace CalbeTor
{
    public static class Methods
    {
        #region Constants
        /// <summary>
        /// These options are used only by Serialize. Null properties are dropped, so a round trip
        /// through a model loses JSON nulls.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// These are prefs.json property names.
        /// </summary>
        private const string cPrefsEulaRequired = "eula_required";
        private const string cPrefsUpdateClientData = "updateclientdata";
        private const string cPrefsApps = "apps";
        private const string cPrefsAppPropChannel = "ap";

        #endregion

        #region Text and Time
        /// <summary>
        /// Converts seconds since the Unix epoch to a local date.
        /// </summary>
        /// <param name="seconds">Seconds</param>
        /// <returns>Date</returns>
        public static string? GetDateFromSeconds(int seconds)
        {
            // Zero and negative values return null rather than a date at or before the epoch.
            if (seconds > 0)
            {
                // Worked example: 86400 seconds gives 2 Jan 1970 00:00 before the local
                // conversion, shown as "2-Jan-70" in the "d-MMM-yy" format.
                DateTime localDateTime = new(1970, 1, 1, 0, 0, 0, 0);
                localDateTime = localDateTime.AddSeconds(seconds);
                localDateTime = localDateTime.ToLocalTime();
                return localDateTime.ToString("d-MMM-yy");
            }

            return null;
        }

        /// <summary>
        /// Converts seconds since the Unix epoch to a local time (hours and minutes).
        /// </summary>
        /// <param name="seconds">Seconds</param>
        /// <returns>Time</returns>
        public static string? GetTimeFromSeconds(int seconds)
        {
            if (seconds > 0)
            {
                // Same epoch arithmetic as GetDateFromSeconds, but formatted as a 24-hour "HH:mm".
                // For example, 3600 seconds gives 01:00 before the local conversion.
                DateTime localDateTime = new(1970, 1, 1, 0, 0, 0, 0);
                localDateTime = localDateTime.AddSeconds(seconds);
                localDateTime = localDateTime.ToLocalTime();
                return localDateTime.ToString("HH:mm");
            }

            return null;
        }

        /// <summary>
        /// Get the string byte hexadecimal
        /// </summary>
        /// <param name="input">The input string</param>
        /// <returns>Value in string hex format</returns>
        public static string? StringToHex(string input)
        {
            // Each char becomes its UTF-16 code in uppercase hex with no padding. For example "AZ"
            // gives 65 and 90, which become "41" + "5A" = "415A", while a char below 16 gives a
            // single digit, so '\n' becomes "A". An empty input returns null, not "".
            char[] values = input.ToCharArray();
            // Loop in values
            string? result = null;
            for (int i = 0; i < values.Length; ++i)
            {
                // Get the integral value of the character.
                int convertedValue = Convert.ToInt32(values[i]);
                // Convert the decimal value to an hexadecimal value in string format.
                result += $"{convertedValue:X}";
            }
            return result;
        }

        #endregion

        #region Files

        /// <summary>
        /// Load file
        /// </summary>
        /// <param name="file">The file name / path</param>
        /// <param name="data">The data of the stream</param>
        /// <returns>true if the data was loaded</returns>
        public static bool LoadFile(string file, out byte[]? data)
        {
            data = null;
            try
            {
                if (File.Exists(file))
                {
                    data = File.ReadAllBytes(file);
                    return true;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and the method returns false; data stays null.
                Log.Instance.Error(typeof(Methods), e + Environment.NewLine + e);
            }
            return false;
        }

        /// <summary>
        /// Load the file as string.
        /// </summary>
        /// <param name="file">The file name / path</param>
        /// <param name="data">The data of the stream</param>
        /// <returns>true if the data was loaded</returns>
        public static bool LoadFile(string file, out string? data)
        {
            data = null;
            try
            {
                if (File.Exists(file))
                {
                    data = File.ReadAllText(file);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(typeof(Methods), e.Message, e);
            }
            return false;
        }

        /// <summary>
        /// Load the file as lines.
        /// </summary>
        /// <param name="file">The file name (path included).</param>
        /// <param name="data">The output data.</param>
        /// <returns>true if the file was loaded</returns>
        public static bool LoadFile(string file, out string[]? data)
        {
            data = null;
            try
            {
                if (File.Exists(file))
                {
                    data = File.ReadAllLines(file);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        
        #endregion

        #region Cryptography

        /// <summary>
        /// Get decrypted string using the AES 256 encryption.
        /// </summary>
        /// <param name="data">The input data (encrypted)</param>
        /// <param name="key">The AES 256 encription key</param>
        /// <returns>The decrypted info</returns>
        public static string? GetDecryptedString(byte[] data, byte[] key)
        {
            // Expected layout of data, as written by EncryptString: the IV comes first
            // (aes.IV.Length bytes, 16 for AES), followed by the ciphertext. The key length picks
            // the AES variant, so 32 bytes gives AES-256.
            try
            {
                using MemoryStream stream = new(data);
                using Aes aes = Aes.Create();
                // Get the initial IV.
                byte[] IV = new byte[aes.IV.Length];
                int numBytesToRead = aes.IV.Length;
                int numBytesRead = 0;
                // Stream.Read may return fewer bytes than asked, so this loops until the whole IV
                // is filled. If data is shorter than an IV, the loop stops early and the rest of
                // the IV stays zero.
                while (numBytesToRead > 0)
                {
                    // Read may return anything from 0 to numBytesToRead.
                    int n = stream.Read(IV, numBytesRead, numBytesToRead);
                    // Break when the end of the IV stream is reached.
                    if (n == 0)
                        break;
                    // Move on
                    numBytesRead += n;
                    numBytesToRead -= n;
                }
                // Decrypt the bytes to a string.
#pragma warning disable SYSLIB0021
                // Create the streams used for decryption.                
                using CryptoStream cs = new CryptoStream(stream, aes.CreateDecryptor(key, IV), CryptoStreamMode.Read);
                using StreamReader sr = new StreamReader(cs);
                // Read the decrypted bytes from the decrypting stream and place them in a string.
                return sr.ReadToEnd();
#pragma warning restore SYSLIB0021
            }
            catch (Exception e)
            {
                // A wrong key, a wrong IV or truncated data usually shows up here as a padding
                // error, and the method returns null.
                Log.Instance.Error(typeof(Methods), e.Message, e);
            }
            return null;
        }

        /// <summary>
        /// Encrypt the string data
        /// </summary>
        /// <param name="data">The string data to encrypt</param>
        /// <param name="key">The AES 256 encription key</param>
        /// <returns>The encrypted data</returns>
        public static byte[]? EncryptString(string data, byte[] key)
        {
            // The output is the IV followed by the ciphertext, which is the layout
            // GetDecryptedString reads back. A fresh random IV is made per call, so the same text
            // and key give different bytes each time.
            byte[]? IV;
            // Create an Aes object with the specified key.
            using MemoryStream memoryStream = new();
            using Aes aes = Aes.Create();
            aes.Key = key;

            // Reading aes.IV after setting the key returns the random IV that CreateEncryptor()
            // will use, so the prefix matches the encryption.
            IV = aes.IV;
            memoryStream.Write(IV, 0, IV.Length);
            // Create a CryptoStream using the memory stream and the   
            // CreateEncryptor() method to perform the stream transform.
#pragma warning disable SYSLIB0021
            using CryptoStream cryptoStream = new CryptoStream(
                memoryStream,
                aes.CreateEncryptor(),
                CryptoStreamMode.Write);
            // Disposing the writer flushes it and closes cryptoStream, which writes the final
            // padded block. ToArray below must come after this block, or the output would be
            // missing its last block.
            using (StreamWriter swEncrypt = new StreamWriter(cryptoStream))
            {
                // Write all data to the stream.
                swEncrypt.Write(data);
            }
#pragma warning restore SYSLIB0021
            // MemoryStream.ToArray still works after the stream has been closed by the writer.
            return memoryStream.ToArray();
        }
        #endregion

        #region Json

        /// <summary>
        /// Serialize T to string
        /// </summary>
        /// <param name="data">The data</param>
        /// <returns>Serialized data as string if not errors</returns>
        public static string? Serialize<T>(T data)
        {
            try
            {
                // Returns null on failure, so callers cannot tell a failed serialization apart
                // from a value that serialized as nothing.
                return JsonSerializer.Serialize(data, _options);
            }
            catch (Exception e)
            {
                Log.Instance.Error(typeof(Methods), e + Environment.NewLine + e);
            }
            return null;
        }

        /// <summary>
        /// Deserialize as T object.
        /// </summary>
        /// <param name="data">The string data.</param>
        /// <returns>Deserialize object of type T</returns>
        public static T? Deserialize<T>(string data)
        {
            try
            {
                // Invalid JSON returns default instead of throwing, which is null for reference
                // types.
                return JsonSerializer.Deserialize<T>(data);
            }
            catch (Exception e)
            {
                Log.Instance.Error(typeof(Methods), e + Environment.NewLine + e);
            }
            return default;
        }

        public static T? Deserialize<T>(byte[] data)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(data);
            }
            catch (Exception e)
            {
                Log.Instance.Error(typeof(Methods), e + Environment.NewLine + e);
            }
            return default;
        }

        /// <summary>
        /// Write string to file
        /// </summary>
        /// <param name="data">The string data.</param>
        /// <param name="file">The file to save the data.</param>
        /// <returns>true if the data was written</returns>
        public static bool WriteToFile(string data, string file)
        {
            try
            {
                // The path is made absolute against the current directory before writing. Any
                // existing file is overwritten.
                File.WriteAllText(Path.GetFullPath(file), data);
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.Error(typeof(Methods), e + Environment.NewLine + e);
            }
            return false;
        }
        #endregion

        public static void TerminateUpdaterProcesses()
        {
            Log.Instance.Info(typeof(Methods), "Checking for lingering updater.exe processes...");

            // The match is by process name without ".exe". The path check below narrows the list
            // to updater processes under the expected install path.
            Process[] processes = Process.GetProcessesByName("updater");
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    // Reading MainModule can throw for processes of another bitness or with higher
                    // rights. The catch logs it and moves on to the next process.
                    string? filePath = processes[i].MainModule?.FileName;

                    if (!string.IsNullOrEmpty(filePath) && filePath.Contains("Brimeto"))
                    {
                        Log.Instance.Info(typeof(Methods), $"Waiting for process {processes[i].Id} to exit...");

                        // Each matching process gets up to 5 seconds to exit on its own before
                        // Kill. With several matches the total wait adds up, e.g. three stubborn
                        // processes take about 15 seconds.
                        if (!processes[i].WaitForExit(5000))
                        {
                            Log.Instance.Info(typeof(Methods), $"Process {processes[i].Id} did not exit in time. Forcing termination.");
                            processes[i].Kill();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(typeof(Methods), $"Could not manage process {processes[i].Id}: {ex.Message}");
                }
                finally
                {
                    // Every Process object from GetProcessesByName is disposed, whether or not it
                    // matched.
                    processes[i].Dispose();
                }
            }
        }

        public static void WaitForUpdaterToFinish()
        {
            Log.Instance.Info(typeof(Methods), "Checking for lingering updater.exe processes...");

            Process[] processes = Process.GetProcessesByName("updater");

            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    string? filePath = processes[i].MainModule?.FileName;

                    if (!string.IsNullOrEmpty(filePath) && filePath.Contains("Brimeto"))
                    {
                        Log.Instance.Info(typeof(Methods), $"Waiting for Brimeto updater (PID: {processes[i].Id}) to finish wrapping up...");

                        // Unlike TerminateUpdaterProcesses, this only waits; a process still
                        // running after 5 seconds is left alone.
                        if (!processes[i].WaitForExit(5000))
                        {
                            Log.Instance.Warning(typeof(Methods), $"Updater {processes[i].Id} took longer than 5s to close. Proceeding with app launch anyway.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(typeof(Methods), $"Could not inspect process {processes[i].Id}: {ex.Message}");
                }
                finally
                {
                    processes[i].Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the array element that equals localCohort under ordinal string equality,
        /// otherwise null. Null or empty cohorts return null at once.
        /// </summary>
        public static string? ResolveUpdateChannel(in string localCohort, in string[] cohorts)
        {
            if (cohorts == null || cohorts.Length == 0)
            {
                return null;
            }

            try
            {
                for (int i = 0; i < cohorts.Length; i++)
                {
                    string part = cohorts[i];

                    if (part == localCohort)
                    {
                        return part;
                    }
                }
            }
            catch
            {
                Log.Instance.Error(typeof(Methods), "Couldn't resolve update channel from " + localCohort);
            }

            return null;
        }

        /// <summary>
        /// The first non-empty SystemFamily wins, and the result is lowercased with the current
        /// culture. A WMI failure is logged and returns null.
        /// </summary>
        public static string? GetSystemFamily()
        {
            string? returnValue = null;
            using ManagementObjectSearcher searcher = new("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
            try
            {
                foreach (ManagementObject managementObject in searcher.Get().Cast<ManagementObject>())
                {
                    returnValue = managementObject["SystemFamily"] as string;

                    if (!string.IsNullOrEmpty(returnValue))
                        break;
                }
            }
            catch(Exception ex)
            {
                Log.Instance.Error(typeof(Methods), ex.Message, ex);
            }

            return returnValue?.ToLower();
        }

        public static bool IsSystemApp(Guid guid)
        {
            return Constants.SystemAppsIds.Contains(guid);
        }

        /// <summary>
        /// appKey is passed to msiexec after "/x" as a single argument, so a value containing
        /// spaces is quoted for it.
        /// </summary>
        public static bool DoUninstall(this string appKey, RegistryView registryView)
        {
            using Process process = new();
            ProcessStartInfo info = new();

            info.FileName = "msiexec.exe";
            info.ArgumentList.Add("/x");
            info.ArgumentList.Add(appKey ?? string.Empty);
            info.ArgumentList.Add("/quiet");
            process.StartInfo = info;

            string arguments = string.Join(" ", process.StartInfo.ArgumentList);

            Log.Instance.Info(typeof(Methods), string.Format("Starting [{0}] with [{1}]", process.StartInfo.FileName, arguments));

            process.Start();
            // The wait is capped at 30 seconds; an uninstaller still running then is reported as
            // failed.
            if (!process.WaitForExit(30000)) // wait for 30 secs
            {
                Log.Instance.Error(typeof(Methods), string.Format("[{0}] with [{1}] did not exit within 30 seconds",
                    process.StartInfo.FileName, arguments));
                return false;
            }

            if (process.ExitCode == 0)
            {
                // we should also remove orphan reg keys left by install shield like installer fw x123
                using RegistryKey? rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(Constants.WinUninstallKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (rk != null && !string.IsNullOrEmpty(appKey))
                    rk.DeleteSubKeyTree(appKey, false);
                return true;
            }
            else
            {
                Log.Instance.Error(typeof(Methods), string.Format("[{0}] with [{1}] exited with [{2}]",
                    process.StartInfo.FileName, arguments, process.ExitCode));
                return false;
            }
        }

        public static bool FindVersionInArray(string[] lines, out Version? version, string? lineStart = null)
        {
            version = null;

            if (lines != null && lines.Length > 0)
            {
                int index = 0;
                string line;

                while (true)
                {
                    if (index >= lines.Length)
                        return false;

                    line = lines[index];
                    if (string.IsNullOrEmpty(lineStart) || line.Trim().StartsWith(lineStart))
                    {
                        // first find the version pattern
                        string pattern = "\\d+\\.\\d+\\.\\d+\\.\\d+";
                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(line, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (!string.IsNullOrEmpty(m.Value))
                        {
                            // A match that Version cannot parse, such as a part too large for int,
                            // does not end the search; the next line is tried.
                            if (Version.TryParse(m.Value, out Version? v))
                            {
                                version = v;
                                return true;
                            }
                        }
                    }
                    index++;
                }
            }

            return false;
        }

        public static void WriteFileFromStream(Stream stream, string filePath)
        {
            try
            {
                // The reader disposes the given stream as well. The text is decoded as UTF-8 by
                // default and written back as UTF-8.
                using var streamReader = new StreamReader(stream);
                var fileContent = streamReader.ReadToEnd();
                File.WriteAllText(filePath, fileContent);
            }
            catch (Exception e)
            {                
                Log.Instance.Error(typeof(Methods), e.Message, e);
            }
        }

        /// <summary>
        /// Retrieves the file path of the currently active Brimeto updater.
        /// </summary>
        /// <returns>
        /// The full path to the active 'updater.exe' as a <see cref="string"/> if successfully found and exists;
        /// otherwise, <c>null</c>.
        /// </returns>
        /// <remarks>
        /// This method uses the <see cref="GetUpdaterPrefs"/> method to find user preferences,
        /// then combines them with the <see cref="Constants.BrimetoUpdaterDir"/>,
        /// to form the full path to <c>updater.exe</c> of the active version.
        /// </remarks>
        public static string? GetUpdaterPath()
        {
            var updaterPrefs = GetUpdaterPrefs();

            if (updaterPrefs is null)
                return null;

            // An ActiveVersion is used as a subfolder name under the updater directory; the path
            // is returned only if updater.exe exists there.
            if (!string.IsNullOrEmpty(updaterPrefs.ActiveVersion))
            {
                var path = Path.Combine(Constants.BrimetoUpdaterDir, updaterPrefs.ActiveVersion, "updater.exe");

                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Get a object with all data in prefs.json
        /// </summary>
        /// <returns>null if prefs.json doesn't exist or received an exception when reading it.</returns>
        public static UpdaterPrefs? GetUpdaterPrefs()
        {
            // A missing or unreadable file returns null. Invalid JSON is logged by Deserialize and
            // also returns null.
            var path = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);

            if (Methods.LoadFile(path, out string? data))
            {
                return Methods.Deserialize<UpdaterPrefs>(data!);
            }

            return null;
        }

        /// <summary>
        /// Retrieves application-specific update data based on the App <see cref="Guid"/> in the prefs.json
        /// </summary>
        /// <remarks>
        /// It returns the <see cref="AppData"/> object if a matching entry is found in user preferences.
        /// If preferences, update client data, or the application data for the specified ID is missing,
        /// then it returns <c>null</c>.
        /// </remarks>
        /// <param name="id">The <see cref="Guid"/> of the application to retrieve data for.</param>
        /// <returns>
        /// An <see cref="AppData"/> object containing the update channel, ID, and status for the specified application;
        /// otherwise, <c>null</c> if the data is not found or preferences are unavailable.
        /// </returns>
        public static AppData? GetUpdaterPrefsAppData(Guid id)
        {
            AppData? appData;
            var updaterPrefs = GetUpdaterPrefs();

            if (updaterPrefs is null)
                return null;

            if (updaterPrefs.UpdateClientData?.Apps is null)
                return null;

            // Keys in "apps" are looked up in the braced, hyphenated, lowercase "B" form.
            updaterPrefs.UpdateClientData.Apps.TryGetValue(id.ToString("B"), out appData);

            return appData;
        }

        public static IDictionary<string, AppData> GetUpdaterPrefsAppData()
        {
            var updaterPrefs = GetUpdaterPrefs();

            if (updaterPrefs is null)
                return new Dictionary<string, AppData>();

            if (updaterPrefs.UpdateClientData?.Apps is null)
                return new Dictionary<string, AppData>();

            // This returns the dictionary of the freshly deserialized prefs. Changing it does not
            // touch prefs.json.
            return updaterPrefs.UpdateClientData.Apps;
        }

        /// <summary>
        /// Gets the update channel of the app from prefs.json.
        /// </summary>
        /// <param name="id">The Guid of the app.</param>
        /// <returns>Update Channel if found</returns>
        public static string? GetCohort(this in Guid id)
        {
            var appData = Methods.GetUpdaterPrefsAppData(id);

            if (appData is null)
            {
                return null;
            }

            return appData.Ap;
        }

        /// <summary>
        /// Returns all Channels of the apps whose id is a valid Guid.
        /// </summary>
        /// <returns></returns>
        public static IDictionary<Guid, string> GetAllCohorts()
        {
            var updaterAppData = Methods.GetUpdaterPrefsAppData();
            IDictionary<Guid, string> appsAndChannels = new Dictionary<Guid, string>();

            if (updaterAppData is null || !updaterAppData.Any())
                return appsAndChannels;

            foreach (var appData in updaterAppData)
            {
                // Apps without a channel are left out of the result.
                if (string.IsNullOrEmpty(appData.Value.Ap))
                {
                    continue;
                }

                // Keys that are not GUIDs are skipped. TryAdd keeps the first entry when two keys
                // in different letter case parse to the same Guid.
                if (Guid.TryParse(appData.Key, out Guid guidKey))
                {
                    appsAndChannels.TryAdd(guidKey, appData.Value.Ap);
                }
            }

            return appsAndChannels;
        }

        /// <summary>
        /// Sets or updates the update channel for a specified application ID 
        /// within the user's preferences JSON file.
        /// </summary>
        /// <remarks>
        /// The method parses the current JSON, navigates to the nested structure,
        /// updates or creates the entry using the application's <see cref="Guid"/>
        /// as the key and the <paramref name="updateChannel"/> as the value, and
        /// then saves the modified content back to the file.
        /// </remarks>
        /// <param name="id">The <see cref="Guid"/> of the application whose update channel is to be set.</param>
        /// <param name="updateChannel">The new update channel (e.g., "PC_12", "PC_Stable", "Latest") to set for the application.</param>
        /// <returns>
        /// <c>true</c> if the update channel was successfully set and the preference file was updated; 
        /// otherwise, <c>false</c>.
        /// </returns>
        public static bool SetUpdateChannel(this in Guid id, in string updateChannel)
        {
            if (string.IsNullOrWhiteSpace(updateChannel))
            {
                Log.Instance.Warning(typeof(Methods), $"Update channel is null or whitespace for [{id:B}]");

                return false;
            }
            
            var filePath = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);

            if (!File.Exists(filePath))
            {
                Log.Instance.Warning(typeof(Methods), "File [" + filePath + "] doesn't exist");

                return false;
            }

            try
            {
                // The whole file is parsed as a node tree, so properties this code does not know
                // about survive the rewrite. Only "ap" of one app is touched.
                var jDoc = JsonNode.Parse(File.ReadAllText(filePath));

                // All three levels must be objects. If any is missing or of another type, nothing
                // is created and the file is left as it is.
                if (jDoc is not JsonObject rootJsonObject ||
                    rootJsonObject[cPrefsUpdateClientData] is not JsonObject updateClientDataJsonObject ||
                    updateClientDataJsonObject[cPrefsApps] is not JsonObject appsJsonObject)
                {
                    Log.Instance.Warning(typeof(Methods), "Invalid JSON structure: Missing expected 'updateclientdata' or 'apps' objects.");

                    return false;
                }

                bool modified = false;
                var key = id.ToString("B");

                // A key whose value is not an object, such as null or a string, falls into the
                // else branch and is replaced by a fresh object holding only "ap".
                if (appsJsonObject[key] is JsonObject guidJsonObject)
                {
                    // An unchanged channel returns false without writing. A false result therefore
                    // also covers "nothing to do", not only failure.
                    if ((string?)guidJsonObject[cPrefsAppPropChannel] == updateChannel)
                        return false;

                    guidJsonObject[cPrefsAppPropChannel] = updateChannel;

                    modified = true;
                }
                else
                {
                    appsJsonObject[key] = new JsonObject
                    {
                        [cPrefsAppPropChannel] = updateChannel
                    };

                    modified = true;
                }

                if (modified)
                {
                    // The tree is written back indented, so the file's original layout and spacing
                    // are not kept.
                    var jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };

                    return WriteToFile(jDoc.ToJsonString(jsonSerializerOptions), filePath);
                }
            }
            catch (JsonException ex)
            {
                Log.Instance.Error(typeof(Methods), "Failed to parse JSON in [" + filePath + "]: " + ex.Message);
            }
            catch (Exception ex)
            {

                Log.Instance.Error(typeof(Methods), "Error accessing or processing file [" + filePath + "]: " + ex.Message);
            }

            return false;
        }
        
        /// <summary>
        /// Bulk-set update channels for multiple apps.
        /// </summary>
        /// <remarks>
        /// Will set the Update Channel for only the <paramref name="appsAndChannels"/>,
        /// if exists and it is not the same value, or add the entry in the prefs.json
        /// if it doesn't exists yet.
        /// </remarks>
        /// <param name="appsAndChannels"></param>
        public static void SetUpdateChannels(IDictionary<Guid, string> appsAndChannels)
        {
            // A null or empty map does nothing and returns before the file is read.
            if (appsAndChannels == null || appsAndChannels.Count == 0)
            {
                Log.Instance.Warning(typeof(Methods), "No update channels to set (dictionary is null or empty).");
                
                return;
            }

            var filePath = Path.Combine (Constants.BrimetoUpdaterDir, Constants.PrefsFileName);
            if (!File.Exists(filePath))
            {
                Log.Instance.Warning(typeof(Methods), "File [" + filePath + "] doesn't exist");

                return;
            }

            try
            {
                var jDoc = JsonNode.Parse(File.ReadAllText(filePath));

                if (jDoc is not JsonObject rootJsonObject ||
                    rootJsonObject[cPrefsUpdateClientData] is not JsonObject updateClientDataJsonObject ||
                    updateClientDataJsonObject[cPrefsApps] is not JsonObject appsJsonObject)
                {
                    Log.Instance.Warning(typeof(Methods), "Invalid JSON structure: Missing expected 'updateclientdata' or 'apps' objects.");

                    return;
                }

                bool modified = false;

                foreach (var entry in appsAndChannels)
                {
                    var updateChannel = entry.Value;
                    // One blank channel skips only that app. The remaining entries are still
                    // applied and written in a single save.
                    if (string.IsNullOrWhiteSpace(updateChannel))
                    {
                        Log.Instance.Warning(typeof(Methods), $"Update channel is null or whitespace for [{entry.Key:B}]");
                        continue;
                    }

                    var key = entry.Key.ToString("B");
                    
                    // As in SetUpdateChannel, a non-object value under the key is replaced by a
                    // new object holding only "ap". Other properties of an existing object are
                    // kept.
                    if (appsJsonObject[key] is not JsonObject guidJsonObject)
                    {
                        appsJsonObject[key] = new JsonObject
                        {
                            [cPrefsAppPropChannel] = updateChannel
                        };

                        modified = true;
                    }
                    else if ((string?)guidJsonObject[cPrefsAppPropChannel] == updateChannel)
                    {
                        continue;
                    }
                    else
                    {
                        guidJsonObject[cPrefsAppPropChannel] = updateChannel;

                        modified = true;
                    }
                }

                // The file is rewritten at most once, and only if at least one entry changed.
                // Untouched files keep their original formatting.
                if (modified)
                {
                    var jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };

                    WriteToFile(jDoc.ToJsonString(jsonSerializerOptions), filePath);
                }
            }
            catch (JsonException ex)
            {
                Log.Instance.Error(typeof(Methods), "Failed to parse JSON in [" + filePath + "]: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(typeof(Methods), "Error accessing or processing file [" + filePath + "]: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets Default Update Channels for all apps on the App Data inside prefs.json
        /// </summary>
        /// <param name="defaultChannel">Apps Update Channel</param>
        public static void SetDefaultUpdateChannels(string defaultChannel)
        {
            // A blank channel aborts before any file access.
            if (string.IsNullOrWhiteSpace(defaultChannel))
            {
                Log.Instance.Error(typeof(Methods), "Target channel is incorrect  [" + defaultChannel + "]");
                return;
            }

            var filePath = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);
            if (!File.Exists(filePath))
            {
                Log.Instance.Error(typeof(Methods), "File [" + filePath + "] doesn't exist");

                return;
            }

            try
            {
                //Parse.
                var jDoc = JsonNode.Parse(File.ReadAllText(filePath));

                if (jDoc is not JsonObject rootJsonObject ||
                    rootJsonObject[cPrefsUpdateClientData] is not JsonObject updateClientDataJsonObject ||
                    updateClientDataJsonObject[cPrefsApps] is not JsonObject appsJsonObject)
                {
                    Log.Instance.Warning(typeof(Methods), "Invalid JSON structure: Missing expected 'updateclientdata' or 'apps' objects.");

                    return;
                }

                // The loop below only changes values inside existing app objects and never adds or
                // removes keys of "apps". Adding keys while enumerating would break the
                // enumeration, so missing system entries are added after the loop ends.
                bool modified = false;
                foreach (var kvpGuid in appsJsonObject)
                {
                    var key = kvpGuid.Key;

                    // Safety check for the key itself (should be a valid GUID string)
                    if (!Guid.TryParseExact(key, "B", out Guid parsedGuid))
                    {
                        Log.Instance.Warning(typeof(Methods), "Invalid GUID format found in JSON key: " + key);
                        continue;
                    }

                    // Entries whose value is not an object, for example null or a string, are left
                    // as they are.
                    if (kvpGuid.Value is not JsonObject guidJsonObject)
                    {
                        continue;
                    }

                    // System apps are always forced to "system", whatever defaultChannel is. Every
                    // other app with a valid key gets defaultChannel.
                    string expectationValue = IsSystemApp(parsedGuid) ? Constants.SystemUpdateChannel : defaultChannel;

                    if ((string?)guidJsonObject[cPrefsAppPropChannel] != expectationValue)
                    {
                        guidJsonObject[cPrefsAppPropChannel] = expectationValue;

                        modified = true;
                    }
                    else
                    {
                        continue;
                    }
                }

                // "IMPORTANT": Lines below are making the Update Apps from System always be present on the prefs.json file
                // One tricky part is that it is expected for the Updater.exe that when it runs first time (when
                // it says "hey this is the first time i am running, i will create the prefs.json), it creates
                // those missing entries. However, when it is not a first run (like this case), by some reason
                // the Updater.exe will not add those missing entries. So, we are doing it here to await for 
                // Brimeto fix their bug. 
                // NOTE: Look with careful this system app Guids. It looks like Brimeto has added and removed 
                // apps from the list. Probably it will has add and remove more apps on the future, so, I am not
                // sure if this behaviour will continue. It is important to do a gentle look if this really work.
                foreach (var systemAppGuid in Constants.SystemAppsIds)
                {
                    var keyValue = systemAppGuid.ToString("B");
                    if (!appsJsonObject.ContainsKey(keyValue))
                    {
                        appsJsonObject[keyValue] = new JsonObject
                        {
                            [cPrefsAppPropChannel] = Constants.SystemUpdateChannel
                        };

                        modified = true;
                    }
                }

                if (modified)
                {
                    var jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };

                    WriteToFile(jDoc.ToJsonString(jsonSerializerOptions), filePath);
                }
            }
            catch (JsonException ex)
            {
                Log.Instance.Error(typeof(Methods), "Failed to parse JSON in [" + filePath + "]: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(typeof(Methods), "Error accessing or processing file [" + filePath + "]: " + ex.Message);
            }
        }

        public static void SetEulaRequired(bool value)
        {
            var filePath = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);
            if (!File.Exists(filePath))
            {
                Log.Instance.Warning(typeof(Methods), "File [" + filePath + "] doesn't exist");

                return;
            }

            bool modified = false;

            try
            {
                var jDoc = JsonNode.Parse(File.ReadAllText(filePath));

                if (jDoc is JsonObject rootJsonObject)
                {
                    // A property that is present but holds JSON null is treated as absent and
                    // overwritten. If it holds a non-boolean, GetValue throws, the exception is
                    // logged below, and nothing is written.
                    if (rootJsonObject.TryGetPropertyValue(cPrefsEulaRequired, out var eulaRequired) && eulaRequired != null)
                    {
                        if (eulaRequired.GetValue<bool>() == value)
                        {
                            return;
                        }
                    }

                    // This both adds the key when it is missing and changes it when it differs.
                    rootJsonObject[cPrefsEulaRequired] = value;

                    modified = true;
                }
                else
                {
                    Log.Instance.Warning(typeof(Methods), "JSON root in [" + filePath + "] is not a valid object.");
                    return;
                }

                if (modified)
                {
                    var jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };
                    WriteToFile(jDoc.ToJsonString(jsonSerializerOptions), filePath);
                }
            }
            catch (JsonException ex)
            {
                Log.Instance.Error(typeof(Methods), "Failed to parse JSON in [" + filePath + "]: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(typeof(Methods), "Error reading file [" + filePath + "]: " + ex.Message);
            }
        }


        /// <summary>
        /// Gets the current value of the "eula_required" setting from the 'prefs.json' file.
        /// </summary>
        /// <remarks>
        /// This method reads the JSON file to retrieve the boolean value of the "eula_required" key.
        /// If the file doesn't exist, <c>false</c> is returned.
        /// </remarks>
        /// <returns>
        /// The value of "eula_required" from the JSON file if found and successfully parsed; 
        /// otherwise, <c>true</c> as a default fallback.
        /// </returns>
        public static bool GetEulaRequired()
        {
            var filePath = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);

            // A missing file yields false, but a missing key, a non-object root or any read or
            // parse error yields true. Callers get different defaults for "no file" and "bad
            // file".
            if (!File.Exists(filePath))
            {
                Log.Instance.Warning(typeof(Methods), "File [" + filePath + "] doesn't exist");

                return false;
            }

            try
            {
                var jsonFile = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;

                // If the value is not a JSON boolean, GetValue throws, and the general catch below
                // turns that into the default true.
                if (jsonFile?.TryGetPropertyValue(cPrefsEulaRequired, out var eulaRequired) == true
                    && eulaRequired != null)
                {
                    return eulaRequired.GetValue<bool>();
                }
            }
            catch (JsonException ex)
            {
                Log.Instance.Error(typeof(Methods), "Failed to parse JSON in [" + filePath + "]: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(typeof(Methods), "Error reading file [" + filePath + "]: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Removes from the app's entry in the "apps" dictionary of prefs.json
        /// every property except the update channel.
        /// </summary>
        /// <param name="id">The Guid of the app to clean.</param>
        public static void ClearOrphanAppPropsFromPrefs(Guid id)
        {
            var filePath = Path.Combine(Constants.BrimetoUpdaterDir, Constants.PrefsFileName);

            if (!File.Exists(filePath))
            {
                Log.Instance.Warning(typeof(Methods), "prefs.json not found.");
                return;
            }

            try
            {
                var node = JsonNode.Parse(File.ReadAllText(filePath));

                // A missing "updateclientdata" or "apps" level, or a null root, yields null here,
                // and the method returns without writing.
                var appsNode = node?[cPrefsUpdateClientData]?[cPrefsApps];

                if (appsNode is not JsonObject appsObj)
                    return;

                // The "B" format gives the braced, hyphenated form, and lowering keeps it in the
                // same case as the keys written by the setters here. The JsonObject lookup is
                // case-sensitive.
                var idString = id.ToString("B").ToLowerInvariant();

                // Safely check if property exists
                if (!appsObj.TryGetPropertyValue(idString, out JsonNode? guidNode) || guidNode is not JsonObject guidObj)
                    return ;
                
                // Collect all properties of the app entry except the update channel
                var guidKeysToRemove = guidObj
                    .Select(prop => prop.Key)
                    .Where(key => key != cPrefsAppPropChannel)
                    .ToList();

                // Apply modifications if needed
                if (guidKeysToRemove.Count > 0)
                {
                    foreach (var guid in guidKeysToRemove)
                    {
                        guidObj.Remove(guid);
                    }

                    // An entry that already holds only "ap", or nothing at all, leaves the file
                    // untouched.
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    WriteToFile(node!.ToJsonString(options), filePath);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Warning(typeof(Methods), "Failed to parse or update prefs.json: " + ex.Message);
            }
        }

    }
}
