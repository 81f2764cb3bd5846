/*
 * Contracts for scanning a task's source asynchronously with cancellation, for reading per-file
 * state and absolute paths by relative path, and the status values a scan can report.
 */
using Dallavio.Core.Domain;

namespace Dallavio.Core.Scanning;

public interface ISourceScanner
{
    Task<SourceScanResult> ScanAsync(BackupTaskConfig task, CancellationToken cancellationToken);
}

public interface ISourceFileReader
{
    SourceFileState GetState(string relativePath);

    string GetAbsolutePath(string relativePath);
}

public enum ScanStatus
{
    Complete,
    Incomplete,
    RootMissing,
    AccessDenied,
    PathTooLong,
}
