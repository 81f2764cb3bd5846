/*
 * Marks runs still recorded as Running or Cancelling as Interrupted; every other status passes
 * through unchanged.
 */
using Dallavio.Core.Domain;

namespace Dallavio.Core.Scheduling;

public static class StartupRecovery
{
    public static bool IsStale(BackupRunStatus status)
    {
        return status is BackupRunStatus.Running or BackupRunStatus.Cancelling;
    }

    public static BackupRunStatus Recover(BackupRunStatus status)
    {
        return IsStale(status) ? BackupRunStatus.Interrupted : status;
    }

    public static int RecoverRuns(IEnumerable<BackupRunSummary> runs)
    {
        var count = 0;
        foreach (var run in runs)
        {
            if (!IsStale(run.Status))
            {
                continue;
            }

            // Changes the summary object in place; the method returns how many summaries it
            // changed.
            run.Status = BackupRunStatus.Interrupted;
            count++;
        }

        return count;
    }
}
