/*
 * Holds a source scan's items along with its status, file and byte totals, and the paths that
 * could not be read.
 */
namespace Dallavio.Core.Scanning;

public sealed class ScannedItem
{
    public required string RelativePath { get; init; }

    public Domain.MaintenanceItemKind Kind { get; init; }

    public long SizeBytes { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }

    public bool Skipped { get; init; }

    public string? Note { get; init; }
}

public sealed class SourceScanResult
{
    public ScanStatus Status { get; init; }

    /// <summary>
    /// True only for Complete; any other status counts as incomplete, even when items are listed.
    /// </summary>
    public bool IsComplete => Status == ScanStatus.Complete;

    public List<ScannedItem> Items { get; init; } = [];

    public long TotalFileCount { get; init; }

    public long TotalBytes { get; init; }

    public List<string> UnreadablePaths { get; init; } = [];
}
