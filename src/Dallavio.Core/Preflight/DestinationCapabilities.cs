namespace Dallavio.Core.Preflight;

/// <summary>
/// Filesystem characteristics of a local destination volume.
/// </summary>
public sealed class DestinationCapabilities
{
    /// <summary>
    /// FAT32 cannot store a file of 4 GB (or larger).
    /// </summary>
    public const long Fat32MaxFileSize = 4L * 1024 * 1024 * 1024 - 1;

    /// <summary>
    /// File-system name as reported by the volume, for example NTFS, FAT32 or exFAT. Null if unknown.
    /// </summary>
    public string? FileSystemType { get; init; }

    /// <summary>
    /// True for file systems whose last-write timestamps are only precise to a 2 s granularity
    /// (FAT family), so the comparator also accepts the one-hour offset of local-time storage.
    /// </summary>
    public bool HasCoarseTimestamps { get; init; }

    /// <summary>
    /// Maximum size of a single stored file; null when there is no meaningful per-file
    /// limit (NTFS, exFAT, unknown).
    /// </summary>
    public long? MaxFileSizeBytes { get; init; }

    /// <summary>
    /// True when <paramref name="sizeBytes"/> cannot be stored on this destination as
    /// a single file.
    /// </summary>
    public bool ExceedsMaxFileSize(long sizeBytes) =>
        MaxFileSizeBytes is { } limit && sizeBytes > limit;
}
