/*
 * Declares the enums shared across backup workspaces: exclusions, schedules, run outcomes,
 * destinations, change plans, progress phases and maintenance cleanup. They hold no logic; the
 * exclusion matcher chooses how to read each rule value by its ExclusionKind, and the Unity preset
 * builds FolderPath rules.
 */
namespace Dallavio.Core.Domain;

/// <summary>
/// ExclusionMatcher reads FilePath and FolderPath values as normalized relative paths,
/// FolderNameAnyDepth as one segment name matched at any depth, and Pattern as a whole-path glob.
/// </summary>
public enum ExclusionKind
{
    FilePath,
    FolderPath,
    /// <summary>
    /// Every path segment is checked case-insensitively, so a file whose own name equals the value
    /// is excluded too.
    /// </summary>
    FolderNameAnyDepth,
    Pattern,
}

public enum ScheduleMode
{
    None,
    Daily,
    Weekly,
}

public enum BackupRunStatus
{
    NeverRun,
    Queued,
    Running,
    Cancelling,
    Succeeded,
    PartialSuccess,
    Failed,
    Cancelled,
    Interrupted,
    SourceUnavailable,
    DestinationUnavailable,
    SourceIdentityMismatch,
    DestinationIdentityMismatch,
    NeedsReview,
    Skipped,
    Blocked,
}

public enum MissedRunPolicy
{
    RunOnStartup,
    SkipUntilNextSchedule,
    AskUser,
}

public enum BackupDestinationType
{
    LocalFolder,
    Ftp,
    Sftp,
    CloudDrive,
    NasShare,
}

public enum StorageIdentityConfidence
{
    Unknown,
    Partial,
    Strong,
}

public enum DeletePolicy
{
    KeepDeletedFiles,
    MoveDeletedToArchive,
    MirrorDeleteWithPreview,
    HardMirror,
}

/// <summary>
/// Classification of each planned item in a backup change plan.
/// </summary>
public enum BackupChangeKind
{
    Create,
    Update,
    SkipUnchanged,
    /// <summary>
    /// A file present only at the destination.
    /// </summary>
    DestinationOnly,
    ExcludedByCurrentRules,
    Error,
    NeedsReview,
}

public enum BackupProgressPhase
{
    Preflight,
    SourceScan,
    Planning,
    Copying,
    DestinationScan,
    MaintenanceUpdate,
    Finished,
}

public enum MaintenanceItemKind
{
    File,
    Folder,
}

public enum MaintenanceItemStatus
{
    Pending,
    Deleted,
    Ignored,
}

/// <summary>
/// Why a maintenance item was offered for cleanup.
/// </summary>
public enum MaintenanceReason
{
    MissingFromSource,
    ExcludedByCurrentRules,
    PreExistingDestinationContent,
    SuspiciousMassChange,
    TempOrInternalIgnored,
    Unknown,
}
