/*
 * Levels of a safety decision, from unrestricted to fully blocked.
 */
namespace Dallavio.Core.Safety;

public enum SafetyGateOutcome
{
    Allowed,

    NeedsReview,

    Blocked,
}
