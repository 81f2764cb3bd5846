/*
 * Rebuilds a task's maintenance list by scanning the source and then the destination, building a
 * change plan with the task's exclusions, and turning that plan into maintenance items. The result
 * is saved through the shared store. Items that match an earlier stored entry keep that entry's
 * first-detection time and status. If either scan is incomplete, the previously stored document is
 * kept, marked incomplete, and saved.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Exclusions;
using Dallavio.Core.Maintenance;
using Dallavio.Core.Planning;
using Dallavio.Core.Providers;
using Dallavio.Core.Scanning;

namespace Dallavio.Infrastructure.Application;

public sealed class MaintenanceRefreshService
{
    private readonly ISourceScanner _scanner;
    private readonly Func<string, IBackupDestinationProvider> _providerFactory;
    private readonly MaintenanceStore _store;
    private readonly Func<DateTimeOffset> _clock;

    public MaintenanceRefreshService(ISourceScanner scanner, Func<string, IBackupDestinationProvider> providerFactory, MaintenanceStore store, Func<DateTimeOffset>? clock = null)
    { _scanner = scanner; _providerFactory = providerFactory; _store = store; _clock = clock ?? (() => DateTimeOffset.UtcNow); }

    public async Task<MaintenanceDocument> RefreshAsync(BackupTaskConfig task, CancellationToken cancellationToken)
    {
        // The previous document is loaded first; it supplies carried-over metadata on success and
        // is the value returned when a scan falls short.
        var previous = _store.Load(task.Id);
        var generatedAt = _clock();
        var source = await _scanner.ScanAsync(task, cancellationToken).ConfigureAwait(false);
        // An incomplete source scan skips the destination scan entirely. The old items stay as
        // they were, with a new timestamp and LastScanComplete false.
        if (!source.IsComplete) { previous.LastScanComplete = false; previous.GeneratedAtUtc = generatedAt; _store.Save(task.Id, previous); return previous; }
        var destination = await _providerFactory(task.Destination.LocalPath).ScanAsync(cancellationToken).ConfigureAwait(false);
        if (!destination.IsComplete) { previous.LastScanComplete = false; previous.GeneratedAtUtc = generatedAt; _store.Save(task.Id, previous); return previous; }
        var plan = new ChangePlanBuilder(ChangeDetectionOptions.Default, new ExclusionMatcher(task.Exclusions)).Build(source, destination);
        var document = BuildDocument(task, plan, previous, generatedAt);
        // Adoption is needed only when no baseline exists and the destination already holds items.
        document.RequiresBaselineAdoption = task.BaselineCompletedAt is null && destination.Items.Count > 0;
        _store.Save(task.Id, document);
        return document;
    }

    public static MaintenanceDocument BuildDocument(BackupTaskConfig task, BackupChangePlan plan, MaintenanceDocument? previous, DateTimeOffset generatedAtUtc)
    {
        var items = new MaintenanceListBuilder().Build(task.Id, plan, generatedAtUtc);
        if (previous is not null && previous.Items.Count > 0) PreserveExistingMetadata(items, previous);
        return new() { LastScanComplete = true, RequiresBaselineAdoption = false, GeneratedAtUtc = generatedAtUtc, Items = items };
    }

    /// <summary>
    /// Only FirstDetectedAt and Status come from the old item; every other field comes from the
    /// fresh scan. For example, an item first seen at T1 and found again at T2 keeps
    /// FirstDetectedAt T1 and gets LastDetectedAt T2. An item whose reason changed does not match
    /// and starts over.
    /// </summary>
    private static void PreserveExistingMetadata(List<MaintenanceItem> refreshed, MaintenanceDocument previous)
    {
        var prior = new Dictionary<string, MaintenanceItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in previous.Items) prior.TryAdd(ItemKey(item), item);
        for (var i = 0; i < refreshed.Count; i++)
            if (prior.TryGetValue(ItemKey(refreshed[i]), out var old))
            {
                var item = refreshed[i];
                refreshed[i] = new()
                {
                    TaskId = item.TaskId,
                    RelativePath = item.RelativePath,
                    Kind = item.Kind,
                    Reason = item.Reason,
                    SizeBytes = item.SizeBytes,
                    ChildFileCount = item.ChildFileCount,
                    ChildDirectoryCount = item.ChildDirectoryCount,
                    TotalBytes = item.TotalBytes,
                    FirstDetectedAt = old.FirstDetectedAt,
                    LastDetectedAt = item.LastDetectedAt,
                    Status = old.Status
                };
            }
    }

    /// <summary>
    /// Reason is part of the key here, unlike the operation service's key.
    /// </summary>
    private static string ItemKey(MaintenanceItem item) => $"{item.RelativePath}|{item.Kind}|{item.Reason}";
}
