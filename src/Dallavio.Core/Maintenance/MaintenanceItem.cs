using Dallavio.Core.Domain;

namespace Dallavio.Core.Maintenance;

/// <summary>
/// One destination entry offered for cleanup. A listed folder carries the totals of everything
/// below it, which is not listed on its own.
/// </summary>
public sealed class MaintenanceItem
{
    public Guid TaskId { get; init; }

    public string RelativePath { get; init; } = "";

    public MaintenanceItemKind Kind { get; init; }

    public MaintenanceReason Reason { get; init; }

    public long SizeBytes { get; init; }

    public int ChildFileCount { get; init; }

    public int ChildDirectoryCount { get; init; }

    /// <summary>
    /// A file's own size; for a folder, the size of every file below it.
    /// </summary>
    public long TotalBytes { get; init; }

    public DateTimeOffset FirstDetectedAt { get; init; }

    public DateTimeOffset LastDetectedAt { get; init; }

    public MaintenanceItemStatus Status { get; init; } = MaintenanceItemStatus.Pending;

    /// <summary>
    /// The maintenance list shows the item through this text.
    /// </summary>
    public override string ToString() => $"{RelativePath} ({Reason})";
}
