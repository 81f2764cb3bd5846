/*
 * Decides which kinds of backup work may proceed for a change plan. Evaluate starts from a
 * decision where everything is allowed. A destination key collision blocks all work and returns at
 * once. Otherwise each check can switch off overwrites or maintenance refresh and add a review
 * reason, so reasons from several checks accumulate. The three mass-change checks run only when
 * the policy enables the guard. Creates stay allowed unless the collision block fires.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Planning;
using Dallavio.Core.Scanning;

namespace Dallavio.Core.Safety;

public sealed class SafetyGateInput
{
    public required BackupChangePlan Plan { get; init; }

    /// <summary>
    /// Defaults to true, so a caller that omits it skips the incomplete-scan check.
    /// </summary>
    public bool SourceScanComplete { get; init; } = true;

    /// <summary>
    /// Null or zero turns off the ratio part of the mass-update check and the whole
    /// mass-disappearance check.
    /// </summary>
    public long? LastSuccessfulFileCount { get; init; }

    public long? LastSuccessfulTotalBytes { get; init; }

    public bool IsScheduledRun { get; init; }

    public bool DestinationNonEmptyWithoutBaseline { get; init; }

    public BackupSafetyPolicy Policy { get; init; } = new();
}

public sealed class SafetyGateDecision
{
    public bool AllowCreates { get; private set; } = true;

    public bool AllowOverwrites { get; private set; } = true;

    public bool AllowMaintenanceRefresh { get; private set; } = true;

    public SafetyGateOutcome Outcome { get; private set; } = SafetyGateOutcome.Allowed;

    public List<string> Reasons { get; } = [];

    /// <summary>
    /// Turns every permission off and sets Blocked, which later RequireReview calls leave in place.
    /// </summary>
    internal void Block(string reason)
    {
        Outcome = SafetyGateOutcome.Blocked;
        AllowCreates = false;
        AllowOverwrites = false;
        AllowMaintenanceRefresh = false;
        Reasons.Add(reason);
    }

    /// <summary>
    /// Only raises Allowed to NeedsReview and never lowers Blocked, but the reason is still
    /// recorded.
    /// </summary>
    internal void RequireReview(string reason)
    {
        if (Outcome == SafetyGateOutcome.Allowed)
        {
            Outcome = SafetyGateOutcome.NeedsReview;
        }

        Reasons.Add(reason);
    }

    internal void SuppressOverwrites() => AllowOverwrites = false;

    internal void SuppressMaintenanceRefresh() => AllowMaintenanceRefresh = false;

    internal void SuppressCreates() => AllowCreates = false;
}

public static class SafetyGate
{
    public static SafetyGateDecision Evaluate(SafetyGateInput input)
    {
        var decision = new SafetyGateDecision();
        var plan = input.Plan;
        var policy = input.Policy;

        // Returns before any other check, so a blocked decision carries exactly one reason.
        if (plan.HasDestinationKeyCollision)
        {
            decision.Block("Normalized destination key collision; the source-to-destination mapping is ambiguous.");
            return decision;
        }

        if (!input.SourceScanComplete)
        {
            decision.SuppressMaintenanceRefresh();
            decision.RequireReview("Source scan was incomplete; destination-only maintenance was not refreshed.");
        }

        if (input.DestinationNonEmptyWithoutBaseline)
        {
            decision.SuppressOverwrites();
            decision.SuppressMaintenanceRefresh();
            decision.RequireReview("Destination is not empty and has no baseline; adopt it before overwriting or maintenance.");
        }

        if (policy.EnableMassChangeGuard)
        {
            EvaluateMassUpdate(input, decision);
            EvaluateDestinationNewer(input, decision);
            EvaluateMassDestinationOnly(input, decision);
        }

        return decision;
    }

    private static void EvaluateMassUpdate(SafetyGateInput input, SafetyGateDecision decision)
    {
        var plan = input.Plan;
        var policy = input.Policy;

        // Either trigger is enough. Example: with a policy minimum of 100 and ratio 0.25, 300
        // updates against 1,000 files at the last success gives 0.3, which triggers even when the
        // bytes stay under the threshold.
        var bytesOverThreshold = plan.UpdateBytes >= policy.SuspiciousChangeBytes;
        var ratioOverThreshold = false;
        if (input.LastSuccessfulFileCount is > 0 and var files && plan.UpdateCount >= policy.SuspiciousChangeMinCount)
        {
            ratioOverThreshold = (double)plan.UpdateCount / files >= policy.SuspiciousChangeRatio;
        }

        if (!bytesOverThreshold && !ratioOverThreshold)
        {
            return;
        }

        decision.SuppressOverwrites();

        // Both branches hold overwrites for review; they differ only in the reason text.
        if (input.IsScheduledRun && policy.BlockScheduledRunOnSuspiciousOverwrite)
        {
            decision.RequireReview($"Suspicious mass update ({plan.UpdateCount} files, {plan.UpdateBytes} bytes); scheduled overwrite blocked.");
        }
        else
        {
            decision.RequireReview($"Suspicious mass update ({plan.UpdateCount} files, {plan.UpdateBytes} bytes); overwrite held for review.");
        }
    }

    private static void EvaluateDestinationNewer(SafetyGateInput input, SafetyGateDecision decision)
    {
        var plan = input.Plan;
        var policy = input.Policy;

        // Returns when there are no updates, which also keeps the division below from dividing by
        // zero, or when destination-newer items are under the minimum.
        if (plan.UpdateCount <= 0 || plan.DestinationNewerCount < policy.DestinationNewerMinCount)
        {
            return;
        }

        // Example: 40 destination-newer items out of 50 updates gives 0.8, which holds overwrites
        // when the policy ratio is 0.8 or lower.
        var ratio = (double)plan.DestinationNewerCount / plan.UpdateCount;
        if (ratio >= policy.DestinationNewerRatio)
        {
            decision.SuppressOverwrites();
            decision.RequireReview($"Destination is newer than source on {plan.DestinationNewerCount} of {plan.UpdateCount} updates; overwrite held for review.");
        }
    }

    private static void EvaluateMassDestinationOnly(SafetyGateInput input, SafetyGateDecision decision)
    {
        var plan = input.Plan;
        var policy = input.Policy;

        // Without a positive file count from the last success there is nothing to compare against,
        // so the check does nothing.
        if (input.LastSuccessfulFileCount is not (> 0 and var files))
        {
            return;
        }

        // Uses the same minimum and ratio as the mass-update check. Example: 600 destination-only
        // items against 1,000 previous files gives 0.6.
        if (plan.DestinationOnlyCount >= policy.SuspiciousChangeMinCount &&
            (double)plan.DestinationOnlyCount / files >= policy.SuspiciousChangeRatio)
        {
            decision.SuppressMaintenanceRefresh();
            decision.RequireReview($"Suspicious mass disappearance ({plan.DestinationOnlyCount} of {files} files now destination-only); maintenance held for review.");
        }
    }
}
