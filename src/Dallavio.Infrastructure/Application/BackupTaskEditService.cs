/*
 * Validates an edit to a backup task and, unless path preflight blocks it, writes the edit onto
 * the existing task object. ValidateAndApply first resolves the destination: it checks the trimmed
 * requested path and, when the only blocks are overlaps with other tasks' destinations, retries
 * once with a child folder named after the task. Each check builds a separate candidate task and
 * passes it to PathPreflight.Validate, together with the ids of enabled tasks whose destinations
 * contain the candidate's. Apply then mutates the target, clearing stored identities and last-run
 * fields when a path changed, and the schedule anchor is restamped when the schedule changed.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Paths;
using Dallavio.Core.Preflight;

namespace Dallavio.Infrastructure.Application;

public static class BackupTaskEditService
{
    public static BackupTaskEditResult ValidateAndApply(
        BackupTaskConfig target,
        BackupTaskEditRequest request,
        IEnumerable<BackupTaskConfig> allTasks,
        DateTimeOffset nowUtc)
    {
        // Captured before Apply mutates target.Schedule, so the later comparison sees the old
        // mode, time and days.
        var originalScheduleSignature = ScheduleSignature(target.Schedule);
        // Materialized once because the task list is enumerated on every validation pass, and
        // there can be two passes per call.
        var allTaskList = allTasks.ToList();
        var destination = ResolveDestination(target, request, allTaskList);

        // A blocked result leaves target untouched but still returns the path that was tried and
        // whether it was the task-named child.
        if (destination.Report.IsBlocked)
        {
            return new BackupTaskEditResult(
                false,
                destination.Report,
                destination.AppliedDestinationPath,
                destination.UsedTaskFolderUnderSelectedParent);
        }

        var appliedRequest = WithDestinationPath(request, destination.AppliedDestinationPath);
        // Compared against the resolved path, which may be the child folder, and computed before
        // Apply overwrites the target's paths.
        var sourceChanged = !PathsEquivalent(target.Source.LocalPath, appliedRequest.SourcePath);
        var destinationChanged = !PathsEquivalent(target.Destination.LocalPath, appliedRequest.DestinationPath);
        Apply(target, appliedRequest, sourceChanged, destinationChanged);

        // Any schedule change, or a missing anchor, restamps AnchorUtc with nowUtc, while an
        // unchanged schedule keeps its anchor; mode None keeps the null that Apply set.
        if (target.Schedule.Mode != ScheduleMode.None
            && (ScheduleSignature(target.Schedule) != originalScheduleSignature || target.Schedule.AnchorUtc is null))
        {
            target.Schedule.AnchorUtc = nowUtc;
        }

        return new BackupTaskEditResult(
            true,
            destination.Report,
            destination.AppliedDestinationPath,
            destination.UsedTaskFolderUnderSelectedParent);
    }

    private static DestinationResolution ResolveDestination(
        BackupTaskConfig target,
        BackupTaskEditRequest request,
        IReadOnlyList<BackupTaskConfig> allTasks)
    {
        var exactPath = request.DestinationPath.Trim();
        var exactRequest = WithDestinationPath(request, exactPath);
        var exactReport = ValidateRequest(target, exactRequest, allTasks);
        // An acceptable exact path is used as is, along with whatever non-blocking issues its
        // report holds.
        if (!exactReport.IsBlocked)
        {
            return new DestinationResolution(exactPath, exactReport, false);
        }

        // Any other kind of block cannot be resolved by nesting, so the exact path and its report
        // are returned.
        if (!CanTryTaskNamedChild(exactReport))
        {
            return new DestinationResolution(exactPath, exactReport, false);
        }

        var taskFolderName = BuildTaskFolderName(request);
        var childPath = CombineWindowsPath(exactPath, taskFolderName);
        // If the combined path resolves to the same location as the exact path, no retry is made.
        if (PathsEquivalent(childPath, exactPath))
        {
            return new DestinationResolution(exactPath, exactReport, false);
        }

        var childRequest = WithDestinationPath(request, childPath);
        // The exact path is passed as the selected parent, e.g. a blocked "D:\Backups" for a task
        // named "Photos" is retried as "D:\Backups\Photos"; the child's report is returned even if
        // it is blocked too.
        var childReport = ValidateRequest(target, childRequest, allTasks, selectedParentPath: exactPath);
        return new DestinationResolution(childPath, childReport, true);
    }

    private static PreflightReport ValidateRequest(
        BackupTaskConfig target,
        BackupTaskEditRequest request,
        IReadOnlyList<BackupTaskConfig> allTasks,
        string? selectedParentPath = null)
    {
        // Identities in the candidate are dropped exactly when Apply would drop them, so preflight
        // judges the same state that would be saved.
        var sourceChanged = !PathsEquivalent(target.Source.LocalPath, request.SourcePath);
        var destinationChanged = !PathsEquivalent(target.Destination.LocalPath, request.DestinationPath);
        var candidate = BuildCandidate(target, request, sourceChanged, destinationChanged);
        var destinationContainers = FindDestinationContainerTaskIds(target.Id, request.DestinationPath, allTasks, selectedParentPath);
        return PathPreflight.Validate(candidate, allTasks, destinationContainers);
    }

    private static BackupTaskConfig BuildCandidate(
        BackupTaskConfig target,
        BackupTaskEditRequest request,
        bool sourceChanged,
        bool destinationChanged)
    {
        return new BackupTaskConfig
        {
            Id = target.Id,
            Name = request.Name.Trim(),
            Enabled = target.Enabled,
            Source = new BackupSourceConfig
            {
                LocalPath = request.SourcePath.Trim(),
                Identity = sourceChanged ? null : target.Source.Identity
            },
            Destination = new BackupDestinationConfig
            {
                Type = request.DestinationType,
                LocalPath = request.DestinationPath.Trim(),
                LocalIdentity = destinationChanged ? null : target.Destination.LocalIdentity
            }
        };
    }

    private static void Apply(
        BackupTaskConfig target,
        BackupTaskEditRequest request,
        bool sourceChanged,
        bool destinationChanged)
    {
        target.Name = request.Name.Trim();
        target.Source.LocalPath = request.SourcePath.Trim();
        target.Destination.Type = request.DestinationType;
        target.Destination.LocalPath = request.DestinationPath.Trim();

        target.Schedule.Mode = request.ScheduleMode;
        target.Schedule.TimeOfDay = request.TimeOfDay;
        target.Schedule.RunOnAppStartup = request.RunOnAppStartup;
        // Weekly days are deduplicated and sorted; every other mode stores an empty list.
        target.Schedule.DaysOfWeek = request.ScheduleMode == ScheduleMode.Weekly
            ? request.DaysOfWeek.Distinct().OrderBy(d => d).ToList()
            : [];
        if (target.Schedule.Mode == ScheduleMode.None)
        {
            // Mode None drops the anchor, and ValidateAndApply only restamps it for the other
            // modes.
            target.Schedule.AnchorUtc = null;
        }

        target.MissedRunPolicy = request.MissedRunPolicy;
        // Exclusions are rebuilt as new objects, so the task does not hold the request's list.
        target.Exclusions = request.Exclusions
            .Select(e => new BackupExclusion(e.Kind, e.Value, e.Enabled))
            .ToList();

        if (sourceChanged)
        {
            target.Source.Identity = null;
        }

        if (destinationChanged)
        {
            target.Destination.LocalIdentity = null;
        }

        // A change to either path clears the last-run and baseline fields and sets status to
        // NeverRun, so results recorded for the old paths are not kept.
        if (sourceChanged || destinationChanged)
        {
            ResetTrustedState(target);
        }
    }

    private static BackupTaskEditRequest WithDestinationPath(BackupTaskEditRequest request, string destinationPath)
    {
        // Copies every request field into a new days list and new exclusion objects, so candidate
        // requests never share collections with the caller's request.
        return new BackupTaskEditRequest
        {
            Name = request.Name,
            SourcePath = request.SourcePath,
            DestinationType = request.DestinationType,
            DestinationPath = destinationPath,
            ScheduleMode = request.ScheduleMode,
            TimeOfDay = request.TimeOfDay,
            DaysOfWeek = request.DaysOfWeek.ToList(),
            RunOnAppStartup = request.RunOnAppStartup,
            MissedRunPolicy = request.MissedRunPolicy,
            Exclusions = request.Exclusions
                .Select(e => new BackupExclusion(e.Kind, e.Value, e.Enabled))
                .ToList()
        };
    }

    private static bool CanTryTaskNamedChild(PreflightReport report)
    {
        // True only when every blocking issue is a cross-task destination overlap; issues of other
        // severities are ignored.
        return report.Issues
            .Where(i => i.Severity == PreflightSeverity.Block)
            .All(i => i.Code == PreflightCode.CrossTaskDestinationOverlap);
    }

    private static HashSet<Guid> FindDestinationContainerTaskIds(
        Guid targetId,
        string destinationPath,
        IEnumerable<BackupTaskConfig> allTasks,
        string? selectedParentPath)
    {
        var ids = new HashSet<Guid>();
        // A destination that cannot be parsed yields an empty set, so no container ids reach
        // preflight.
        if (!WindowsPath.TryParseAbsolute(destinationPath, out var destination, out _))
        {
            return ids;
        }

        NormalizedPath? selectedParent = null;
        if (!string.IsNullOrWhiteSpace(selectedParentPath)
            && WindowsPath.TryParseAbsolute(selectedParentPath, out var parsedSelectedParent, out _))
        {
            selectedParent = parsedSelectedParent;
        }

        foreach (var task in allTasks)
        {
            // The edited task itself and disabled tasks are never reported as containers.
            if (task.Id == targetId || !task.Enabled)
            {
                continue;
            }

            if (!WindowsPath.TryParseAbsolute(task.Destination.LocalPath, out var destinationTaskPath, out _))
            {
                continue;
            }

            // A task's id is added when StrictlyContains reports the candidate destination inside
            // that task's destination.
            var destinationStrictlyInsideTask = destinationTaskPath.StrictlyContains(destination);
            var taskIsSelectedParentAndContainsChild = selectedParent is not null
                && destinationTaskPath.Equals(selectedParent)
                && destinationTaskPath.StrictlyContains(destination);

            if (destinationStrictlyInsideTask || taskIsSelectedParentAndContainsChild)
            {
                ids.Add(task.Id);
            }
        }

        return ids;
    }

    private static string BuildTaskFolderName(BackupTaskEditRequest request)
    {
        // The name falls back to the last segment of the source path, then to "BackupTask", and
        // the result is then sanitized.
        var raw = request.Name.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = LastPathSegment(request.SourcePath);
        }

        return SanitizePathSegment(string.IsNullOrWhiteSpace(raw) ? "BackupTask" : raw);
    }

    private static string LastPathSegment(string path)
    {
        var trimmed = TrimPath(path);
        // Absolute paths use the parsed last segment; anything else falls back to
        // Path.GetFileName, and a null result becomes empty.
        if (WindowsPath.TryParseAbsolute(trimmed, out var parsed, out _) && parsed.Segments.Count > 0)
        {
            return parsed.Segments[^1];
        }

        return Path.GetFileName(trimmed) ?? "";
    }

    private static string SanitizePathSegment(string value)
    {
        var invalid = new HashSet<char>(['\\', '/', ':', '*', '?', '"', '<', '>', '|']);
        // Control characters and reserved Windows path characters become underscores, and trailing
        // dots and spaces are trimmed both before and after; e.g. "A:B?." becomes "A_B_".
        var cleaned = new string(value.Trim().TrimEnd('.', ' ')
            .Select(c => c < 32 || invalid.Contains(c) ? '_' : c)
            .ToArray())
            .Trim()
            .TrimEnd('.', ' ');

        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = "BackupTask";
        }

        // A name still rejected by IsUnsafeSegment gets one underscore appended, and if that is
        // rejected too the default name is used.
        if (WindowsPath.IsUnsafeSegment(cleaned))
        {
            cleaned += "_";
        }

        return WindowsPath.IsUnsafeSegment(cleaned) ? "BackupTask" : cleaned;
    }

    private static string CombineWindowsPath(string parent, string child)
    {
        var trimmedParent = parent.Trim();
        // A backslash is added only when the parent has no trailing separator: "D:\Backups" plus
        // "Photos" gives "D:\Backups\Photos", while "D:\" gives "D:\Photos".
        return trimmedParent.EndsWith('\\') || trimmedParent.EndsWith('/')
            ? trimmedParent + child
            : trimmedParent + "\\" + child;
    }

    private static void ResetTrustedState(BackupTaskConfig target)
    {
        target.LastStartedAt = null;
        target.LastFinishedAt = null;
        target.LastSuccessfulRunAt = null;
        target.LastSuccessfulRunId = null;
        target.LastSuccessfulFileCount = null;
        target.LastSuccessfulTotalBytes = null;
        target.BaselineCompletedAt = null;
        target.LastStatus = BackupRunStatus.NeverRun;
    }

    private static bool PathsEquivalent(string left, string right)
    {
        var l = TrimPath(left);
        var r = TrimPath(right);
        // Two absolute paths compare by their parsed form; otherwise the trimmed strings compare
        // case-insensitively, e.g. "data\" and "DATA" match.
        return WindowsPath.TryParseAbsolute(l, out var lp, out _) && WindowsPath.TryParseAbsolute(r, out var rp, out _)
            ? lp.Equals(rp)
            : string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimPath(string path)
    {
        // Null becomes empty, and trailing directory separator characters of the running platform
        // are removed.
        return (path ?? "").Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string ScheduleSignature(ScheduleConfig schedule)
    {
        var days = string.Join(",", schedule.DaysOfWeek.OrderBy(d => d));
        // Produces e.g. "Weekly|09:30|" followed by the sorted days; RunOnAppStartup is not
        // included, so changing only that keeps the anchor.
        return $"{schedule.Mode}|{schedule.TimeOfDay:HH\\:mm}|{days}";
    }

    private sealed record DestinationResolution(
        string AppliedDestinationPath,
        PreflightReport Report,
        bool UsedTaskFolderUnderSelectedParent);
}
