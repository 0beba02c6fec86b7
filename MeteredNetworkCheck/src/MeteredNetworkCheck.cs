using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace MeteredNetworkCheck
{
    public sealed class MeteredNetworkCheck
    {

        // WinGet will set Metered Connection if validation returns 1835954030 exit code
        const int _meteredNetworkOnExitCode = 1835954030;

        static void Main()
        {
            Trace.WriteLine($"Metered Network Check");

            Trace.WriteLine($"Exit code [{_meteredNetworkOnExitCode}] for Metered Network enabled");
            // The exit code is changed only when metered; otherwise it keeps its default of 0.
            if (IsOnMeteredNetwork())
            {
                // set exit code to WinGet Metered Connection detection code
                Environment.ExitCode = _meteredNetworkOnExitCode;
            }

            Trace.WriteLine($"Exited with [{Environment.ExitCode}]");
        }
       


        public static bool IsOnMeteredNetwork()
        {
            string path = null;

            try
            {
                // Define the resource name for the PowerShell script
                string resourceName = "MeteredNetworkCheck.metered.ps1";

                // Read the embedded PowerShell script
                string psScript = null;

                using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        psScript = reader.ReadToEnd();
                    }
                }

                // Save the script to a temporary file
                path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ps1");
                // The script is written to a randomly named file so that concurrent runs never
                // share one path.
                File.WriteAllText(path, psScript);

                // Configure the process to run the PowerShell script
                string arguments = $"-ExecutionPolicy Bypass -File \"{path}\"";
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", arguments);
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;

                using (Process process = new Process())
                {
                    process.StartInfo = psi;
                    process.Start();

                    // Read output and wait for completion
                    // Standard error is read in the background while standard output is read to
                    // the end, so a script that writes a lot to standard error cannot stall both
                    // processes.
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Check exit code
                    if (0 == process.ExitCode && "True" == output.TrimEnd())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return false;
            }
            finally
            {
                // File.Exists returns false for a null path, so this is skipped when the failure
                // happened before the temp file name was set.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
