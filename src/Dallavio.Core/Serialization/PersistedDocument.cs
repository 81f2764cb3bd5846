/*
 * Wraps stored data with a schema version and supplies the shared JSON settings for reading and
 * writing it. Both option sets write camel-case names, enums as strings, and omit nulls. When
 * reading they skip comments and accept trailing commas. Compact differs only in having no
 * indentation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallavio.Core.Serialization;

public sealed class PersistedDocument<T>
{
    /// <summary>
    /// Defaults to Current, so documents built without a version are stamped current. IsSupported
    /// accepts only versions from MinimumSupported through Current, which is just 1 at present.
    /// </summary>
    public int SchemaVersion { get; set; } = DallavioSchema.Current;

    public T Data { get; set; } = default!;

    public PersistedDocument()
    {
    }

    public PersistedDocument(T data, int schemaVersion = DallavioSchema.Current)
    {
        Data = data;
        SchemaVersion = schemaVersion;
    }
}

public static class DallavioJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions(indented: true);

    public static JsonSerializerOptions Compact { get; } = CreateOptions(indented: false);

    private static JsonSerializerOptions CreateOptions(bool indented)
    {
        return new JsonSerializerOptions
        {
            WriteIndented = indented,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };
    }

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    public static string SerializeLine<T>(T value)
    {
        // Strips carriage returns and turns line feeds into spaces, so each value fits on a single
        // line.
        return JsonSerializer.Serialize(value, Compact).Replace("\r", "").Replace("\n", " ");
    }

    /// <summary>
    /// Returns null when the JSON is the literal null.
    /// </summary>
    public static T? Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, Options);
    }
}

public static class DallavioSchema
{
    public const int Current = 1;

    public const int MinimumSupported = 1;

    public static bool IsSupported(int schemaVersion)
    {
        return schemaVersion >= MinimumSupported && schemaVersion <= Current;
    }
}
