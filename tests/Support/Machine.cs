using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Tests;

/// <summary>Tests that share the current directory, the stand-in machine or a program's mutex.</summary>
[CollectionDefinition(nameof(Machine), DisableParallelization = true)]
public sealed class MachineCollection
{
}

/// <summary>
/// A working directory of its own that is one Windows machine to the stand-ins: their state lies
/// in its "windows" folder, and the code's "C:\Program Files..." paths are relative to it.
/// </summary>
public sealed class Machine : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Programs = AppContext.BaseDirectory;
    public static readonly string PowerShell = Path.Combine(Repo, "stubs", "powershell", "powershell.exe");
    public static readonly string AppId = "{5C3E6A47-2D0B-4C1E-9F1A-2B7D4E8A9C11}";
    public const string UpdateKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Brimeto\Update";

    private readonly string _previousDirectory = Environment.CurrentDirectory;

    public Machine(bool example = false)
    {
        Dir = Path.Combine(Path.GetTempPath(), "brimeto-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        // The records live in CommonApplicationData, which every machine here shares.
        Directory.CreateDirectory(CalbeTor.Constants.McsUpdateViewerCommonAppDataDir);
        foreach (string record in new[] { "pending_toast.txt", "notifications_record.json", CalbeTor.Constants.UpdateVersionTempRecordFile })
        {
            File.Delete(ProgramData(record));
        }
        if (example)
        {
            Run("bash", $"\"{Path.Combine(Repo, "stubs", "example.sh")}\" \"{Dir}\"");
        }
    }

    public string Dir { get; }

    /// <summary>The viewer's install folder as the code names it, relative to the machine.</summary>
    public string ViewerDir => Path.Combine(Dir, CalbeTor.Constants.QuavaViaDir);

    public string UpdaterDir => Path.Combine(Dir, CalbeTor.Constants.BrimetoUpdaterDir);

    public string this[string relative] => Path.Combine(Dir, relative);

    /// <summary>Makes this machine the current directory, for code run inside the test process.</summary>
    public Machine Enter()
    {
        Environment.CurrentDirectory = Dir;
        return this;
    }

    public void Write(string relative, string text)
    {
        string path = this[relative];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public string Read(string relative) => File.Exists(this[relative]) ? File.ReadAllText(this[relative]) : "";

    public void WriteRegistry(object keys) => Write("windows/registry.json", JsonSerializer.Serialize(keys));

    public void WritePrefs(object prefs) => Write(Path.Combine(UpdaterDir, "prefs.json"), JsonSerializer.Serialize(prefs));

    public string EventLog(string log) => Read($"windows/eventlog/{log}.log");

    public static string ProgramData(string name) => Path.Combine(CalbeTor.Constants.McsUpdateViewerCommonAppDataDir, name);

    /// <summary>What the programs append to their shared log file while the action runs.</summary>
    public static string LogOf(Action action)
    {
        FileInfo? Newest() => new DirectoryInfo(CalbeTor.Constants.McsUpdateViewerLogDir).GetFiles("QuavaVia*").MaxBy(f => f.LastWriteTime);
        Directory.CreateDirectory(CalbeTor.Constants.McsUpdateViewerLogDir);
        long before = Newest()?.Length ?? 0;
        action();
        using var stream = new FileStream(Newest()!.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(Math.Min(before, stream.Length), SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Runs one of the built programs in this machine, with stubs/powershell first on PATH.</summary>
    public (int ExitCode, string Output) RunProgram(string name, string arguments, IDictionary<string, string>? environment = null)
        => Run("dotnet", $"\"{Path.Combine(Programs, name + ".dll")}\" {arguments}", environment);

    public (int ExitCode, string Output) Run(string fileName, string arguments, IDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = Dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.Environment["PATH"] = Path.Combine(Repo, "stubs", "powershell") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var variable in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[variable.Key] = variable.Value;
        }

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), $"{fileName} {arguments} did not end");
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        try
        {
            Directory.Delete(Dir, true);
        }
        catch (IOException)
        {
            // A program the test started may still be writing; the folder is under the temp path.
        }
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "BrimetoUpdate.slnx")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}
