/*
 * Builds a dry-run plan by first indexing the destination scan under lower-cased relative-path
 * keys. It then walks the source items in scan order, registering each key together with its
 * backslash ancestor keys, pairing it with the destination entry under the same key, and
 * classifying it as a folder or a file. Destination entries that stay unpaired become
 * destination-only or excluded, except source ancestor folders and anything below a skipped source
 * folder. Every classification goes through AddItem, so the counters always agree with Items. The
 * per-run state lives in local sets passed between the helpers.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Exclusions;
using Dallavio.Core.Paths;
using Dallavio.Core.Scanning;

namespace Dallavio.Core.Planning;

/// <summary>
/// Compares a folder-level <see cref="SourceScanResult"/> against a
/// <see cref="DestinationScanResult"/> by metadata only (size + last-write) and
/// produces a <see cref="BackupChangePlan"/>: what the next backup run would do,
/// change by change. Reads only; never writes.
/// </summary>
public sealed class ChangePlanBuilder
{
    private readonly ChangeDetectionOptions _detection;
    /// <summary>
    /// Only consulted for unpaired destination entries; source items are not filtered here.
    /// </summary>
    private readonly ExclusionMatcher _matcher;

    /// <param name="detection">Tolerance and DestinationNewer handling; coarse (FAT) destinations use wider thresholds.</param>
    /// <param name="matcher">Task exclusion rules, used to label destination-only items that are excluded.</param>
    public ChangePlanBuilder(ChangeDetectionOptions detection, ExclusionMatcher matcher)
    {
        _detection = detection;
        _matcher = matcher;
    }

    public BackupChangePlan Build(SourceScanResult source, DestinationScanResult destination)
    {
        var plan = new BackupChangePlan
        {
            SourceScanComplete = source.IsComplete
        };

        // The destination index is built before the source walk, so a destination collision is
        // already flagged on the plan.
        var destByKey = BuildDestinationIndex(destination, plan);

        // Keys already registered for source items, skipped ones included; any destination entry
        // under one of these keys is never destination-only.
        var sourceKeys = new HashSet<string>(StringComparer.Ordinal);
        // Every proper backslash prefix of a registered source key, e.g. "a\b\c.txt" adds "a\b"
        // and "a".
        var sourceAncestorFolderKeys = new HashSet<string>(StringComparer.Ordinal);
        var skippedSourceFolderKeys = new HashSet<string>(StringComparer.Ordinal);
        var matchedDestKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var sourceItem in source.Items)
        {
            // A skipped item still registers its key, so its destination copy is not called
            // destination-only. Only cloud-placeholder skips add an item (Error); other skips add
            // nothing. A duplicate skipped key still adds a NeedsReview item through
            // TryRegisterSourceItem.
            if (sourceItem.Skipped)
            {
                string key = sourceItem.RelativePath.ToLowerInvariant();
                TryRegisterSourceItem(plan, sourceItem, key, sourceKeys, sourceAncestorFolderKeys);
                if (sourceItem.Kind == MaintenanceItemKind.Folder)
                {
                    // Everything below a skipped folder is left unclassified in
                    // BuildDestinationOnly.
                    skippedSourceFolderKeys.Add(key);
                }

                if (string.Equals(sourceItem.Note, SourceScanner.CloudPlaceholderSkippedNote, StringComparison.Ordinal))
                {
                    AddItem(plan, new BackupChangeItem
                    {
                        RelativePath = sourceItem.RelativePath,
                        Kind = BackupChangeKind.Error,
                        ItemKind = sourceItem.Kind,
                        Detail = SourceScanner.CloudPlaceholderSkippedNote
                    });
                }

                continue;
            }

            // Lower-casing pairs "Photos\A.jpg" with a destination "photos\a.jpg".
            string destinationKey = sourceItem.RelativePath.ToLowerInvariant();
            // A second case-variant source path gets NeedsReview and is neither paired nor
            // planned.
            if (!TryRegisterSourceItem(plan, sourceItem, destinationKey, sourceKeys, sourceAncestorFolderKeys))
            {
                continue;
            }

            // A missing key leaves destItem null, which the planners treat as Create.
            destByKey.TryGetValue(destinationKey, out var destItem);
            if (destItem is not null)
            {
                matchedDestKeys.Add(destinationKey);
            }

            if (sourceItem.Kind == MaintenanceItemKind.Folder)
            {
                PlanFolder(plan, sourceItem, destItem);
            }
            else
            {
                PlanFile(plan, sourceItem, destItem);
            }
        }

        // This must run after the loop, because it needs the complete source key sets.
        BuildDestinationOnly(plan, destByKey, sourceKeys, sourceAncestorFolderKeys, skippedSourceFolderKeys, matchedDestKeys);

        return plan;
    }

    private Dictionary<string, ScannedItem> BuildDestinationIndex(DestinationScanResult destination, BackupChangePlan plan)
    {
        var destByKey = new Dictionary<string, ScannedItem>(StringComparer.Ordinal);
        foreach (var dest in destination.Items)
        {
            string key = dest.RelativePath.ToLowerInvariant();
            // TryAdd keeps the first entry seen, so that entry is paired and classified normally;
            // the later case-variant is left out of the index.
            if (!destByKey.TryAdd(key, dest))
            {
                // Collision: the destination tree holds two paths that normalize to
                // the same key (paths that differ only in letter case). Not classified
                // further - no destructive work is planned on an ambiguous destination.
                plan.HasDestinationKeyCollision = true;
            }
        }

        return destByKey;
    }

    /// <summary>
    /// A folder present on both sides is SkipUnchanged without any metadata comparison. A folder
    /// against a destination file is NeedsReview.
    /// </summary>
    private void PlanFolder(BackupChangePlan plan, ScannedItem sourceItem, ScannedItem? destItem)
    {
        if (destItem is null)
        {
            AddItem(plan, new BackupChangeItem { RelativePath = sourceItem.RelativePath, Kind = BackupChangeKind.Create, ItemKind = MaintenanceItemKind.Folder });
        }
        else if (destItem.Kind == MaintenanceItemKind.File)
        {
            AddItem(plan, new BackupChangeItem
            {
                RelativePath = sourceItem.RelativePath,
                Kind = BackupChangeKind.NeedsReview,
                ItemKind = MaintenanceItemKind.Folder,
                Detail = "Source folder conflicts with an existing destination file."
            });
        }
        else
        {
            AddItem(plan, new BackupChangeItem { RelativePath = sourceItem.RelativePath, Kind = BackupChangeKind.SkipUnchanged, ItemKind = MaintenanceItemKind.Folder });
        }
    }

    private void PlanFile(BackupChangePlan plan, ScannedItem sourceItem, ScannedItem? destItem)
    {
        if (destItem is null)
        {
            // SizeBytes comes from the source file, so CreateBytes measures what would be copied.
            AddItem(plan, new BackupChangeItem { RelativePath = sourceItem.RelativePath, Kind = BackupChangeKind.Create, ItemKind = MaintenanceItemKind.File, SizeBytes = sourceItem.SizeBytes });
        }
        else if (destItem.Kind == MaintenanceItemKind.Folder)
        {
            AddItem(plan, new BackupChangeItem
            {
                RelativePath = sourceItem.RelativePath,
                Kind = BackupChangeKind.NeedsReview,
                ItemKind = MaintenanceItemKind.File,
                Detail = "Source file conflicts with an existing destination folder."
            });
        }
        else if (ChangeDetection.AreEqual(sourceItem.SizeBytes, sourceItem.LastWriteTimeUtc, destItem.SizeBytes, destItem.LastWriteTimeUtc, _detection))
        {
            AddItem(plan, new BackupChangeItem { RelativePath = sourceItem.RelativePath, Kind = BackupChangeKind.SkipUnchanged, ItemKind = MaintenanceItemKind.File, SizeBytes = sourceItem.SizeBytes });
        }
        else
        {
            // Reached when the sizes differ or the timestamps fall outside tolerance. Example:
            // same size, source at 10:00:00, destination at 10:00:05, tolerance 2 s, so this is an
            // Update with DestinationNewer true because 5 > 2.
            bool destNewer = ChangeDetection.IsDestinationNewer(sourceItem.LastWriteTimeUtc, destItem.LastWriteTimeUtc, _detection);
            AddItem(plan, new BackupChangeItem
            {
                RelativePath = sourceItem.RelativePath,
                Kind = BackupChangeKind.Update,
                ItemKind = MaintenanceItemKind.File,
                SizeBytes = sourceItem.SizeBytes,
                DestinationNewer = destNewer
            });
        }
    }

    private void BuildDestinationOnly(
        BackupChangePlan plan,
        Dictionary<string, ScannedItem> destByKey,
        HashSet<string> sourceKeys,
        HashSet<string> sourceAncestorFolderKeys,
        HashSet<string> skippedSourceFolderKeys,
        HashSet<string> matchedDestKeys)
    {
        // Only indexed entries are visited, so a case-variant dropped by BuildDestinationIndex is
        // never reported here.
        foreach (var (key, destItem) in destByKey)
        {
            if (sourceKeys.Contains(key) || matchedDestKeys.Contains(key))
            {
                continue;
            }

            // A destination folder that is an ancestor of source items is not destination-only.
            bool isSourceAncestorFolder = destItem.Kind == MaintenanceItemKind.Folder && sourceAncestorFolderKeys.Contains(key);
            // This applies only to destination folders; a destination file under an ancestor key
            // falls through to classification.
            if (isSourceAncestorFolder)
            {
                continue;
            }

            // Items below a folder the source scan skipped are not classified.
            if (RelativePathHierarchy.TryFindNearestAncestor(key, skippedSourceFolderKeys, out _, includeSelf: false))
            {
                // includeSelf is false because a skipped folder's own key is in sourceKeys and was
                // already passed over above. Matching works because every key is lower-cased.
                continue;
            }

            // The matcher receives the original-case destination path. Excluded items add to
            // ExcludedCount only, not to any byte total.
            bool excluded = _matcher.IsExcluded(destItem.RelativePath, destItem.Kind == MaintenanceItemKind.Folder);
            AddItem(plan, new BackupChangeItem
            {
                RelativePath = destItem.RelativePath,
                Kind = excluded ? BackupChangeKind.ExcludedByCurrentRules : BackupChangeKind.DestinationOnly,
                ItemKind = destItem.Kind,
                SizeBytes = destItem.SizeBytes
            });
        }
    }

    /// <summary>
    /// Trims one backslash segment per pass: "a\b\c.txt" yields "a\b" and then "a". The loop stops
    /// when no backslash is left or the only one is at index 0.
    /// </summary>
    private static void AddAncestorFolderKeys(string key, HashSet<string> ancestorKeys)
    {
        int separator = key.LastIndexOf('\\');
        while (separator > 0)
        {
            key = key[..separator];
            ancestorKeys.Add(key);
            separator = key.LastIndexOf('\\');
        }
    }

    private static bool TryRegisterSourceItem(
        BackupChangePlan plan,
        ScannedItem item,
        string key,
        HashSet<string> sourceKeys,
        HashSet<string> sourceAncestorFolderKeys)
    {
        // Ancestors are recorded before the duplicate check, so a rejected duplicate still marks
        // its parent folders as used by the source.
        AddAncestorFolderKeys(key, sourceAncestorFolderKeys);
        if (sourceKeys.Add(key))
        {
            return true;
        }

        // Source duplicates set the same flag as destination duplicates.
        plan.HasDestinationKeyCollision = true;
        AddItem(plan, new BackupChangeItem
        {
            RelativePath = item.RelativePath,
            Kind = BackupChangeKind.NeedsReview,
            ItemKind = item.Kind,
            Detail = "Normalized destination key collision."
        });
        return false;
    }

    /// <summary>
    /// The only place counters change. A folder Create adds 0 bytes because its SizeBytes stays 0.
    /// Kinds with no case below are appended to Items without being counted.
    /// </summary>
    private static void AddItem(BackupChangePlan plan, BackupChangeItem item)
    {
        plan.Items.Add(item);
        switch (item.Kind)
        {
            case BackupChangeKind.Create:
                plan.CreateCount++;
                plan.CreateBytes += item.SizeBytes;
                break;
            case BackupChangeKind.Update:
                plan.UpdateCount++;
                plan.UpdateBytes += item.SizeBytes;
                if (item.DestinationNewer)
                {
                    plan.DestinationNewerCount++;
                }

                break;
            case BackupChangeKind.SkipUnchanged:
                plan.SkipUnchangedCount++;
                break;
            case BackupChangeKind.DestinationOnly:
                plan.DestinationOnlyCount++;
                plan.DestinationOnlyBytes += item.SizeBytes;
                break;
            case BackupChangeKind.ExcludedByCurrentRules:
                plan.ExcludedCount++;
                break;
            case BackupChangeKind.Error:
                plan.ErrorCount++;
                break;
            case BackupChangeKind.NeedsReview:
                plan.NeedsReviewCount++;
                break;
        }
    }
}
