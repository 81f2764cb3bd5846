/*
 * Runs one backup task inside a per-task queue slot. It first finds how other enabled tasks'
 * destinations nest with this one and runs path preflight. A blocked preflight becomes a Blocked
 * result; otherwise it builds a run context with a provider, a reader and drive-identity
 * comparisons, and hands it to BackupExecutor. Either result then goes through PersistAfterRun,
 * which saves the whole task list, refreshes maintenance data when allowed and writes the run log.
 * The task object is changed here (blocked status, captured identities) before it is saved with
 * that list.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Execution;
using Dallavio.Core.Paths;
using Dallavio.Core.Preflight;
using Dallavio.Core.Progress;
using Dallavio.Core.Providers;
using Dallavio.Core.Scanning;
using Dallavio.Infrastructure.Scheduling;
using Dallavio.Infrastructure.Storage;

namespace Dallavio.Infrastructure.Application;

/// <summary>
/// Composes task/option loading, scanning, provider execution, persistence, maintenance refresh, and logging
/// while serializing same-task runs.
/// </summary>
public sealed class BackupRunner
{
    private readonly AppPaths _paths;
    private readonly ISourceScanner _scanner;
    /// <summary>
    /// Keyed by the destination's local path; the reader factory below is keyed by the source's
    /// local path.
    /// </summary>
    private readonly Func<string, IBackupDestinationProvider> _providerFactory;
    private readonly Func<string, ISourceFileReader> _readerFactory;
    private readonly BackupQueue _queue;
    private readonly TaskStore _taskStore;
    private readonly MaintenanceStore _maintenanceStore;
    private readonly RunLog _runLog;
    private readonly IStorageIdentityProbe? _identityProbe;

    public BackupRunner(
        AppPaths paths,
        ISourceScanner scanner,
        Func<string, IBackupDestinationProvider> providerFactory,
        Func<string, ISourceFileReader> readerFactory,
        BackupQueue queue,
        IStorageIdentityProbe? identityProbe = null)
    {
        _paths = paths;
        _scanner = scanner;
        _providerFactory = providerFactory;
        _readerFactory = readerFactory;
        _queue = queue;
        _identityProbe = identityProbe;
        _taskStore = new TaskStore(paths);
        _maintenanceStore = new MaintenanceStore(paths);
        _runLog = new RunLog(paths);
    }

    /// <summary>
    /// Returns null when the queue reports that it did not start the work, and also if the work
    /// started but set no result.
    /// </summary>
    public async Task<BackupRunSummary?> RunAsync(
        BackupTaskConfig task,
        IReadOnlyList<BackupTaskConfig> allTasks,
        bool scheduled,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Set from inside the queued delegate, because TryRunAsync itself only reports whether the
        // work was started.
        BackupRunResult? captured = null;

        var started = await _queue.TryRunAsync(
            task.Id,
            async ct =>
            {
                // Lists other enabled tasks whose destination contains, or is contained by, this
                // task's destination.
                var relationships = FindDestinationRelationships(task, allTasks);
                // Preflight does not report these tasks as overlapping destinations.
                var ignoredDestinationOverlapTaskIds = relationships
                    .Select(item => item.TaskId)
                    .ToHashSet();

                var preflight = PathPreflight.Validate(task, allTasks, ignoredDestinationOverlapTaskIds);
                if (preflight.IsBlocked)
                {
                    var blockedResult = CreatePreflightFailure(task, preflight, progress);
                    // Blocked runs are still saved and logged, so the task's Blocked status and
                    // timestamps reach the task store and the run log.
                    PersistAfterRun(task, allTasks, blockedResult);
                    captured = blockedResult;
                    return;
                }

                var provider = _providerFactory(task.Destination.LocalPath);
                var reader = _readerFactory(task.Source.LocalPath);
                // May store a first-seen identity on the task, which PersistAfterRun then saves
                // with the task list.
                var (sourceIdentity, destinationIdentity) = CompareIdentities(task);

                // Protected roots come only from tasks whose destination lies inside this one.
                // They are made distinct case-insensitively: with this destination D:\Backup,
                // tasks writing to D:\Backup\Photos and d:\backup\photos give a single "Photos".
                var context = new BackupRunContext
                {
                    Scanner = _scanner,
                    SourceReader = reader,
                    Provider = provider,
                    IsScheduledRun = scheduled,
                    SourceIdentity = sourceIdentity,
                    DestinationIdentity = destinationIdentity,
                    PathPreflightReport = preflight,
                    ProtectedDestinationRelativeRoots = relationships
                        .Where(item => item.ProtectedRelativeRoot is not null)
                        .Select(item => item.ProtectedRelativeRoot!)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                };

                var executor = new BackupExecutor();
                var result = await executor.RunAsync(task, context, progress, ct).ConfigureAwait(false);
                PersistAfterRun(task, allTasks, result);
                captured = result;
            },
            cancellationToken).ConfigureAwait(false);

        // When the queue did not start the work, null is returned even if a result was somehow
        // captured.
        return started ? captured?.Summary : null;
    }

    private static BackupRunResult CreatePreflightFailure(
        BackupTaskConfig task,
        PreflightReport preflight,
        IProgress<BackupProgress>? progress)
    {
        // No work runs between the two timestamps, so StartedAt and FinishedAt are almost the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        var summary = new BackupRunSummary
        {
            TaskId = task.Id,
            StartedAt = now,
            FinishedAt = DateTimeOffset.UtcNow,
            Status = BackupRunStatus.Blocked,
            Message = "Preflight blocked: " + string.Join("; ", preflight.Issues.ConvertAll(issue => issue.Message))
        };

        task.LastStartedAt = now;
        task.LastFinishedAt = summary.FinishedAt;
        task.LastStatus = BackupRunStatus.Blocked;

        // A single Preflight-phase report lets listeners see the run ID of a run that never got
        // past preflight.
        progress?.Report(new BackupProgress
        {
            TaskId = task.Id,
            RunId = summary.RunId,
            Phase = BackupProgressPhase.Preflight
        });

        return new BackupRunResult { Summary = summary };
    }

    private void PersistAfterRun(
        BackupTaskConfig task,
        IReadOnlyList<BackupTaskConfig> allTasks,
        BackupRunResult result)
    {
        // Rebuilds the list in its original order with this task replacing the entry that has the
        // same Id. With tasks A, B, C and this task B, the saved list is A, B(this), C; if no Id
        // matches, the task is appended at the end.
        var updated = new List<BackupTaskConfig>(allTasks.Count);
        var found = false;
        foreach (var candidate in allTasks)
        {
            if (candidate.Id == task.Id)
            {
                updated.Add(task);
                found = true;
            }
            else
            {
                updated.Add(candidate);
            }
        }
        if (!found)
        {
            updated.Add(task);
        }

        _taskStore.Save(updated);

        // A refresh needs both the executor's permission and a plan; blocked preflight results set
        // neither, so they leave maintenance data untouched.
        if (result.MaintenanceRefreshAllowed && result.Plan is not null)
        {
            var existing = _maintenanceStore.Load(task.Id);
            var refreshed = MaintenanceRefreshService.BuildDocument(task, result.Plan, existing, DateTimeOffset.UtcNow);
            _maintenanceStore.Save(task.Id, refreshed);
        }

        // The run log is written last, after the task list and maintenance data have been saved.
        _runLog.Write(result);
    }

    /// <summary>
    /// Without a probe, both sides report Weak and nothing is captured.
    /// </summary>
    private (DriveIdentityComparison Source, DriveIdentityComparison Destination) CompareIdentities(BackupTaskConfig task)
    {
        if (_identityProbe is null)
        {
            return (DriveIdentityComparison.Weak, DriveIdentityComparison.Weak);
        }

        var source = CompareOrCapture(task.Source.LocalPath, task.Source.Identity, id => task.Source.Identity = id);
        var destination = CompareOrCapture(task.Destination.LocalPath, task.Destination.LocalIdentity, id => task.Destination.LocalIdentity = id);
        return (source, destination);
    }

    private DriveIdentityComparison CompareOrCapture(
        string path,
        StorageLocationIdentity? stored,
        Action<StorageLocationIdentity> capture)
    {
        // A probe that cannot identify the path gives Weak and stores nothing.
        var current = _identityProbe!.GetIdentity(path);
        if (current is null)
        {
            return DriveIdentityComparison.Weak;
        }

        // On the first sighting, the identity is given a confidence and stored, but it reports
        // Weak because there is nothing yet to compare against.
        if (stored is null)
        {
            current.Confidence = DriveIdentity.ComputeConfidence(current);
            capture(current);
            return DriveIdentityComparison.Weak;
        }

        return DriveIdentity.Compare(stored, current);
    }

    private static IReadOnlyList<DestinationRelationship> FindDestinationRelationships(
        BackupTaskConfig task,
        IReadOnlyList<BackupTaskConfig> allTasks)
    {
        // If this destination is not an absolute Windows path, there are no relationships, so no
        // tasks are excused from overlap checks and no roots are protected.
        if (!WindowsPath.TryParseAbsolute(task.Destination.LocalPath, out var target, out _))
        {
            return Array.Empty<DestinationRelationship>();
        }

        var items = new List<DestinationRelationship>();
        foreach (var other in allTasks)
        {
            // Skips this task itself and any disabled task.
            if (other.Id == task.Id || !other.Enabled)
            {
                continue;
            }

            if (!WindowsPath.TryParseAbsolute(other.Destination.LocalPath, out var candidate, out _))
            {
                continue;
            }

            if (target.StrictlyContains(candidate))
            {
                // Takes the candidate's segments beyond this destination's depth. With this
                // destination D:\Backup and the candidate D:\Backup\Photos\2020, this gives
                // "Photos\2020". A path that fails normalization is not recorded at all.
                if (WindowsPath.TryNormalizeRelative(string.Join('\\', candidate.Segments.Skip(target.Segments.Count)), out var relative, out _))
                {
                    items.Add(new DestinationRelationship(other.Id, relative));
                }
            }
            else if (candidate.StrictlyContains(target))
            {
                // A destination that contains this one is recorded with no protected root, so it
                // is only excused from preflight overlap reporting.
                items.Add(new DestinationRelationship(other.Id, null));
            }
        }

        return items;
    }

    /// <summary>
    /// A null ProtectedRelativeRoot marks a task whose destination contains this task's
    /// destination.
    /// </summary>
    private sealed record DestinationRelationship(Guid TaskId, string? ProtectedRelativeRoot);
}
