using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Tests;

/// <summary>The update server stand-in on a free loopback port, serving a copy of a data file.</summary>
public sealed class UpdateServer : IDisposable
{
    private readonly Process _process;

    public UpdateServer(string dataFile)
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the server process
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Machine.Programs, "UpdateServer.dll")}\" {Address} \"{dataFile}\"")
        {
            RedirectStandardOutput = true
        })!;
        // Waiting for the first output line keeps tests from calling the server before it listens.
        // If the process exits first, ReadLine returns null and the constructor throws.
        if (_process.StandardOutput.ReadLine()?.StartsWith("listening on") != true)
        {
            throw new InvalidOperationException("The update server stand-in did not start");
        }
    }

    public string Address { get; }

    /// <summary>
    /// A new dictionary is built on each get, so a caller's changes never reach other callers.
    /// </summary>
    public Dictionary<string, string> Environment => new() { [CalbeTor.Constants.UpdateServerVariable] = Address };

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
