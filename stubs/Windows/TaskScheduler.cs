// Stands in for the Windows Task Scheduler (Microsoft.Win32.TaskScheduler). Each registered task is
// kept as windows/tasks/<name>.json: its description, triggers, actions, settings and principal.
// Nothing fires the triggers; Task.Run starts the task's programs at once.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows;

namespace Microsoft.Win32.TaskScheduler;

public enum TaskLogonType
{
    InteractiveToken = 3,
    Group = 4,
    ServiceAccount = 5
}

public enum TaskRunLevel
{
    LUA = 0,
    Highest = 1
}

public sealed class TaskService : IDisposable
{
    public static TaskService Instance { get; } = new();

    public TaskFolder RootFolder { get; } = new();

    /// <summary>Null when no task has that name (names are case-insensitive).</summary>
    public Task FindTask(string name, bool searchAllFolders = true)
        => TaskFolder.FileOf(name) is string file ? new Task(file) : null;

    public TaskDefinition NewTask() => new();

    public void Dispose()
    {
    }
}

public sealed class TaskFolder
{
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static string Folder => Path.Combine(WindowsState.Root, "tasks");

    internal TaskFolder()
    {
    }

    /// <summary>Creates the task, or replaces the definition of one with that name.</summary>
    public Task RegisterTaskDefinition(string path, TaskDefinition definition)
    {
        Directory.CreateDirectory(Folder);
        string file = FileOf(path) ?? Path.Combine(Folder, path + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(definition, JsonOptions));
        return new Task(file);
    }

    public void DeleteTask(string name, bool exceptionOnNotExists = true)
    {
        if (FileOf(name) is string file)
        {
            File.Delete(file);
        }
        else if (exceptionOnNotExists)
        {
            throw new FileNotFoundException("The system cannot find the file specified.", name);
        }
    }

    internal static string FileOf(string name)
        => Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder, "*.json")
                .FirstOrDefault(file => Path.GetFileNameWithoutExtension(file).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;
}

public sealed class Task
{
    private readonly string _file;

    internal Task(string file) => _file = file;

    /// <summary>
    /// Starts each ExecAction's program with its arguments, relative to the current directory, and
    /// does not wait for it. A program that cannot be started throws.
    /// </summary>
    public void Run()
    {
        TaskDefinition definition = JsonSerializer.Deserialize<TaskDefinition>(File.ReadAllText(_file), TaskFolder.JsonOptions);

        foreach (ExecAction action in definition.Actions.OfType<ExecAction>())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = action.Path,
                Arguments = action.Arguments ?? "",
                UseShellExecute = false
            })?.Dispose();
        }
    }
}

public sealed class TaskDefinition
{
    [JsonConstructor]
    internal TaskDefinition()
    {
    }

    public TaskRegistrationInfo RegistrationInfo { get; init; } = new();

    public List<Trigger> Triggers { get; init; } = [];

    public List<Action> Actions { get; init; } = [];

    public TaskSettings Settings { get; init; } = new();

    public TaskPrincipal Principal { get; init; } = new();
}

public sealed class TaskRegistrationInfo
{
    public string Description { get; set; }
}

public sealed class TaskSettings
{
    public bool DisallowStartIfOnBatteries { get; set; } = true;

    public bool StartWhenAvailable { get; set; }

    public bool StopIfGoingOnBatteries { get; set; } = true;
}

public sealed class TaskPrincipal
{
    public string UserId { get; set; }

    public string GroupId { get; set; }

    public TaskLogonType LogonType { get; set; } = TaskLogonType.InteractiveToken;

    public TaskRunLevel RunLevel { get; set; } = TaskRunLevel.LUA;
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(TimeTrigger), "Time")]
[JsonDerivedType(typeof(EventTrigger), "Event")]
public abstract class Trigger
{
}

public sealed class TimeTrigger : Trigger
{
    public RepetitionPattern Repetition { get; init; } = new();
}

public sealed class RepetitionPattern
{
    public TimeSpan Interval { get; set; }
}

/// <summary>Fires when an entry with the event id is written to the log by the source.</summary>
public sealed class EventTrigger(string log, string source, int? eventId) : Trigger
{
    public string Log { get; } = log;

    public string Source { get; } = source;

    public int? EventId { get; } = eventId;
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(ExecAction), "Exec")]
public abstract class Action
{
}

public sealed class ExecAction(string path, string arguments) : Action
{
    public string Path { get; } = path;

    public string Arguments { get; } = arguments;
}
