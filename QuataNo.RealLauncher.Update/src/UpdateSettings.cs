/*
 * Loads updater settings from update-settings.json and falls back to built-in defaults when no
 * file exists or the JSON is the literal null. LoadFromApplicationBaseDirectory chooses which
 * directory to read: when the app runs from a folder named app, the parent's file wins over one
 * beside the executable. The three public-key maps use a custom converter that accepts either
 * plain string values or objects with a string "value" property, and rejects blank keys.
 * JsonDefaults supplies the shared case-insensitive options used for reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataNo.RealLauncher.Update;

public sealed class UpdateSettings
{
    public bool Enabled { get; init; }
    public string ProductId { get; init; } = "real-launcher";
    public string Platform { get; init; } = "win-x64";
    public string Channel { get; init; } = "stable";
    public string ManifestUrl { get; init; } = "";
    public string DeliveryBearerToken { get; init; } = "";
    public bool AllowInsecureLoopback { get; init; }
    public long MaximumDownloadBytesPerSecond { get; init; }
    public string LauncherRelativePath { get; init; } = @"app\QuataNoLauncher.exe";
    public string UpdaterRelativePath { get; init; } = "RealLauncher.Updater.exe";
    public bool RequireSignedCatalog { get; init; } = true;
    public bool RequireAuthenticode { get; init; } = true;
    public bool RequireGameAuthenticode { get; init; } = true;
    public int CheckTimeoutSeconds { get; init; } = 15;
    public int HealthTimeoutSeconds { get; init; } = 45;
    /// <summary>
    /// The default is 1 GiB: 1024 × 1024 × 1024 = 1,073,741,824 bytes.
    /// </summary>
    public long MaximumExtractedBytes { get; init; } = 1024L * 1024 * 1024;
    public int MaximumArchiveEntries { get; init; } = 200_000;
    public double MaximumCompressionRatio { get; init; } = 1000;
    public int ManifestMaximumAgeDays { get; init; } = 90;
    public int AllowedFutureClockSkewMinutes { get; init; } = 10;
    public string[] AuthenticodePublisherThumbprints { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Key identifiers match case-sensitively, and the converter builds its own ordinal dictionary,
    /// so this initializer only applies when the property is absent.
    /// </summary>
    [JsonConverter(typeof(PublicKeyDictionaryJsonConverter))]
    public Dictionary<string, string> PublicKeys { get; init; } =
        new(StringComparer.Ordinal);
    [JsonConverter(typeof(PublicKeyDictionaryJsonConverter))]
    public Dictionary<string, string> CatalogPublicKeys { get; init; } =
        new(StringComparer.Ordinal);
    [JsonConverter(typeof(PublicKeyDictionaryJsonConverter))]
    public Dictionary<string, string> GamePublicKeys { get; init; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Malformed JSON makes the serializer throw JsonException, and file read errors propagate to
    /// the caller.
    /// </summary>
    public static UpdateSettings Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, "update-settings.json");
        if (!File.Exists(path))
            return new UpdateSettings();

        var text = File.ReadAllText(path);
        return JsonSerializer.Deserialize<UpdateSettings>(
            text,
            JsonDefaults.Options) ?? new UpdateSettings();
    }

    public static UpdateSettings LoadFromApplicationBaseDirectory(
        string applicationBaseDirectory)
    {
        // Resolving to a full path lets Name and Parent work for relative inputs.
        var applicationDirectory = Path.GetFullPath(applicationBaseDirectory);
        var current = new DirectoryInfo(applicationDirectory);
        var parentLocatedSettings =
            string.Equals(current.Name, "app", StringComparison.OrdinalIgnoreCase) &&
            current.Parent is not null &&
            File.Exists(Path.Combine(
                current.Parent.FullName,
                "update-settings.json"));
        if (parentLocatedSettings)
            return Load(current.Parent!.FullName);
        if (File.Exists(Path.Combine(
            applicationDirectory,
            "update-settings.json")))
            return Load(applicationDirectory);
        // Neither candidate file was found, so both exits normally give default settings; Load on
        // the parent checks again whether the file exists.
        if (!string.Equals(current.Name, "app", StringComparison.OrdinalIgnoreCase) ||
            current.Parent is null)
            return new UpdateSettings();

        return Load(current.Parent.FullName);
    }
}

internal sealed class PublicKeyDictionaryJsonConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The reader sits on the value's first token, so an array or scalar value is rejected
        // here.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("publicKeys must be a JSON object.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each pass reads a property name and its value. The reader ends on the value's last
        // token, so the next Read lands on the following name or on EndObject.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return result;
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("A public key identifier was expected.");
            var keyId = reader.GetString() ?? throw new JsonException(
                "The public key identifier is empty.");
            if (!reader.Read())
                throw new JsonException("The public key value is missing.");
            // Numbers, booleans, arrays and null give null, which fails the blank check below.
            var value = reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.StartObject => ReadLegacyPublicKey(ref reader),
                _ => null,
            };
            if (string.IsNullOrWhiteSpace(value))
                throw new JsonException($"The public key '{keyId}' is invalid.");
            // Assigning through the indexer lets a later duplicate identifier overwrite an earlier
            // one instead of throwing.
            result[keyId] = value;
        }
        // Reached when the input runs out before EndObject.
        throw new JsonException("The publicKeys object was not closed.");
    }

    /// <summary>
    /// ParseValue consumes the whole nested object and leaves the reader on its closing brace, as
    /// the loop requires. Any value other than a string "value" property yields null, for example
    /// {"value": 5}.
    /// </summary>
    private static string? ReadLegacyPublicKey(ref Utf8JsonReader reader)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.TryGetProperty("value", out var value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    /// <summary>
    /// Always writes the flat string form, so entries read from nested objects are written back as
    /// plain strings.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<string, string> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var entry in value)
            writer.WriteString(entry.Key, entry.Value);
        writer.WriteEndObject();
    }
}

public static class JsonDefaults
{
    /// <summary>
    /// Web defaults give camelCase names. Null properties are omitted when writing, and reads
    /// ignore property-name case.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
