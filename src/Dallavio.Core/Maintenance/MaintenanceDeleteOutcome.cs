/*
 * Outcome of one maintenance delete attempt: either deleted or one of several reasons it was
 * skipped.
 */
namespace Dallavio.Core.Maintenance;

public enum MaintenanceDeleteOutcome
{
    Deleted,
    SkippedSourceReappeared,
    SkippedSubtreeChanged,
    SkippedNotConfirmed,
    SkippedScanIncomplete,
    SkippedInvalidPath,
    SkippedDeleteFailed,
    SkippedNoLongerPending,
}
