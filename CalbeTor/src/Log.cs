/*
 * Appends timestamped, level-tagged lines to rolling log files through one lazily created
 * instance. The constructor resumes the most recently written "QuavaVia*" file or starts a new
 * one. Public level methods format under a lock and pass the text to the raw writer, which rotates
 * files at the size limit and ignores IO errors.
 */
using System.Diagnostics;

namespace CalbeTor;

public sealed class Log
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the constructor once, even if threads race on first
    /// access.
    /// </summary>
    public static Log Instance => lazyInstance.Value;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, checked before each write, so a file can pass it by one
    /// line.
    /// </summary>
    private readonly long MaxLogFileSize = 10 * 1024 * 1024; // 10MB
    private readonly string logPath;
    private string logFile;
    private readonly object syncLock = new();

    private Log()
    {
        logPath = Constants.McsUpdateViewerLogDir;

        if (!Directory.Exists(logPath))
        {
            Directory.CreateDirectory(logPath);
        }

        DirectoryInfo logFolder = new(logPath);
        // Picks by last write time; if the resumed file is already over the limit, the next write
        // rotates it.
        FileInfo? latest = logFolder.GetFiles("QuavaVia*")
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();

        if (latest != null)
        {
            logFile = latest.Name;
        }
        else
        {
            CreateNewLogFile();
        }
    }

    public void Info(string message)
    {
        WriteLine(LogLevel.INFO, message);
    }
    public void Info(Type type, string message)
    {
        WriteLine(LogLevel.INFO, message, type);
    }

    /// <summary>
    /// Calls are removed where DEBUG is undefined, and their arguments are not evaluated either.
    /// </summary>
    [Conditional("DEBUG")]
    public void Debug(string message)
    {
        WriteLine(LogLevel.DEBUG, message);
    }

    [Conditional("DEBUG")]
    public void Debug(Type type, string message)
    {
        WriteLine(LogLevel.DEBUG, message, type);
    }

    public void Warning(string message)
    {
        WriteLine(LogLevel.WARNING, message);
    }
    public void Warning(Type type, string message)
    {
        WriteLine(LogLevel.WARNING, message, type);
    }

    public void Error(string message)
    {
        WriteLine(LogLevel.ERROR, message);
    }
    public void Error(Type type, string message)
    {
        WriteLine(LogLevel.ERROR, message, type);
    }

    public void Error(string message, Exception exception)
    {
        WriteLine(LogLevel.ERROR, $"{message}{Environment.NewLine}{exception}");
    }
    public void Error(Type type, string message, Exception exception)
    {
        WriteLine(LogLevel.ERROR, $"{message}{Environment.NewLine}{exception}", type);
    }

    private void CreateNewLogFile()
    {
        DateTime now = DateTime.Now;

        logFile = $"QuavaVia_{now:yyyy_MM_dd_HH_mm_ss_fff}.log";
        string dateHeader = $"{Constants.LogHashes}{Environment.NewLine}" +
                            $"Starting new log file on {now:dd/MM/yyyy} at {now:HH:mm:ss}{Environment.NewLine}" +
                            $"{Constants.LogHashes}";

        // Uses the unlocked writer: during construction there is no other access, and during
        // rotation the caller already holds syncLock.
        WriteLine(dateHeader);
    }

    private void WriteLine(LogLevel level, string message, Type? type = null)
    {
        lock (syncLock)
        {
            // For example, type Foo in namespace Bar gives "[Bar][Foo]".
            string prefix = type != null ? $"[{type.Namespace}][{type.Name}]" : "";
            string formatted = $"[{DateTime.Now:yyyy/MM/dd HH:mm:ss:fff}][{level}]{prefix} {message}";

            WriteLine(formatted);
        }
    }

    private void WriteLine(string formatted)
    {
        try
        {
            string fullPath = Path.Combine(logPath, logFile);

            if (File.Exists(fullPath) && new FileInfo(fullPath).Length >= MaxLogFileSize)
            {
                string header = $"{Environment.NewLine}" +
                                $"{Constants.LogHashes}{Environment.NewLine}" +
                                $"Ending log file on {DateTime.Now:dd/MM/yyyy} at {DateTime.Now:HH:mm:ss}{Environment.NewLine}" +
                                $"{Constants.LogHashes}";
                File.AppendAllText(fullPath, header + Environment.NewLine);

                // The nested header write sees no file at the new name, so it creates the file and
                // doesn't rotate again.
                CreateNewLogFile();

                // Recomputed so the pending line lands in the new file.
                fullPath = Path.Combine(logPath, logFile);
            }

            File.AppendAllText(fullPath, formatted + Environment.NewLine);
        }
        catch (Exception)
        {
            // We dont actually want to log or do anything more here so just ignore
        }
    }

    /// <summary>
    /// Names are printed as-is in each line, so renaming one changes the log text.
    /// </summary>
    private enum LogLevel
    {
        INFO,
        DEBUG,
        WARNING,
        ERROR
    }

    private static readonly Lazy<Log> lazyInstance = new(() => new Log());
}
