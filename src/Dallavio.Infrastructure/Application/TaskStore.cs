/*
 * Loads and saves the full list of backup task configurations as a single JSON document.
 */
using Dallavio.Core.Domain;
using Dallavio.Infrastructure.Storage;

namespace Dallavio.Infrastructure.Application;

public sealed class TaskListDocument
{
    public List<BackupTaskConfig> Tasks { get; set; } = [];
}

public sealed class TaskStore
{
    private readonly AppPaths _paths;
    private readonly JsonDocumentStore _store = new();

    public TaskStore(AppPaths paths) { _paths = paths; }

    public StoreReadStatus TryLoad(out List<BackupTaskConfig> tasks)
    {
        var result = _store.Load<TaskListDocument>(_paths.TasksFile);
        // Any status other than Ok yields an empty list, so callers must check the returned status
        // to tell a missing or unreadable file apart from having no tasks.
        tasks = result.Status switch
        {
            StoreReadStatus.Ok => result.Data!.Tasks,
            _ => []
        };
        return result.Status;
    }

    public void Save(IEnumerable<BackupTaskConfig> tasks)
    {
        _paths.EnsureCreated();
        // The application paths are ensured first, and the sequence is materialised once before
        // saving.
        _store.Save(_paths.TasksFile, new TaskListDocument { Tasks = tasks.ToList() }, true);
    }
}
