/*
 * Keeps a backup task's maintenance list up to date, deletes requested items from the backup
 * destination, and adopts existing destination content as a baseline. Deletion and adoption both
 * pass a safety gate first; if it fails, they return the stored document and a message instead of
 * acting. Deletion rescans through the refresh service and keeps only the requested items that are
 * still listed. It hands those to the delete engine, then saves the document and appends one log
 * record. The refresh service gets this class's store and clock, so both read and write the same
 * per-task file.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Exclusions;
using Dallavio.Core.Maintenance;
using Dallavio.Core.Planning;
using Dallavio.Core.Preflight;
using Dallavio.Core.Progress;
using Dallavio.Core.Providers;
using Dallavio.Core.Scanning;
using Dallavio.Infrastructure.Logging;
using Dallavio.Infrastructure.Storage;

namespace Dallavio.Infrastructure.Application;

public sealed class MaintenanceOperationService
{
    private readonly ISourceScanner _scanner;
    private readonly Func<string, IBackupDestinationProvider> _providerFactory;
    private readonly Func<string, ISourceFileReader> _readerFactory;
    private readonly MaintenanceStore _store;
    private readonly MaintenanceRefreshService _refresh;
    private readonly IStorageIdentityProbe? _identityProbe;
    private readonly JsonlLog _log;
    private readonly Func<DateTimeOffset> _clock;

    public MaintenanceOperationService(
        AppPaths paths,
        ISourceScanner scanner,
        Func<string, IBackupDestinationProvider> providerFactory,
        Func<string, ISourceFileReader> readerFactory,
        IStorageIdentityProbe? identityProbe = null,
        Func<DateTimeOffset>? clock = null)
    {
        _scanner = scanner; _providerFactory = providerFactory; _readerFactory = readerFactory;
        _store = new MaintenanceStore(paths);
        // The same store instance and the caller's clock (which may be null) are passed on, so
        // refreshes started here and directly save to one file.
        _refresh = new(scanner, providerFactory, _store, clock);
        _identityProbe = identityProbe;
        _log = new(paths.MaintenanceLogFile);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<MaintenanceDocument> RefreshAsync(BackupTaskConfig task, CancellationToken cancellationToken)
        => _refresh.RefreshAsync(task, cancellationToken);

    public async Task<MaintenanceDeleteOperationResult> DeleteAsync(
        BackupTaskConfig task,
        IReadOnlyList<BackupTaskConfig> allTasks,
        IReadOnlyList<MaintenanceItem> requested,
        IProgress<MaintenanceProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The id links this call to its single log record, and startedAt is taken before
        // validation, so the logged span includes the scans.
        var operationId = Guid.NewGuid();
        var startedAt = _clock();
        Report(progress, MaintenanceProgressPhase.Validating, requested.Count);
        var safety = ValidateSafety(task, allTasks);
        // A non-null string is a blocking reason, so the stored document is returned unchanged and
        // nothing is scanned.
        if (safety is not null)
        {
            var loaded = _store.Load(task.Id);
            WriteLog(operationId, task, startedAt, requested.Count, new(), safety);
            return new() { Document = loaded, Message = safety };
        }
        // With no baseline nothing is deleted. The refresh still runs and saves, so the caller
        // gets a current list. The adoption flag is then forced on whatever the destination holds,
        // and the document is saved a second time.
        if (task.BaselineCompletedAt is null)
        {
            var refreshed = await _refresh.RefreshAsync(task, cancellationToken).ConfigureAwait(false);
            refreshed.RequiresBaselineAdoption = true;
            _store.Save(task.Id, refreshed);
            const string message = "Adopt the existing backup folder before deleting maintenance items.";
            WriteLog(operationId, task, startedAt, requested.Count, new(), message);
            return new() { Document = refreshed, Message = message };
        }
        var current = await _refresh.RefreshAsync(task, cancellationToken).ConfigureAwait(false);
        // The list is refreshed just before deleting, and an incomplete scan returns the
        // previously stored items marked incomplete, so stale entries cannot drive deletion.
        if (!current.LastScanComplete)
        {
            const string message = "The current source or destination scan is incomplete; deletion was blocked.";
            WriteLog(operationId, task, startedAt, requested.Count, new(), message);
            return new() { Document = current, Message = message };
        }
        // Keys use path and kind, compared case-insensitively, so a request still matches after
        // the item's reason changed; TryAdd keeps the first of any duplicate keys.
        var currentItems = new Dictionary<string, MaintenanceItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in current.Items) currentItems.TryAdd(ItemKey(item), item);
        var pending = new List<MaintenanceItem>(requested.Count);
        var result = new MaintenanceDeleteResult();
        foreach (var item in requested)
        {
            // The fresh item, not the requested copy, is queued, so the engine sees current
            // metadata. Requests missing from the fresh list are recorded as skipped without
            // touching the destination. For example, 5 requested with 4 still listed gives 4
            // pending and 1 skipped.
            if (currentItems.TryGetValue(ItemKey(item), out var currentItem)) pending.Add(currentItem);
            else result.Items.Add(new(item.RelativePath, MaintenanceDeleteOutcome.SkippedNoLongerPending));
        }
        Report(progress, MaintenanceProgressPhase.Deleting, requested.Count, pending.Count);
        if (pending.Count > 0)
        {
            var engine = new MaintenanceDeleteService(_providerFactory(task.Destination.LocalPath), _readerFactory(task.Source.LocalPath));
            // Engine outcomes are added after the skipped entries, and its cancellation flag is
            // copied into the combined result that gets logged.
            var engineResult = await engine.DeleteAsync(pending, true, current.LastScanComplete, progress, cancellationToken).ConfigureAwait(false);
            result.Items.AddRange(engineResult.Items);
            result.Cancelled = engineResult.Cancelled;
        }
        Report(progress, MaintenanceProgressPhase.Refreshing, requested.Count, pending.Count, result.Items.Count, result);
        // The pruner receives the pending list and the outcomes; the document is then re-stamped
        // and saved, so the stored file is written after this deletion.
        MaintenanceDocumentPruner.RemoveDeleted(current, pending, result);
        current.GeneratedAtUtc = _clock();
        _store.Save(task.Id, current);
        WriteLog(operationId, task, startedAt, requested.Count, result, null);
        Report(progress, MaintenanceProgressPhase.Finished, requested.Count, pending.Count, result.Items.Count, result);
        return new() { DeleteResult = result, Document = current };
    }

    public async Task<MaintenanceAdoptResult> AdoptAsync(
        BackupTaskConfig task,
        IReadOnlyList<BackupTaskConfig> allTasks,
        IProgress<MaintenanceProgress>? progress,
        CancellationToken cancellationToken)
    {
        var safety = ValidateSafety(task, allTasks);
        // A safety failure returns before any progress is reported, whereas DeleteAsync reports
        // Validating first.
        if (safety is not null) return new() { Document = _store.Load(task.Id), Message = safety };
        Report(progress, MaintenanceProgressPhase.Validating, 0);
        // The scans run directly rather than through the refresh service, so an incomplete scan
        // leaves the stored document as it was instead of marking it incomplete.
        var source = await _scanner.ScanAsync(task, cancellationToken).ConfigureAwait(false);
        var destination = await _providerFactory(task.Destination.LocalPath).ScanAsync(cancellationToken).ConfigureAwait(false);
        if (!source.IsComplete || !destination.IsComplete)
            return new() { Document = _store.Load(task.Id), Message = "A complete source and destination scan is required before adoption." };
        // An empty destination has nothing to adopt, and the baseline date stays unset.
        if (destination.Items.Count == 0)
            return new() { Document = _store.Load(task.Id), Message = "The backup folder is empty; adoption is not required." };
        var generatedAt = _clock();
        var plan = new ChangePlanBuilder(ChangeDetectionOptions.Default, new ExclusionMatcher(task.Exclusions)).Build(source, destination);
        // The reason passed is PreExistingDestinationContent, and unlike a refresh, no earlier
        // FirstDetectedAt or Status values are carried over.
        var items = new MaintenanceListBuilder().Build(task.Id, plan, generatedAt, MaintenanceReason.PreExistingDestinationContent);
        var document = new MaintenanceDocument { LastScanComplete = true, RequiresBaselineAdoption = false, GeneratedAtUtc = generatedAt, Items = items };
        _store.Save(task.Id, document);
        // Only the in-memory task is changed; this method does not save the task configuration, so
        // persisting the new baseline is left to the caller.
        task.BaselineCompletedAt = generatedAt;
        Report(progress, MaintenanceProgressPhase.Finished, 0);
        return new() { Adopted = true, Document = document };
    }

    /// <summary>
    /// Returns the first blocking reason, or null. Only preflight issues of Block severity count.
    /// Identity checks run only when a probe was supplied, source before destination, and only a
    /// Mismatch result blocks.
    /// </summary>
    private string? ValidateSafety(BackupTaskConfig task, IReadOnlyList<BackupTaskConfig> allTasks)
    {
        var pathIssue = PathPreflight.Validate(task, allTasks).Issues.FirstOrDefault(i => i.Severity == PreflightSeverity.Block);
        if (pathIssue is not null) return pathIssue.Message;
        if (_identityProbe is null) return null;
        var source = DriveIdentity.Compare(task.Source.Identity, _identityProbe.GetIdentity(task.Source.LocalPath));
        if (source == DriveIdentityComparison.Mismatch) return "The source drive identity does not match the task configuration.";
        var destination = DriveIdentity.Compare(task.Destination.LocalIdentity, _identityProbe.GetIdentity(task.Destination.LocalPath));
        return destination == DriveIdentityComparison.Mismatch ? "The backup drive identity does not match the task configuration." : null;
    }

    private void WriteLog(Guid operationId, BackupTaskConfig task, DateTimeOffset startedAt, int requestedCount, MaintenanceDeleteResult result, string? message)
    {
        // Every exception is swallowed, so a failed log write cannot turn a finished delete or a
        // block message into a failed call.
        try
        {
            // Outcomes are counted by enum name, and FailurePaths lists up to 25 paths whose
            // outcome is not Deleted, skipped ones included. For example, 2 Deleted and 1
            // SkippedNoLongerPending give FailedCount 1 and one failure path.
            var counts = result.Items.GroupBy(i => i.Outcome).ToDictionary(g => g.Key.ToString(), g => g.Count());
            var failures = result.Items.Where(i => i.Outcome != MaintenanceDeleteOutcome.Deleted).Take(25).Select(i => i.RelativePath).ToArray();
            _log.Append(new
            {
                OperationId = operationId, TaskId = task.Id, TaskName = task.Name, StartedAtUtc = startedAt, CompletedAtUtc = _clock(),
                RequestedCount = requestedCount, DeletedCount = result.DeletedCount, FailedCount = result.Items.Count - result.DeletedCount,
                Cancelled = result.Cancelled, Outcomes = counts, FailurePaths = failures, Message = message
            });
        }
        catch { }
    }

    private static string ItemKey(MaintenanceItem item) => $"{item.RelativePath}|{item.Kind}";

    /// <summary>
    /// Skipped counts every result that is not Deleted; without a result, both counts are zero.
    /// </summary>
    private static void Report(IProgress<MaintenanceProgress>? progress, MaintenanceProgressPhase phase, int requested, int total = 0, int completed = 0, MaintenanceDeleteResult? result = null)
        => progress?.Report(new()
        {
            Phase = phase, RequestedCount = requested, TotalCount = total,
            CompletedCount = completed, DeletedCount = result?.DeletedCount ?? 0, SkippedCount = result is null ? 0 : result.Items.Count - result.DeletedCount
        });
}
