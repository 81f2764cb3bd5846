/*
 * Holds the task list and runs backups and maintenance for the app, letting each task have at most
 * one operation at a time. Backup runs and maintenance operations both register a cancellation
 * source in one dictionary keyed by task id. A second request for a busy task gets null or a
 * "busy" result instead of running. Stop cancels one registered source, and Dispose cancels all of
 * them. Tasks are read from the task store on construction and on Reload, and are saved only when
 * SaveTasks is called.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Maintenance;
using Dallavio.Core.Progress;
using Dallavio.Core.Providers;
using Dallavio.Infrastructure.Application;
using Dallavio.Infrastructure.Scheduling;
using Dallavio.Infrastructure.Storage;
using Dallavio.Infrastructure.Windows;
using Dallavio.Providers.Local.Destination;
using Dallavio.Providers.Local.Scanning;
using System.Collections.Concurrent;

namespace Dallavio.App.Services;

public sealed class AppServices : IDisposable
{
    private readonly AppPaths _paths;
    private readonly BackupRunner _runner;
    private readonly TaskStore _taskStore;
    private readonly MaintenanceStore _maintenanceStore;
    private readonly MaintenanceOperationService _maintenanceOperations;
    private readonly BackupQueue _queue = new();
    private readonly LocalSourceScanner _scanner = new();
    /// <summary>
    /// One entry per busy task, shared by backup runs and maintenance operations, so a task cannot
    /// do both at once. The operation that adds an entry also removes it and owns the source.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();
    /// <summary>
    /// 0 while live and 1 once disposed; an int so Interlocked.Exchange can flip it atomically.
    /// </summary>
    private int _disposed;

    public AppServices(AppPaths? paths = null)
    {
        _paths = paths ?? new AppPaths();
        _paths.EnsureCreated();
        _taskStore = new TaskStore(_paths);
        _maintenanceStore = new MaintenanceStore(_paths);
        _runner = new BackupRunner(_paths, _scanner, root => new LocalFolderProvider(root), root => new LocalSourceFileReader(root), _queue, new WindowsStorageIdentityProbe());
        _maintenanceOperations = new MaintenanceOperationService(_paths, _scanner, root => new LocalFolderProvider(root), root => new LocalSourceFileReader(root), new WindowsStorageIdentityProbe());
        Tasks = [];
        Reload();
    }

    public List<BackupTaskConfig> Tasks { get; private set; }
    public bool RecoveryMode { get; private set; }
    public bool SchedulerPaused { get; set; }
    public void Reload()
    {
        // Tasks still takes whatever was loaded even when the store reports corruption; the status
        // only sets RecoveryMode.
        var loadStatus = _taskStore.TryLoad(out var loaded);
        // True when the primary file was corrupt and the backup was used, or when both copies were
        // corrupt.
        RecoveryMode = loadStatus is StoreReadStatus.CorruptPrimaryUsedBackup or StoreReadStatus.BothCorrupt;
        Tasks = loaded;
    }

    public void SaveTasks() => _taskStore.Save(Tasks);

    public bool IsRunning(Guid taskId) => _running.ContainsKey(taskId);
    public bool AnyOperationRunning => !_running.IsEmpty;

    public async Task<BackupRunSummary?> RunAsync(BackupTaskConfig task, bool scheduled, IProgress<BackupProgress>? progress)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var cts = new CancellationTokenSource();
        // TryAdd fails when the task id is already registered. The new source is then discarded
        // and null tells the caller the task is busy.
        if (!_running.TryAdd(task.Id, cts))
        {
            cts.Dispose();
            return null;
        }
        // The runner gets a copy of the task list, so edits to Tasks during the run don't reach
        // it.
        try { return await _runner.RunAsync(task, [.. Tasks], scheduled, progress, cts.Token); }
        finally { _running.TryRemove(task.Id, out _); cts.Dispose(); }
    }

    /// <summary>
    /// Does nothing when the task is not running, or when its operation has just released its
    /// cancellation source.
    /// </summary>
    public void Stop(Guid taskId)
    {
        // The owning operation may dispose the source between TryGetValue and Cancel, so that
        // exception is swallowed.
        if (_running.TryGetValue(taskId, out var cts))
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
    public MaintenanceDocument LoadMaintenance(Guid taskId) => _maintenanceStore.Load(taskId);

    public async Task<MaintenanceDocument> RefreshMaintenanceAsync(
        BackupTaskConfig task,
        CancellationToken cancellationToken = default)
    {
        MaintenanceDocument? result = null;
        await RunMaintenanceOperationAsync(task.Id, cancellationToken, async ct =>
        {
            result = await Task.Run(
                () => _maintenanceOperations.RefreshAsync(task, ct),
                ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // A null result means the task was already registered or the queue did not run the
        // operation.
        return result ?? throw new InvalidOperationException("This task is already busy.");
    }

    public async Task<MaintenanceDeleteOperationResult> DeleteMaintenanceAsync(
        BackupTaskConfig task,
        IReadOnlyList<MaintenanceItem> selected,
        IProgress<MaintenanceProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The snapshot is taken before the operation starts, so the delete works against the task
        // list as it stood when requested.
        var taskSnapshot = Tasks.ToList();
        MaintenanceDeleteOperationResult? result = null;

        await RunMaintenanceOperationAsync(task.Id, cancellationToken, async ct =>
        {
            result = await Task.Run(
                () => _maintenanceOperations.DeleteAsync(
                    task,
                    taskSnapshot,
                    selected,
                    progress,
                    ct),
                ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        return result ?? new MaintenanceDeleteOperationResult
        {
            Document = LoadMaintenance(task.Id),
            Message = "This task is already busy."
        };
    }

    public async Task<MaintenanceAdoptResult> AdoptMaintenanceBaselineAsync(
        BackupTaskConfig task,
        IProgress<MaintenanceProgress>? progress,
        CancellationToken cancellationToken)
    {
        var taskSnapshot = Tasks.ToList();
        MaintenanceAdoptResult? result = null;
        var previousBaseline = task.BaselineCompletedAt;

        await RunMaintenanceOperationAsync(task.Id, cancellationToken, async ct =>
        {
            result = await Task.Run(
                () => _maintenanceOperations.AdoptAsync(
                    task,
                    taskSnapshot,
                    progress,
                    ct),
                ct).ConfigureAwait(false);

            // Only a successful adopt is saved. If saving fails, the baseline value read before
            // the operation is put back on the task, and the exception propagates to the caller.
            if (result.Adopted)
            {
                try
                {
                    SaveTasks();
                }
                catch
                {
                    task.BaselineCompletedAt = previousBaseline;
                    throw;
                }
            }
        }).ConfigureAwait(false);

        return result ?? new MaintenanceAdoptResult
        {
            Document = LoadMaintenance(task.Id),
            Message = "This task is already busy."
        };
    }

    public string SourcePath(BackupTaskConfig t) => t.Source.LocalPath;
    public string DestinationPath(BackupTaskConfig t) => t.Destination.LocalPath;
    public string LogsDirectory => _paths.LogsDirectory;

    private async Task RunMaintenanceOperationAsync(
        Guid taskId,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> operation)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Linking lets both the caller's token and Stop/Dispose cancel the operation. The using
        // disposes the source only after the finally block has removed it from the dictionary.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (!_running.TryAdd(taskId, linked))
            return;

        try
        {
            // The queue is given the linked token, so the operation's ct observes either
            // cancellation path.
            await _queue.TryRunAsync(taskId, operation, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            _running.TryRemove(taskId, out _);
        }
    }

    public void Dispose()
    {
        // Exchange returns the old value, so only the first call proceeds; repeated calls return
        // at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Sources are cancelled but not disposed here, because each operation disposes its own.
        foreach (var cancellation in _running.Values)
        {
            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The operation released its cancellation source after starting
                // disposal. Continue cancelling the remaining operations.
            }
        }
    }
}
