namespace Dallavio.Infrastructure.Storage;

/// <summary>
/// Where the program keeps its files: a Dallavio folder under the user's local application data,
/// or any root given (the safe-smoke folder).
/// </summary>
public sealed class AppPaths
{
    private readonly string _root;

    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dallavio"))
    {
    }

    public AppPaths(string root)
    {
        _root = root;
    }

    public string TasksFile => Path.Combine(_root, "tasks.json");

    public string AppSettingsFile => Path.Combine(_root, "settings.json");

    public string LogsDirectory => Path.Combine(_root, "logs");

    public string RunsLogFile => Path.Combine(LogsDirectory, "runs.jsonl");

    public string ErrorsLogFile => Path.Combine(LogsDirectory, "errors.jsonl");

    public string MaintenanceLogFile => Path.Combine(LogsDirectory, "maintenance.jsonl");

    public string TaskDataDirectory(Guid taskId) => Path.Combine(_root, "tasks", taskId.ToString("N"));

    public string MaintenanceFile(Guid taskId) => Path.Combine(TaskDataDirectory(taskId), "maintenance.json");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(LogsDirectory);
    }
}
