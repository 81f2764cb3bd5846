using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Dallavio.Core.Serialization;

namespace Dallavio.Infrastructure.Storage;

public sealed class DocumentLoadResult<T>
{
    public StoreReadStatus Status { get; init; }

    /// <summary>
    /// Set for Ok and CorruptPrimaryUsedBackup (then read from the backup copy); null otherwise.
    /// </summary>
    public T? Data { get; init; }

    [MemberNotNullWhen(true, nameof(Data))]
    public bool IsOk => Status == StoreReadStatus.Ok;
}

/// <summary>
/// Reads and writes one JSON document per file, wrapped in PersistedDocument with its schema
/// version. A file that doesn't parse or has an unsupported version counts as corrupt.
/// </summary>
public sealed class JsonDocumentStore
{
    public DocumentLoadResult<T> Load<T>(string path)
    {
        if (!File.Exists(path))
        {
            return new() { Status = StoreReadStatus.Missing };
        }

        if (TryRead<T>(path, out var data))
        {
            return new() { Status = StoreReadStatus.Ok, Data = data };
        }

        return TryRead<T>(BackupPath(path), out var backup)
            ? new() { Status = StoreReadStatus.CorruptPrimaryUsedBackup, Data = backup }
            : new() { Status = StoreReadStatus.BothCorrupt };
    }

    /// <summary>
    /// Writes a temp file beside the target, then swaps it in, so a crash never leaves a half
    /// written document. With keepBackup the previous file stays as the backup copy.
    /// </summary>
    public void Save<T>(string path, T value, bool keepBackup = false)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, DallavioJson.Serialize(new PersistedDocument<T>(value)));
        if (keepBackup && File.Exists(path))
        {
            File.Replace(temp, path, BackupPath(path), ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(temp, path, overwrite: true);
        }
    }

    private static string BackupPath(string path) => path + ".bak";

    private static bool TryRead<T>(string path, out T? data)
    {
        data = default;
        try
        {
            var document = DallavioJson.Deserialize<PersistedDocument<T>>(File.ReadAllText(path));
            if (document is null || document.Data is null || !DallavioSchema.IsSupported(document.SchemaVersion))
            {
                return false;
            }

            data = document.Data;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
