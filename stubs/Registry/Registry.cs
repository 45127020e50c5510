// Stand-in for the Windows registry on machines that are not Windows, in Mono's on-disk layout so
// that the Setup (under Mono) and the launcher (under .NET) share one registry: each key is a
// lower-case folder under the root that REGISTRY_STANDIN_ROOT names (default ~/.mono/registry),
// its values in values.xml. Only what the launcher calls; the 32- and 64-bit views share one store.
using System.Xml.Linq;

namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser = unchecked((int)0x80000001), LocalMachine }

public enum RegistryView { Registry64 = 0x100, Registry32 = 0x200 }

public enum RegistryValueKind { String = 1 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
}

public sealed class RegistryKey : IDisposable
{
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
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "registry");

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
        var value = Find(Values(), name);
        return (string?)value?.Attribute("type") switch
        {
            null => null,
            "int" => int.Parse(value.Value),
            "qword" => long.Parse(value.Value),
            _ => value.Value,
        };
    }

    /// <summary>
    /// Unlike .NET on Windows, where this overload stores only an int as a DWORD and writes a long
    /// as a string, this stub marks a long as qword, so GetValue returns it as a long rather than
    /// as text.
    /// </summary>
    public void SetValue(string? name, object value) =>
        Set(name, value is int ? "int" : value is long ? "qword" : "string", value.ToString()!);

    public void SetValue(string? name, object value, RegistryValueKind valueKind) => Set(name, "string", value.ToString()!);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var values = WritableValues();
        var value = Find(values, name);
        if (value is null)
        {
            if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
            return;
        }
        value.Remove();
        Save(values);
    }

    /// <summary>
    /// Empty here, and calls on the key keep working afterwards; the .NET class closes the handle,
    /// and later calls on the key throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
    }

    private string ValuesPath => Path.Combine(_folder, "values.xml");

    /// <summary>Value names are matched whatever their case, as on Windows.</summary>
    private static XElement? Find(XElement values, string? name) =>
        values.Elements("value").FirstOrDefault(value => string.Equals((string?)value.Attribute("name"), name ?? "", StringComparison.OrdinalIgnoreCase));

    private XElement Values() => File.Exists(ValuesPath) ? XElement.Load(ValuesPath) : new XElement("values");

    private XElement WritableValues() =>
        _writable ? Values() : throw new UnauthorizedAccessException("Cannot write to the registry key.");

    private void Set(string? name, string type, string text)
    {
        var values = WritableValues();
        var value = Find(values, name);
        if (value is null) values.Add(value = new XElement("value", new XAttribute("name", name ?? "")));
        value.SetAttributeValue("type", type);
        value.Value = text;
        Save(values);
    }

    private void Save(XElement values)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(ValuesPath + ".tmp", values.ToString());
        File.Move(ValuesPath + ".tmp", ValuesPath, overwrite: true);
    }
}
