/*
 * Keeps a JSON-backed record of installed games keyed by game key, plus a set of library folders,
 * in installations.json under a given or default directory. The constructor loads the file once,
 * and any problem yields an empty registry. After that, reads and writes go through one lock, and
 * each saving change rewrites the whole file. ValidateRoot guards both registration and lookup.
 */
using QuataNo.RealLauncher.Shared;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace QuataNo.RealLauncher.Application;
public sealed record RegisteredGameInstallation(string GameKey, string Title, string Root);

public sealed class GameInstallationRegistry
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private sealed class RegistryData
    {
        public Dictionary<string, RegisteredGameInstallation> Games { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Populate makes the deserializer add into this case-insensitive set instead of replacing
        /// it, so the comparer survives loading.
        /// </summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public HashSet<string> Libraries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly string _path;
    private RegistryData _data;
    private readonly object _sync = new();
    public GameInstallationRegistry(string directory = null)
    {
        _path = Path.Combine(directory ?? LauncherDataPaths.CurrentDirectory, "installations.json");
        try
        {
            // A file over 1 MiB is ignored, and a JSON null deserializes to null; both give empty
            // data.
            _data = File.Exists(_path) && new FileInfo(_path).Length <= 1024 * 1024 ? JsonSerializer.Deserialize<RegistryData>(File.ReadAllText(_path), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { _data = new(); }
    }
    public IReadOnlyList<RegisteredGameInstallation> All { get { lock (_sync) return _data.Games.Values.ToArray(); } }
    public string Find(string gameKey)
    {
        lock (_sync)
        {
            if (!_data.Games.TryGetValue(gameKey, out var record)) return null;
            // A stored root that now fails validation is reported as not found, but its record is
            // kept.
            try { ValidateRoot(record.Root); return record.Root; }
            catch (InvalidDataException) { return null; }
        }
    }
    public void RememberLibrary(string root) { root = Path.GetFullPath(root); lock (_sync) if (_data.Libraries.Add(root)) Save(); }
    public void Register(string gameKey, string title, string root)
    {
        root = Path.GetFullPath(root); ValidateRoot(root);
        // The root must already contain an installation.json marker before it can be registered.
        if (!File.Exists(Path.Combine(root, "installation.json"))) throw new InvalidDataException("게임 설치 기록이 없습니다.");
        // The root's parent folder is remembered as a library, and re-registering a key replaces
        // its record.
        lock (_sync) { _data.Games[gameKey] = new RegisteredGameInstallation(gameKey, title, root); _data.Libraries.Add(Path.GetDirectoryName(root)!); Save(); }
    }
    public void Forget(string gameKey) { lock (_sync) { _data.Games.Remove(gameKey); Save(); } }
    public static void ValidateRoot(string root)
    {
        if (!Path.IsPathFullyQualified(root)) throw new InvalidDataException("게임 설치 경로가 절대 경로가 아닙니다.");
        // Comparison is on full paths with trailing separators trimmed and ignores case, so
        // C:\Games passes while the drive root or the profile folder itself fails.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); string drive = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!);
        if (full.Equals(drive, StringComparison.OrdinalIgnoreCase) ||
            new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData }
                .Any(f => full.Equals(Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(f)), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("시스템 또는 사용자 기본 폴더를 게임 설치 폴더로 사용할 수 없습니다.");
    }
    /// <summary>
    /// Writing to a .tmp file and then moving it over the real one keeps the previous file intact
    /// if serialization or the write fails; callers already hold _sync.
    /// </summary>
    private void Save() { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); string tmp = _path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(_data, Json)); File.Move(tmp, _path, true); }
}
