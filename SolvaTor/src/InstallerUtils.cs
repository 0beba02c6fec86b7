using System.Diagnostics;
using System.Text;
using CalbeTor;

namespace SolvaTor
{
    public static class InstallerUtils
    {
        public const string SolvaTorSource = "SolvaTorSource";
        public const string _solvaTorLog = "SolvaTorLog";

        public static void GeneralInstall()
        {
            InstallAppxPackages(
                Path.Combine(Constants.QuavaViaDir, Constants.BrimetoUpdateSettings, "BrimetoUpdateSettingsLauncher.msix"),
                GetBrimetoUpdateSettingsDependencies());
        }

        public static void Remove(string package)
        {
            RemoveAppxPackages(package);
        }

        private static string[] GetBrimetoUpdateSettingsDependencies()
        {
            string dependenciesDir = Path.Combine(
                Constants.QuavaViaDir,
                Constants.BrimetoUpdateSettings,
                Path.Combine("Dependencies", "x64")
            );

            // Returns null rather than an empty array when the directory is absent. Callers must
            // check for null.
            if (Directory.Exists(dependenciesDir))
                return [.. Directory.EnumerateFiles(dependenciesDir, "*.appx")];

            return null;
        }

        private static void InstallAppxPackages(string packagePath, string[] dependencies)
        {
            // Failures are only logged and never rethrown, so the caller cannot tell whether
            // provisioning succeeded.
            try
            {
                LogEvent("Bypassing ImageState check. Provisioning AppX globally for the SYSTEM account.");
                AddProvisionedAppxPackage(packagePath, dependencies);
            }
            catch (Exception e)
            {
                LogEvent(EventLogEntryType.Error, e.ToString());
            }
        }
        
        private static void AddProvisionedAppxPackage(string packagePath, string[] dependencies)
        {
            // Surrounding quotes are trimmed first so a path that arrives already quoted is not
            // quoted twice by QuotePs.
            string cleanPackagePath = packagePath.Trim(['\"', '\'']);
            string depArgs = "";
            string psCommand;

            // A null or empty dependency list drops the -DependencyPackagePath switch entirely.
            // This happens when GetBrimetoUpdateSettingsDependencies finds no directory.
            if (dependencies != null && dependencies.Length > 0)
            {
                IEnumerable<string> quotedDeps = dependencies.Select(
                    dependency => QuotePs(dependency.Trim(['\"', '\''])));
                // Dependencies form one comma-separated PowerShell array, e.g. 'a.appx', 'b.appx'.
                depArgs = "-DependencyPackagePath " + string.Join(", ", quotedDeps);
            }

            // When depArgs is empty this leaves a double space, which PowerShell ignores.
            psCommand = $"Add-AppxProvisionedPackage -Online -PackagePath {QuotePs(cleanPackagePath)} {depArgs} -SkipLicense";
            LogEvent("Running PowerShell: " + psCommand);
            RunPsCommand(psCommand);
        }

        private static void RemoveAppxPackages(string packagePathOrName)
        {
            string cleanPath = packagePathOrName.Trim(['\"', '\'']);
            string quotedPath = QuotePs(cleanPath);
            // Removes the package for every existing user and also its provisioned copy, so new
            // accounts do not get it either. SilentlyContinue keeps a package that is not present
            // from raising an error.
            string psCommand = $@"
        Get-AppxPackage -Name {quotedPath} -AllUsers | Remove-AppxPackage -AllUsers -ErrorAction SilentlyContinue;
        Get-AppxProvisionedPackage -Online | Where-Object {{ $_.DisplayName -eq {quotedPath} }} | Remove-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue";

            LogEvent("Running PowerShell Uninstall Script for: " + cleanPath);
            RunPsCommand(psCommand);
        }

        /// <summary>
        /// Wraps a value in single quotes so PowerShell takes it literally, with no variable
        /// expansion. PowerShell also treats the curly quote characters as single quotes, so each
        /// of them is doubled as well. For example, O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string QuotePs(string value)
        {
            return "'" + value
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B") + "'";
        }

        public static int RunPsCommand(string command)
        {
            string tempScriptPath = null;
            int exitCode = -1;

            try
            {
                // The command goes into a .ps1 file and runs with -File. This keeps multi-line
                // scripts and their quotes away from command-line escaping.
                tempScriptPath = Path.Combine(Path.GetTempPath(), 
                    Path.ChangeExtension(Path.GetRandomFileName(), ".ps1"));
                File.WriteAllText(tempScriptPath, command);

                string psArgs = $"-NoProfile -ExecutionPolicy Bypass -File \"{tempScriptPath}\"";
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", psArgs)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                LogEvent($"Running cmd [{command}]{Environment.NewLine}with ps args [{psArgs}]");

                using (Process process = new Process())
                {
                    process.StartInfo = psi;
                    StringBuilder outputBuilder = new StringBuilder();
                    StringBuilder errorBuilder = new StringBuilder();

                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (args.Data != null)
                        {
                            outputBuilder.AppendLine(args.Data);
                        }
                    };
                    process.ErrorDataReceived += (sender, args) =>
                    {
                        if (args.Data != null)
                        {
                            errorBuilder.AppendLine(args.Data);
                        }
                    };

                    process.Start();
                    // Both streams are read asynchronously before WaitForExit. A full stdout or
                    // stderr pipe would otherwise block the child while this process waits on it.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    // exitCode stays -1 when the process could not be started or an exception
                    // occurred first.
                    exitCode = process.ExitCode;

                    string output = outputBuilder.ToString().Trim();
                    if (!string.IsNullOrEmpty(output))
                    {
                        LogEvent("PowerShell Output:" + Environment.NewLine + output);
                    }

                    string error = errorBuilder.ToString().Trim();
                    if (!string.IsNullOrEmpty(error))
                    {
                        LogEvent(EventLogEntryType.Error, "PowerShell Error:" + Environment.NewLine + error);
                    }                    
                }
            }
            catch (Exception ex)
            {
                LogEvent(EventLogEntryType.Error, ex.ToString());
            }
            finally
            {
                // tempScriptPath is still null if the failure came before it was set. File.Exists
                // returns false for null, so Delete is skipped.
                if (File.Exists(tempScriptPath))
                {
                    File.Delete(tempScriptPath);
                }
            }
            
            LogEvent($"RunPsCommand exited with code [{exitCode}]");
            return exitCode;
        }

        public static void LogEvent(string message)
        {
            LogEvent(EventLogEntryType.Information, message);
        }

        /// <summary>
        /// The SolvaTorSource source must already be registered, which Main does first. Every call
        /// opens and disposes its own EventLog.
        /// </summary>
        public static void LogEvent(EventLogEntryType eventType, string message)
        {
            using (var eventLog = new EventLog {Source = SolvaTorSource})
            {
                eventLog.WriteEntry(message, eventType);
            }
        }
    }
}
