/*
 * Records the outcome of one backup run of a task: its status, optional start and finish times,
 * counts of created, updated, skipped and failed items, bytes copied, source totals, and flags for
 * scan completeness and cancellation.
 */
namespace Dallavio.Core.Domain;

public sealed class BackupRunSummary
{
    /// <summary>
    /// Each summary gets a fresh random identifier unless one is supplied at initialization.
    /// </summary>
    public Guid RunId { get; init; } = Guid.NewGuid();

    public Guid TaskId { get; init; }

    public BackupRunStatus Status { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? FinishedAt { get; set; }

    public long CreatedCount { get; set; }

    public long UpdatedCount { get; set; }

    public long SkippedCount { get; set; }

    public long ErrorCount { get; set; }

    public long BytesCopied { get; set; }

    public long SourceFileCount { get; set; }

    public long SourceTotalBytes { get; set; }

    public long DestinationOnlyCount { get; set; }

    public bool SourceScanComplete { get; set; }

    public bool Cancelled { get; set; }

    public string? SafetyGateOutcome { get; set; }

    public string? Message { get; set; }
}
