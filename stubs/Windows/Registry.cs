// Stands in for the Windows registry (Microsoft.Win32.RegistryKey and its enums). State: the file
// windows/registry.json under the current directory, one JSON object whose members are keys by full
// path ("HKEY_LOCAL_MACHINE\\SOFTWARE\\...") and whose values are objects of values: a JSON string
// is REG_SZ, an integer is REG_DWORD. A key exists when it or a key under it is listed.
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows;

namespace Microsoft.Win32;

public enum RegistryHive
{
    LocalMachine = unchecked((int)0x80000002)
}

public enum RegistryView
{
    Registry64 = 0x100,
    Registry32 = 0x200
}

public enum RegistryValueKind
{
    String = 1,
    DWord = 4
}

public enum RegistryKeyPermissionCheck
{
    Default = 0,
    ReadSubTree = 1,
    ReadWriteSubTree = 2
}

public sealed class RegistryKey : IDisposable
{
    private const string c_LocalMachine = "HKEY_LOCAL_MACHINE";

    // Where the key is kept in registry.json: Name after the 32-bit view's redirection.
    private readonly string _path;
    private readonly bool _writable;
    private bool _disposed;

    private RegistryKey(string path, string name, RegistryView view, bool writable)
    {
        _path = path;
        Name = name;
        View = view;
        _writable = writable;
    }

    /// <summary>The full path as the caller spelled it, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\Brimeto".</summary>
    public string Name { get; }

    public RegistryView View { get; }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        => new(c_LocalMachine, c_LocalMachine, view, true);

    /// <summary>Null when the key does not exist. Only ReadWriteSubTree opens it for writing.</summary>
    public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck = RegistryKeyPermissionCheck.ReadSubTree)
    {
        Check(false);
        string path = SubPath(name);
        return RegistryStore.Read(data => data.Exists(path))
            ? new RegistryKey(path, RegistryData.Normalize(Name + "\\" + name), View,
                permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree)
            : null;
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        Check(true);
        string path = SubPath(subkey);
        RegistryStore.Write(data =>
        {
            if (data.Exists(path))
            {
                return false;
            }

            data.Ensure(path);
            return true;
        });
        return new RegistryKey(path, RegistryData.Normalize(Name + "\\" + subkey), View, true);
    }

    public string[] GetSubKeyNames()
    {
        Check(false);
        return RegistryStore.Read(data => data.SubKeyNames(_path));
    }

    public string[] GetValueNames()
    {
        Check(false);
        return RegistryStore.Read(data => data.Values(_path)?.Keys.ToArray() ?? []);
    }

    /// <summary>An int for REG_DWORD, a string for REG_SZ, null when the value is missing.</summary>
    public object GetValue(string name)
    {
        Check(false);
        return RegistryStore.Read(data => data.Values(_path)?.GetValueOrDefault(name ?? ""));
    }

    public RegistryValueKind GetValueKind(string name)
        => GetValue(name) switch
        {
            int => RegistryValueKind.DWord,
            string => RegistryValueKind.String,
            _ => throw new IOException("The system cannot find the file specified.")
        };

    /// <summary>An int is stored as REG_DWORD; anything else as REG_SZ of its text, as Windows does.</summary>
    public void SetValue(string name, object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Check(true);
        object stored = value is int number ? number : value.ToString();
        RegistryStore.Write(data =>
        {
            if (!data.Exists(_path))
            {
                throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
            }

            data.Ensure(_path)[name ?? ""] = stored;
            return true;
        });
    }

    public void DeleteValue(string name)
    {
        Check(true);
        RegistryStore.Write(data => data.Values(_path)?.Remove(name ?? "") == true
            ? true
            : throw new ArgumentException("No value exists with that name."));
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        Check(true);
        string path = SubPath(subkey);
        RegistryStore.Write(data =>
        {
            if (!data.Exists(path))
            {
                return throwOnMissingSubKey
                    ? throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.")
                    : false;
            }

            data.DeleteTree(path);
            return true;
        });
    }

    public override string ToString() => Name;

    public void Dispose() => _disposed = true;

    private void Check(bool write)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (write && !_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
    }

    /// <summary>
    /// The stored path of a subkey. Repeated backslashes count as one, and the 32-bit view sees
    /// HKLM\SOFTWARE\WOW6432Node as HKLM\SOFTWARE (a path naming WOW6432Node already is left alone).
    /// </summary>
    private string SubPath(string name)
    {
        string[] parts = RegistryData.Normalize(_path + "\\" + name).Split('\\');

        if (View == RegistryView.Registry32 && parts.Length >= 2 && parts[1].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
            && (parts.Length == 2 || !parts[2].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
        {
            parts = [.. parts[..2], "WOW6432Node", .. parts[2..]];
        }

        return string.Join('\\', parts);
    }
}

/// <summary>The contents of registry.json: values by key path, both looked up case-insensitively.</summary>
internal sealed class RegistryData
{
    private static readonly StringComparison s_ignoreCase = StringComparison.OrdinalIgnoreCase;

    private readonly Dictionary<string, Dictionary<string, object>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public static string Normalize(string path) => string.Join('\\', path.Split('\\', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>A hive's root always exists; any other key when it or a key under it is listed.</summary>
    public bool Exists(string path)
        => !path.Contains('\\') || _keys.Keys.Any(key => InTree(key, path));

    public Dictionary<string, object> Values(string path) => _keys.GetValueOrDefault(path);

    /// <summary>Lists the key (keeping the case already stored for its parents) and returns its values.</summary>
    public Dictionary<string, object> Ensure(string path)
    {
        if (!_keys.TryGetValue(path, out Dictionary<string, object> values))
        {
            values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _keys.Add(StoredCase(path), values);
        }

        return values;
    }

    public string[] SubKeyNames(string path)
    {
        string prefix = path + "\\";
        return _keys.Keys.Where(key => key.StartsWith(prefix, s_ignoreCase))
            .Select(key => key[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Removes the key and everything under it; its parent stays, as in Windows.</summary>
    public void DeleteTree(string path)
    {
        string parent = StoredCase(path[..path.LastIndexOf('\\')]);

        foreach (string key in _keys.Keys.Where(key => InTree(key, path)).ToList())
        {
            _keys.Remove(key);
        }

        if (!Exists(parent))
        {
            Ensure(parent);
        }
    }

    /// <summary>The key and everything under it as JSON text, to tell whether a subtree changed.</summary>
    public string Snapshot(string path)
        => ToJson(_keys.Where(pair => InTree(pair.Key, path)));

    public string ToJson() => ToJson(_keys);

    public static RegistryData Parse(string text)
    {
        RegistryData data = new();

        if (string.IsNullOrWhiteSpace(text))
        {
            return data;
        }

        using JsonDocument document = JsonDocument.Parse(text,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        foreach (JsonProperty key in document.RootElement.EnumerateObject())
        {
            Dictionary<string, object> values = data.Ensure(Normalize(key.Name));

            foreach (JsonProperty value in key.Value.EnumerateObject())
            {
                values[value.Name] = value.Value switch
                {
                    { ValueKind: JsonValueKind.Number } number when number.TryGetInt32(out int dword) => dword,
                    { ValueKind: JsonValueKind.Number } number when number.TryGetUInt32(out uint udword) => unchecked((int)udword),
                    { ValueKind: JsonValueKind.String } str => str.GetString(),
                    var other => other.GetRawText()
                };
            }
        }

        return data;
    }

    /// <summary>Whether the key is the key at path or one under it.</summary>
    private static bool InTree(string key, string path)
        => key.Equals(path, s_ignoreCase) || key.StartsWith(path + "\\", s_ignoreCase);

    private string StoredCase(string path)
    {
        string[] parts = path.Split('\\');

        foreach (string key in _keys.Keys)
        {
            string[] stored = key.Split('\\');

            for (int i = 0; i < parts.Length && i < stored.Length && parts[i].Equals(stored[i], s_ignoreCase); i++)
            {
                parts[i] = stored[i];
            }
        }

        return string.Join('\\', parts);
    }

    private static string ToJson(IEnumerable<KeyValuePair<string, Dictionary<string, object>>> keys)
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();

            foreach (KeyValuePair<string, Dictionary<string, object>> key in keys.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                writer.WriteStartObject(key.Key);

                foreach (KeyValuePair<string, object> value in key.Value)
                {
                    if (value.Value is int dword)
                    {
                        // Written unsigned, as Windows shows a DWORD.
                        writer.WriteNumber(value.Key, unchecked((uint)dword));
                    }
                    else
                    {
                        writer.WriteString(value.Key, (string)value.Value);
                    }
                }

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray()) + Environment.NewLine;
    }
}

/// <summary>
/// Reads and writes windows/registry.json. Every read loads the current file; every write is a
/// read-modify-write under an exclusive lock, so two processes can write at once.
/// </summary>
internal static class RegistryStore
{
    private static string FilePath => Path.Combine(WindowsState.Root, "registry.json");

    public static T Read<T>(Func<RegistryData, T> read)
    {
        RegistryData data;

        try
        {
            using FileStream stream = WindowsState.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using StreamReader reader = new(stream);
            data = RegistryData.Parse(reader.ReadToEnd());
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            data = new RegistryData();
        }

        return read(data);
    }

    /// <summary>The file is rewritten only when change returns true.</summary>
    public static void Write(Func<RegistryData, bool> change)
    {
        using FileStream stream = WindowsState.Open(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        RegistryData data;

        using (StreamReader reader = new(stream, leaveOpen: true))
        {
            data = RegistryData.Parse(reader.ReadToEnd());
        }

        if (!change(data))
        {
            return;
        }

        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data.ToJson());
        stream.Position = 0;
        stream.SetLength(0);
        stream.Write(bytes);
    }
}
