/*
 * Checks backup task paths in two layers. ValidatePair parses and checks each side alone, then
 * compares source with destination. ValidateCrossTask compares the candidate's paths with each
 * other enabled task. Validate runs both and appends the cross-task issues after the pair issues.
 * Findings are collected in a PreflightReport instead of being thrown, so one call can return
 * several Block issues.
 */
using System.IO;
using Dallavio.Core.Domain;
using Dallavio.Core.Paths;

namespace Dallavio.Core.Preflight;

/// <summary>
/// Validates source/destination pairs and overlaps between tasks.
/// It only reads the filesystem (root probing) and never writes.
/// </summary>
public static class PathPreflight
{
    public static PreflightReport ValidatePair(BackupSourceConfig source, BackupDestinationConfig destination)
    {
        var report = new PreflightReport();

        // DriveType comes from stored identity; if no identity is stored, it is null and the
        // network-drive check cannot fire.
        var src = ValidateRoot(source.LocalPath, source.Identity?.DriveType, isSource: true, report);
        var dst = ValidateRoot(destination.LocalPath, destination.LocalIdentity?.DriveType, isSource: false, report);
        // ValidateRoot returns null only for empty or unparseable paths, so UNC, root or network
        // issues still allow the relationship checks.
        AddPairRelationshipIssues(src, dst, report);
        return report;
    }

    /// <summary>
    /// Cross-task rules: destinations may not overlap each other, and one task's destination
    /// may not overlap another task's source. Destination overlaps with tasks listed in
    /// <paramref name="ignoredDestinationOverlapTaskIds"/> are not reported.
    /// </summary>
    public static PreflightReport ValidateCrossTask(
        BackupTaskConfig candidate,
        IEnumerable<BackupTaskConfig> otherActiveTasks,
        IReadOnlySet<Guid>? ignoredDestinationOverlapTaskIds = null)
    {
        var report = new PreflightReport();

        // If either candidate path fails to parse, the report comes back empty; Validate still
        // carries the pair errors.
        if (!WindowsPath.TryParseAbsolute(candidate.Source.LocalPath, out var candSrc, out _) ||
            !WindowsPath.TryParseAbsolute(candidate.Destination.LocalPath, out var candDst, out _))
        {
            return report; // invalid paths are already reported by ValidatePair
        }

        foreach (var other in otherActiveTasks)
        {
            // Skips the candidate's own saved copy, matched by Id, and disabled tasks.
            if (other.Id == candidate.Id || !other.Enabled)
            {
                continue; // validating an edited task against its own saved snapshot is not a conflict
            }

            // Parse results are ignored; the null tests below decide which comparisons run.
            WindowsPath.TryParseAbsolute(other.Source.LocalPath, out var otherSrc, out _);
            WindowsPath.TryParseAbsolute(other.Destination.LocalPath, out var otherDst, out _);

            // Overlap includes equality and nesting in either direction: "D:\Backup" overlaps
            // "D:\Backup\A", but not "D:\Backup2".
            if (otherDst is not null && Overlap(candDst, otherDst))
            {
                // The ignore set suppresses only this destination-to-destination check; the two
                // source checks below always report.
                if (ignoredDestinationOverlapTaskIds is null || !ignoredDestinationOverlapTaskIds.Contains(other.Id))
                {
                    report.Add(
                        PreflightCode.CrossTaskDestinationOverlap,
                        PreflightSeverity.Block,
                        $"Destination overlaps the destination of task '{Describe(other)}'. Use a separate sibling backup folder for each task under the common backup parent.");
                }
            }

            if (otherDst is not null && Overlap(candSrc, otherDst))
            {
                report.Add(
                    PreflightCode.CrossTaskSourceOverlapsOtherDestination,
                    PreflightSeverity.Block,
                    $"Source overlaps the destination of task '{Describe(other)}' (would back up another task's backup).");
            }

            if (otherSrc is not null && Overlap(candDst, otherSrc))
            {
                report.Add(
                    PreflightCode.CrossTaskDestinationOverlapsOtherSource,
                    PreflightSeverity.Block,
                    $"Destination overlaps the source of task '{Describe(other)}' (would write into another task's live source).");
            }
        }

        return report;
    }

    public static PreflightReport Validate(
        BackupTaskConfig task,
        IEnumerable<BackupTaskConfig> otherActiveTasks,
        IReadOnlySet<Guid>? ignoredDestinationOverlapTaskIds = null)
    {
        var report = ValidatePair(task.Source, task.Destination);
        var cross = ValidateCrossTask(task, otherActiveTasks, ignoredDestinationOverlapTaskIds);
        // Pair issues come first, followed by the cross-task issues.
        report.Issues.AddRange(cross.Issues);
        return report;
    }

    private static NormalizedPath? ValidateRoot(string rawPath, DriveType? driveType, bool isSource, PreflightReport report)
    {
        // The checks run in order. Empty or invalid paths stop early, while the later checks can
        // each add their own issue.
        string side = isSource ? "Source" : "Destination";

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            report.Add(PreflightCode.EmptyPath, PreflightSeverity.Block, $"{side} path is empty.");
            return null;
        }

        if (!WindowsPath.TryParseAbsolute(rawPath, out var path, out var error))
        {
            report.Add(PreflightCode.InvalidPath, PreflightSeverity.Block, $"{side} path is invalid: {error}");
            return null;
        }

        // UNC paths carry a RootKey starting with "unc:", while drive keys do not.
        if (path.RootKey.StartsWith("unc:", StringComparison.Ordinal))
        {
            report.Add(PreflightCode.UncNotAllowed, PreflightSeverity.Block, $"{side} is a UNC path; network paths are not supported by the local provider in the MVP.");
        }

        // A bare drive such as "D:" has no segments, so it counts as a volume root.
        if (path.IsVolumeRoot)
        {
            report.Add(PreflightCode.DriveRootNotAllowed, PreflightSeverity.Block, $"{side} is a whole-drive root; choose a folder inside the drive.");
        }

        if (driveType == DriveType.Network)
        {
            report.Add(PreflightCode.NetworkDriveNotAllowed, PreflightSeverity.Block, $"{side} is on a network drive; network destinations are not supported by the local provider in the MVP.");
        }

        return path;
    }

    private static void AddPairRelationshipIssues(NormalizedPath? source, NormalizedPath? destination, PreflightReport report)
    {
        // A null side has already had its issue recorded by ValidateRoot.
        if (source is null || destination is null)
        {
            return;
        }

        // Equality is tested first because Contains also holds for equal paths. StrictlyContains
        // excludes equality, so at most one of these three codes is added. Example: source D:\Data
        // with destination D:\Data\Backup gives DestinationUnderSource.
        if (source.Equals(destination))
        {
            report.Add(PreflightCode.SourceEqualsDestination, PreflightSeverity.Block, "Source and destination are the same folder.");
        }
        else if (source.StrictlyContains(destination))
        {
            report.Add(PreflightCode.DestinationUnderSource, PreflightSeverity.Block, "Destination is inside the source folder.");
        }
        else if (destination.StrictlyContains(source))
        {
            report.Add(PreflightCode.SourceUnderDestination, PreflightSeverity.Block, "Source is inside the destination folder.");
        }
    }

    private static bool Overlap(NormalizedPath a, NormalizedPath b) => a.Contains(b) || b.Contains(a);

    /// <summary>
    /// Falls back to the Id when the name is blank, so the message always names the task.
    /// </summary>
    private static string Describe(BackupTaskConfig task) =>
        string.IsNullOrWhiteSpace(task.Name) ? task.Id.ToString() : task.Name;
}
