namespace Dallavio.Core.Planning;

/// <summary>
/// The change classification behind a backup task's dry-run preview - which folders
/// and files are new, changed, unchanged, destination-only or excluded.
/// </summary>
public sealed class BackupChangePlan
{
    /// <summary>
    /// False when the source snapshot was partial (cloud placeholders were skipped or
    /// the scan was cut short). Every count in the plan is then a lower bound rather
    /// than a complete comparison - the preview must say so instead of implying a
    /// full comparison happened.
    /// </summary>
    public bool SourceScanComplete { get; init; }

    /// <summary>
    /// Source items the destination does not have yet.
    /// </summary>
    public long CreateCount { get; set; }

    /// <summary>
    /// Total size of the source items that are new.
    /// </summary>
    public long CreateBytes { get; set; }

    /// <summary>
    /// Source items that exist in the destination but metadata shows they differ.
    /// </summary>
    public long UpdateCount { get; set; }

    /// <summary>
    /// Total size of the source items that are changed.
    /// </summary>
    public long UpdateBytes { get; set; }

    /// <summary>
    /// Source items that metadata shows are already identical.
    /// </summary>
    public long SkipUnchangedCount { get; set; }

    /// <summary>
    /// Destination items that no longer exist in the source and are not excluded -
    /// candidates for a later maintenance operation, never deleted by the backup.
    /// </summary>
    public long DestinationOnlyCount { get; set; }

    /// <summary>
    /// Total size of the destination-only items.
    /// </summary>
    public long DestinationOnlyBytes { get; set; }

    /// <summary>
    /// Items excluded by the task's current rules.
    /// </summary>
    public long ExcludedCount { get; set; }

    /// <summary>
    /// Two paths that normalize to the same destination key (paths that differ only in
    /// letter case). The whole plan is ambiguous - no destructive work is planned.
    /// </summary>
    public bool HasDestinationKeyCollision { get; set; }

    /// <summary>
    /// Paths that could not be read, such as skipped cloud placeholders.
    /// </summary>
    public long ErrorCount { get; set; }

    /// <summary>
    /// Items not confidently paired - usually a case-variant path or a folder/file
    /// conflict. Left untouched in BackupMirror.
    /// </summary>
    public long NeedsReviewCount { get; set; }

    /// <summary>
    /// Updates where the destination copy is newer than the source.
    /// </summary>
    public long DestinationNewerCount { get; set; }

    /// <summary>
    /// One entry per classified item.
    /// </summary>
    public List<BackupChangeItem> Items { get; init; } = [];
}
