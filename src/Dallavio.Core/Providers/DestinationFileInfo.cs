namespace Dallavio.Core.Providers;

/// <summary>
/// Result of checking an existing item inside a destination provider.
/// </summary>
public sealed class DestinationFileInfo
{
    /// <summary>
    /// Cached missing result for destination batch sync reads. These facts must never be stored
    /// in the file index as if they were destination truth.
    /// </summary>
    public static DestinationFileInfo Missing { get; } = new()
    {
        Exists = false
    };

    /// <summary>
    /// Exists is false for Missing, so the other values on that instance stay at their defaults and
    /// say nothing about the destination.
    /// </summary>
    public bool Exists { get; init; }
    public bool IsDirectory { get; init; }

    /// <summary>
    /// File size in bytes. Zero for directories.
    /// </summary>
    public long Length { get; init; }

    /// <summary>
    /// Destination last-write time normalized to UTC.
    /// </summary>
    public DateTimeOffset LastWriteTimeUtc { get; init; }

    /// <summary>
    /// Only meaningful when Exists is true.
    /// </summary>
    public bool IsReadOnly { get; init; }
}
