namespace Dallavio.Core.Planning;

/// <summary>
/// Timestamp/size comparison for dry-run classification only. CreateTime is never
/// part of this comparison and never feeds DestinationNewer policy.
/// </summary>
public sealed class ChangeDetectionOptions
{
    /// <summary>
    /// Timestamp window for "same file".
    /// </summary>
    public TimeSpan Tolerance { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Also treat a last-write difference of one hour (within the tolerance) as equal,
    /// for FAT-family destinations that store local time.
    /// </summary>
    public bool FatDstEquivalence { get; init; }

    public static ChangeDetectionOptions Default { get; } = new();

    /// <summary>
    /// For destinations whose last-write timestamps are only accurate to a coarse
    /// granularity (FAT family).
    /// </summary>
    public static ChangeDetectionOptions ForCoarseFilesystem { get; } = new()
    {
        Tolerance = TimeSpan.FromSeconds(2),
        FatDstEquivalence = true
    };
}

public static class ChangeDetection
{
    private const double OneHourSeconds = 3600.0;

    /// <summary>
    /// Size and last-write time match within the tolerance, or on coarse destinations
    /// the timestamps are one hour apart within the tolerance (see
    /// ChangeDetectionOptions). Differing sizes always differ
    /// regardless of filesystem.
    /// </summary>
    public static bool AreEqual(
        long sourceLength,
        DateTimeOffset sourceLastWriteUtc,
        long destinationLength,
        DateTimeOffset destinationLastWriteUtc,
        ChangeDetectionOptions options)
    {
        // Differing sizes are never equal, whatever the timestamps or tolerance.
        if (sourceLength != destinationLength)
        {
            return false;
        }

        // Uses the absolute difference, so the direction does not matter for equality.
        double diffSeconds = Math.Abs((sourceLastWriteUtc - destinationLastWriteUtc).TotalSeconds);
        if (diffSeconds <= options.Tolerance.TotalSeconds)
        {
            return true;
        }

        // FAT stores local time, so a DST or time-zone change shifts the read-back
        // timestamp by one hour; that offset counts as equal.
        if (options.FatDstEquivalence && Math.Abs(diffSeconds - OneHourSeconds) <= options.Tolerance.TotalSeconds)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when the destination timestamp is newer and outside the tolerance - the case
    /// the execution phase must ask the user about instead of silently overwriting.
    /// </summary>
    public static bool IsDestinationNewer(
        DateTimeOffset sourceLastWriteUtc,
        DateTimeOffset destinationLastWriteUtc,
        ChangeDetectionOptions options)
    {
        // Signed on purpose: with a 2 s tolerance, a destination 3 s newer is true, and one 3 s
        // older is false.
        return (destinationLastWriteUtc - sourceLastWriteUtc).TotalSeconds > options.Tolerance.TotalSeconds;
    }
}
