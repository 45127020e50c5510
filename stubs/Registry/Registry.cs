// Stand-in for the Windows registry on machines that are not Windows: each key is a folder under
// the root that REGISTRY_STANDIN_ROOT names (default ~/.local/share/registry-standin), its values
// in values.json. Only what the launcher calls; the 32- and 64-bit views share one store.
using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryHive { ClassesRoot = unchecked((int)0x80000000), CurrentUser, LocalMachine, Users, PerformanceData, CurrentConfig }

public enum RegistryView { Default = 0, Registry64 = 0x100, Registry32 = 0x200 }

public enum RegistryValueKind { Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11, None = -1 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
}

public sealed class RegistryKey : IDisposable
{
    private sealed record StoredValue(RegistryValueKind Kind, JsonElement Value);

    private readonly string _folder;
    private readonly bool _writable;

    private RegistryKey(string folder, bool writable)
    {
        _folder = folder;
        _writable = writable;
    }

    private static string Root =>
        Environment.GetEnvironmentVariable("REGISTRY_STANDIN_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry-standin");

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) =>
        new(Path.Combine(Root, hKey.ToString()), writable: true);

    private string SubFolder(string name) =>
        Path.Combine([_folder, .. name.ToLowerInvariant().Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var folder = SubFolder(name);
        return Directory.Exists(folder) ? new RegistryKey(folder, writable) : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable = true)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        var folder = SubFolder(subkey);
        Directory.CreateDirectory(folder);
        return new RegistryKey(folder, writable);
    }

    public object? GetValue(string? name)
    {
        if (!Values().TryGetValue(name ?? "", out var stored)) return null;
        return stored.Kind switch
        {
            RegistryValueKind.DWord => stored.Value.GetInt32(),
            RegistryValueKind.QWord => stored.Value.GetInt64(),
            _ => stored.Value.GetString(),
        };
    }

    public void SetValue(string? name, object value) =>
        SetValue(name, value, value is int ? RegistryValueKind.DWord : value is long ? RegistryValueKind.QWord : RegistryValueKind.String);

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        var values = WritableValues();
        values[name ?? ""] = new StoredValue(valueKind, JsonSerializer.SerializeToElement(
            valueKind is RegistryValueKind.DWord or RegistryValueKind.QWord ? value : value.ToString()));
        Save(values);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var values = WritableValues();
        if (!values.Remove(name))
        {
            if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
            return;
        }
        Save(values);
    }

    public void Dispose()
    {
    }

    private string ValuesPath => Path.Combine(_folder, "values.json");

    private Dictionary<string, StoredValue> Values() =>
        File.Exists(ValuesPath)
            ? JsonSerializer.Deserialize<Dictionary<string, StoredValue>>(File.ReadAllText(ValuesPath))!
            : new Dictionary<string, StoredValue>(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, StoredValue> WritableValues() =>
        _writable ? new(Values(), StringComparer.OrdinalIgnoreCase) : throw new UnauthorizedAccessException("Cannot write to the registry key.");

    private void Save(Dictionary<string, StoredValue> values)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(ValuesPath + ".tmp", JsonSerializer.Serialize(values));
        File.Move(ValuesPath + ".tmp", ValuesPath, overwrite: true);
    }
}
