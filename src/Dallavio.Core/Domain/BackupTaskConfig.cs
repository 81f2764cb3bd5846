/*
 * Full configuration of one backup task, combining source, destination, exclusions, schedule and
 * safety policy with copy options and last-run bookkeeping. By default a new task is enabled,
 * copies empty directories, preserves timestamps and attributes, keeps deleted files and asks the
 * user about missed runs.
 */
namespace Dallavio.Core.Domain;

public sealed class BackupTaskConfig
{
    /// <summary>
    /// Random identifier assigned at construction; init-only, so it cannot be reassigned
    /// afterwards.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public bool Enabled { get; set; } = true;

    public BackupSourceConfig Source { get; set; } = new();

    public BackupDestinationConfig Destination { get; set; } = new();

    /// <summary>
    /// ExclusionMatcher returns true on the first rule that matches, so the order of these entries
    /// does not change the result.
    /// </summary>
    public List<BackupExclusion> Exclusions { get; set; } = new();

    public ScheduleConfig Schedule { get; set; } = new();

    public MissedRunPolicy MissedRunPolicy { get; set; } = MissedRunPolicy.AskUser;

    public BackupSafetyPolicy SafetyPolicy { get; set; } = new();

    public bool CopyEmptyDirectories { get; set; } = true;

    public bool PreserveFileTimestamps { get; set; } = true;

    public bool PreserveFileAttributes { get; set; } = true;

    public DeletePolicy DeletePolicy { get; set; } = DeletePolicy.KeepDeletedFiles;

    public DateTimeOffset? LastStartedAt { get; set; }

    public DateTimeOffset? LastFinishedAt { get; set; }

    public DateTimeOffset? LastSuccessfulRunAt { get; set; }

    public Guid? LastSuccessfulRunId { get; set; }

    public long? LastSuccessfulFileCount { get; set; }

    public long? LastSuccessfulTotalBytes { get; set; }

    public DateTimeOffset? BaselineCompletedAt { get; set; }

    /// <summary>
    /// Starts as NeverRun until a run records a status.
    /// </summary>
    public BackupRunStatus LastStatus { get; set; } = BackupRunStatus.NeverRun;
}
