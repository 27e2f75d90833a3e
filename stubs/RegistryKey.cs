// Stand-in for the Windows registry, compiled into sylanor-winops only on machines that are not Windows.
// It replaces Microsoft.Win32.RegistryKey with the members the helper calls, and keeps each hive and view
// as a folder tree: one folder per key, its values in a "values.json" file beside the subkey folders.
// Root folder: $SYLANOR_WINOPS_REGISTRY, else "sylanor-winops-registry" under the user's local application data.
using System.Text.Json;

namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private const string ValuesFile = "values.json";

    private readonly string _folder;
    private readonly bool _writable;

    private RegistryKey(string folder, bool writable)
    {
        _folder = folder;
        _writable = writable;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var root = Environment.GetEnvironmentVariable("SYLANOR_WINOPS_REGISTRY");
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "sylanor-winops-registry");
        }
        var folder = Path.Combine(root, hive.ToString(), view.ToString());
        Directory.CreateDirectory(folder);
        return new RegistryKey(folder, writable: true);
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var folder = _folder;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            var found = FindSubKeyFolder(folder, part);
            if (found == null)
            {
                return null;
            }
            folder = found;
        }
        return new RegistryKey(folder, writable);
    }

    /// <summary>
    /// Unlike Microsoft.Win32.RegistryKey, which throws UnauthorizedAccessException when the key
    /// was opened read-only, this stub creates subkeys whatever _writable holds.
    /// </summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var folder = _folder;
        foreach (var part in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            folder = FindSubKeyFolder(folder, part) ?? Directory.CreateDirectory(Path.Combine(folder, part)).FullName;
        }
        return new RegistryKey(folder, writable);
    }

    /// <summary>
    /// ExpandString data comes back unexpanded here, while the real GetValue replaces environment
    /// variable references by default.
    /// </summary>
    public object? GetValue(string? name)
    {
        return ReadValues().TryGetValue(name ?? "", out var stored) ? stored.Kind switch
        {
            RegistryValueKind.Binary => Convert.FromBase64String(stored.Data.GetString()!),
            RegistryValueKind.DWord => stored.Data.GetInt32(),
            RegistryValueKind.QWord => stored.Data.GetInt64(),
            _ => stored.Data.GetString(),
        } : null;
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        if (!_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
        var data = valueKind switch
        {
            RegistryValueKind.Binary => JsonSerializer.SerializeToElement(Convert.ToBase64String((byte[])value)),
            RegistryValueKind.DWord => JsonSerializer.SerializeToElement(Convert.ToInt32(value)),
            RegistryValueKind.QWord => JsonSerializer.SerializeToElement(Convert.ToInt64(value)),
            _ => JsonSerializer.SerializeToElement(Convert.ToString(value)),
        };
        var values = ReadValues();
        values[name ?? ""] = new StoredValue(valueKind, data);
        File.WriteAllText(Path.Combine(_folder, ValuesFile), JsonSerializer.Serialize(values));
    }

    public string[] GetValueNames() => ReadValues().Keys.ToArray();

    public string[] GetSubKeyNames() => Directory.GetDirectories(_folder).Select(Path.GetFileName).ToArray()!;

    /// <summary>
    /// Empty in this stub, so a disposed key keeps working; the real class closes its handle, and
    /// later calls on it throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
    }

    private static string? FindSubKeyFolder(string folder, string name)
    {
        return Directory.GetDirectories(folder)
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase));
    }

    private Dictionary<string, StoredValue> ReadValues()
    {
        var path = Path.Combine(_folder, ValuesFile);
        var stored = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, StoredValue>>(File.ReadAllText(path))!
            : new Dictionary<string, StoredValue>();
        return new Dictionary<string, StoredValue>(stored, StringComparer.OrdinalIgnoreCase);
    }

    private sealed record StoredValue(RegistryValueKind Kind, JsonElement Data);
}
