namespace Dallavio.Infrastructure.Storage;

public enum StoreReadStatus
{
    Ok,
    /// <summary>
    /// No file yet; not an error.
    /// </summary>
    Missing,
    CorruptPrimaryUsedBackup,
    BothCorrupt,
}
