/*
 * Writes backup run results to two line-based logs: one summary record per run, and one record per
 * error tagged with the run and task ids.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Execution;
using Dallavio.Infrastructure.Logging;
using Dallavio.Infrastructure.Storage;

namespace Dallavio.Infrastructure.Application;

public sealed class RunErrorLogEntry
{
    public Guid RunId { get; set; }
    public Guid TaskId { get; set; }
    public string RelativePath { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset TimestampUtc { get; set; }
}

public sealed class RunLog
{
    private readonly JsonlLog _runs;
    private readonly JsonlLog _errors;

    public RunLog(AppPaths paths)
    {
        _runs = new JsonlLog(paths.RunsLogFile);
        _errors = new JsonlLog(paths.ErrorsLogFile);
    }

    public void Write(BackupRunResult result)
    {
        // The summary is appended before the error records, so a run's errors always follow its
        // summary line.
        _runs.Append(result.Summary);
        foreach (var error in result.Errors)
        {
            _errors.Append(new RunErrorLogEntry
            {
                RunId = result.Summary.RunId,
                TaskId = result.Summary.TaskId,
                RelativePath = error.RelativePath,
                Operation = error.Operation,
                Message = error.Message,
                TimestampUtc = DateTimeOffset.UtcNow
            });
        }
    }

    public IReadOnlyList<string> ReadRunLines() => _runs.ReadLines();
}
