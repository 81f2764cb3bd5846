using Dallavio.Core.Domain;
using Dallavio.Core.Preflight;

namespace Dallavio.Core.Safety;

/// <summary>
/// Result of the safety review before changes are applied.
/// </summary>
public enum SafetyGateOutcome
{
    Allowed,
    NeedsReview,
    Blocked,
}
