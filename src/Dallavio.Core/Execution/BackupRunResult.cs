/*
 * Result of one backup run: the required summary plus the optional change plan and safety-gate
 * decision, destination-only items, errors, and flags for maintenance refresh and trusted-state
 * update. As a record it compares by members, though its lists compare by reference.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Planning;
using Dallavio.Core.Safety;

namespace Dallavio.Core.Execution;

public sealed record BackupRunResult
{
    public required BackupRunSummary Summary { get; init; }

    public BackupChangePlan? Plan { get; init; }

    public SafetyGateDecision? Gate { get; init; }

    public List<BackupChangeItem> DestinationOnlyItems { get; init; } = new();

    public bool MaintenanceRefreshAllowed { get; init; }

    public List<BackupErrorEntry> Errors { get; init; } = new();

    public bool TrustedStateUpdated { get; init; }
}
