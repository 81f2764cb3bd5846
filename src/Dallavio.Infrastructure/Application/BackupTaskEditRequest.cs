/*
 * Holds the fields that a task editor submits on save, and the outcome of that save: whether it
 * was applied, the preflight report, the destination path actually used, and whether a task folder
 * was placed under the chosen parent.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Preflight;

namespace Dallavio.Infrastructure.Application;

/// <summary>Non-GUI request shape for the task editor's save flow that validates the selected destination-parent intent.</summary>
public sealed class BackupTaskEditRequest
{
    public string Name { get; init; } = "";
    public string SourcePath { get; init; } = "";

    public BackupDestinationType DestinationType { get; init; }
    public string DestinationPath { get; init; } = "";

    public ScheduleMode ScheduleMode { get; init; }
    public TimeOnly? TimeOfDay { get; init; }
    public List<DayOfWeek> DaysOfWeek { get; init; } = new();
    public bool RunOnAppStartup { get; init; }
    /// <summary>
    /// Unless the caller sets it, a missed run is skipped until the next scheduled time.
    /// </summary>
    public MissedRunPolicy MissedRunPolicy { get; init; } = MissedRunPolicy.SkipUntilNextSchedule;

    public List<BackupExclusion> Exclusions { get; init; } = new();
}

public sealed record BackupTaskEditResult(
    bool Applied,
    PreflightReport Report,
    string? AppliedDestinationPath,
    bool UsedTaskFolderUnderSelectedParent);
