// Stands in for WMI (System.Management). Win32_ComputerSystem has one object whose SystemFamily is
// the machine's SMBIOS family (/sys/class/dmi/id/product_family, none when that is unreadable).
// RegistryTreeChangeEvent queries watch the stand-in registry (windows/registry.json): the subtree
// named by Hive and RootPath is polled, and EventArrived is raised when its content changes.
using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management;

public class ManagementObject
{
    private readonly Dictionary<string, object> _properties;

    internal ManagementObject(Dictionary<string, object> properties) => _properties = properties;

    public object this[string propertyName] => _properties[propertyName];
}

public class ManagementObjectCollection : IEnumerable
{
    private readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();
}

public class ManagementObjectSearcher : IDisposable
{
    private const string c_ProductFamilyFile = "/sys/class/dmi/id/product_family";

    private readonly string _query;

    /// <summary>The scope is always the local root\CIMV2.</summary>
    public ManagementObjectSearcher(string scope, string queryString) => _query = queryString;

    public ManagementObjectCollection Get()
    {
        List<ManagementObject> objects = [];

        if (Regex.IsMatch(_query, @"\bFROM\s+Win32_ComputerSystem\b", RegexOptions.IgnoreCase))
        {
            try
            {
                objects.Add(new ManagementObject(new() { ["SystemFamily"] = File.ReadAllText(c_ProductFamilyFile).Trim() }));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        return new ManagementObjectCollection(objects);
    }

    public void Dispose()
    {
    }
}

public class EventArrivedEventArgs : EventArgs
{
}

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

public class ManagementEventWatcher : IDisposable
{
    private static readonly TimeSpan s_pollInterval = TimeSpan.FromMilliseconds(200);

    // The watched key's path in the stand-in registry, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\...".
    private readonly string _path;
    private readonly object _lock = new();
    private Timer _timer;
    private string _snapshot;

    /// <summary>Takes "SELECT * FROM RegistryTreeChangeEvent WHERE Hive='...' AND RootPath='...'".</summary>
    public ManagementEventWatcher(string query)
    {
        // WQL string literals escape a backslash with a backslash.
        string Literal(string property) => Regex.Replace(
            Regex.Match(query, property + @"\s*=\s*'((?:[^'\\]|\\.)*)'", RegexOptions.IgnoreCase).Groups[1].Value,
            @"\\(.)", "$1");

        _path = RegistryData.Normalize(Literal("Hive") + "\\" + Literal("RootPath"));
    }

    public event EventArrivedEventHandler EventArrived;

    public void Start()
    {
        lock (_lock)
        {
            if (_timer == null)
            {
                _snapshot = Snapshot();
                _timer = new Timer(_ => Poll(), null, s_pollInterval, Timeout.InfiniteTimeSpan);
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Dispose() => Stop();

    private string Snapshot() => RegistryStore.Read(data => data.Snapshot(_path));

    private void Poll()
    {
        string current;

        try
        {
            current = Snapshot();
        }
        catch (Exception)
        {
            // The file may be mid-edit by hand; look again next time.
            current = null;
        }

        bool changed;

        lock (_lock)
        {
            if (_timer == null)
            {
                return;
            }

            changed = current != null && current != _snapshot;
            _snapshot = current ?? _snapshot;
        }

        if (changed)
        {
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }

        lock (_lock)
        {
            _timer?.Change(s_pollInterval, Timeout.InfiniteTimeSpan);
        }
    }
}
