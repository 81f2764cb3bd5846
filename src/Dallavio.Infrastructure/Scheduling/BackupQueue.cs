using System.Collections.Concurrent;

namespace Dallavio.Infrastructure.Scheduling;

/// <summary>
/// Admits one operation per task id at a time; backup runs and maintenance share it.
/// </summary>
public sealed class BackupQueue
{
    private readonly ConcurrentDictionary<Guid, byte> _active = new();

    /// <summary>
    /// False at once, without running the body, while an operation for the task is running.
    /// </summary>
    public async Task<bool> TryRunAsync(Guid taskId, Func<CancellationToken, Task> body, CancellationToken cancellationToken)
    {
        if (!_active.TryAdd(taskId, 0))
        {
            return false;
        }

        try
        {
            await body(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _active.TryRemove(taskId, out _);
        }
    }
}
