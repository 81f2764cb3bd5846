namespace Dallavio.Core.Progress;

/// <summary>
/// Real progress for a user-initiated maintenance operation (restore, or deleting
/// excluded/destination-only items). Each item is a fully independent unit of work.
/// </summary>
public sealed class MaintenanceProgress
{
    /// <summary>
    /// The broad phase of the maintenance operation.
    /// </summary>
    public MaintenanceProgressPhase Phase { get; init; }

    /// <summary>
    /// Total items requested (the user's selection size), known upfront.
    /// </summary>
    public int RequestedCount { get; init; }

    /// <summary>
    /// Total work items found so far, including expanded folder contents.
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// Items finished so far (successful or failed).
    /// </summary>
    public int CompletedCount { get; init; }

    /// <summary>
    /// Items deleted so far (delete operations only; zero for restore).
    /// </summary>
    public int DeletedCount { get; init; }

    /// <summary>
    /// Items that could not be processed so far (locked, changed, cloud-only).
    /// </summary>
    public int SkippedCount { get; init; }

    /// <summary>
    /// Relative path of the item currently being processed, for live feedback.
    /// </summary>
    public string? CurrentRelativePath { get; init; }
}
