/*
 * Holds the per-task maintenance document and reads and writes it as a JSON file at a path derived
 * from the task id.
 */
using Dallavio.Core.Maintenance;
using Dallavio.Infrastructure.Storage;

namespace Dallavio.Infrastructure.Application;

public sealed class MaintenanceDocument
{
    public bool LastScanComplete { get; set; }
    public bool RequiresBaselineAdoption { get; set; }
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public List<MaintenanceItem> Items { get; set; } = [];
}

public sealed class MaintenanceStore
{
    private readonly AppPaths _paths;
    private readonly JsonDocumentStore _store = new();
    public MaintenanceStore(AppPaths paths) { _paths = paths; }

    public MaintenanceDocument Load(Guid taskId)
    {
        var result = _store.Load<MaintenanceDocument>(_paths.MaintenanceFile(taskId));
        // Any load result that is not Ok yields an empty document with both flags false and no
        // items.
        return result.IsOk ? result.Data! : new();
    }

    public void Save(Guid taskId, MaintenanceDocument document)
    {
        // The task's data directory is created first, so the first save for a new task has a
        // folder to write into.
        Directory.CreateDirectory(_paths.TaskDataDirectory(taskId));
        _store.Save(_paths.MaintenanceFile(taskId), document);
    }
}
