using Dallavio.Core.Domain;

namespace Dallavio.Core.Planning;

/// <summary>
/// One folder or file in the comparison, with the reason for that classification.
/// Items exist for every kind of change; the executor applies them.
/// </summary>
public sealed class BackupChangeItem
{
    /// <summary>
    /// Relative path as it is known now (for renames: where the item is in the source).
    /// </summary>
    public required string RelativePath { get; init; }

    /// <summary>
    /// The classification of this item.
    /// </summary>
    public BackupChangeKind Kind { get; init; }

    /// <summary>
    /// Folder or file. A source folder colliding with a destination file (or the reverse)
    /// is reported as NeedsReview.
    /// </summary>
    public MaintenanceItemKind ItemKind { get; init; }

    /// <summary>
    /// Size of the source file; zero for folders.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// True when the destination copy is newer than the source copy. Such an Update is
    /// still planned - the destination-newer policy is enforced at run time.
    /// </summary>
    public bool DestinationNewer { get; init; }

    /// <summary>
    /// Extra detail for the report, for example the reason a scan item was skipped.
    /// </summary>
    public string? Detail { get; init; }
}
