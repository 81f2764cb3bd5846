/*
 * Thresholds for the mass-change guard: a change ratio, a minimum count and a byte size, a
 * destination-newer ratio and count, and whether scheduled runs are blocked on a suspicious
 * overwrite.
 */
namespace Dallavio.Core.Domain;

public sealed class BackupSafetyPolicy
{
    public bool EnableMassChangeGuard { get; set; } = true;

    public double SuspiciousChangeRatio { get; set; } = 0.3;

    public long SuspiciousChangeMinCount { get; set; } = 50;

    /// <summary>
    /// 1024 × 1024 × 1024 = 1,073,741,824 bytes, one gibibyte.
    /// </summary>
    public long SuspiciousChangeBytes { get; set; } = 1024L * 1024L * 1024L;

    public double DestinationNewerRatio { get; set; } = 0.1;

    public long DestinationNewerMinCount { get; set; } = 10;

    public bool BlockScheduledRunOnSuspiciousOverwrite { get; set; } = true;
}
