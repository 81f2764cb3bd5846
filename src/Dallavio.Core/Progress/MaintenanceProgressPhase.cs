/*
 * Phases reported while maintenance runs, ending with Finished.
 */
namespace Dallavio.Core.Progress;

public enum MaintenanceProgressPhase
{
    Refreshing,
    Validating,
    Deleting,
    Saving,
    Finished,
}
