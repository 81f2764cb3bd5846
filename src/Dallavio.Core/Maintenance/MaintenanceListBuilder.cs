using Dallavio.Core.Domain;
using Dallavio.Core.Paths;
using Dallavio.Core.Planning;

namespace Dallavio.Core.Maintenance;

/// <summary>
/// Turns a plan's destination-only and excluded items into the maintenance list. Only the topmost
/// entry of a subtree is listed; what lies below it rolls up into its counts.
/// </summary>
public sealed class MaintenanceListBuilder
{
    public List<MaintenanceItem> Build(
        Guid taskId,
        BackupChangePlan plan,
        DateTimeOffset detectedAt,
        MaintenanceReason destinationOnlyReason = MaintenanceReason.MissingFromSource)
    {
        var candidates = plan.Items
            .Where(i => i.Kind is BackupChangeKind.DestinationOnly or BackupChangeKind.ExcludedByCurrentRules)
            .ToList();
        var folders = candidates
            .Where(i => i.ItemKind == MaintenanceItemKind.Folder)
            .Select(i => i.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var listed = new List<BackupChangeItem>();
        var totals = new Dictionary<string, (int Files, int Folders, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in candidates)
        {
            var top = TopmostListedFolder(item.RelativePath, folders);
            if (top is null)
            {
                listed.Add(item);
                continue;
            }

            var sum = totals.GetValueOrDefault(top);
            totals[top] = item.ItemKind == MaintenanceItemKind.Folder
                ? (sum.Files, sum.Folders + 1, sum.Bytes)
                : (sum.Files + 1, sum.Folders, sum.Bytes + item.SizeBytes);
        }

        return listed.ConvertAll(item =>
        {
            var sum = totals.GetValueOrDefault(item.RelativePath);
            return new MaintenanceItem
            {
                TaskId = taskId,
                RelativePath = item.RelativePath,
                Kind = item.ItemKind,
                Reason = item.Kind == BackupChangeKind.ExcludedByCurrentRules
                    ? MaintenanceReason.ExcludedByCurrentRules
                    : destinationOnlyReason,
                SizeBytes = item.SizeBytes,
                ChildFileCount = sum.Files,
                ChildDirectoryCount = sum.Folders,
                TotalBytes = item.ItemKind == MaintenanceItemKind.File ? item.SizeBytes : sum.Bytes,
                FirstDetectedAt = detectedAt,
                LastDetectedAt = detectedAt,
                Status = MaintenanceItemStatus.Pending
            };
        });
    }

    private static string? TopmostListedFolder(string relativePath, IReadOnlySet<string> folders)
    {
        string? top = null;
        var cursor = relativePath;
        while (RelativePathHierarchy.TryFindNearestAncestor(cursor, folders, out var ancestor))
        {
            top = ancestor;
            cursor = ancestor!;
        }

        return top;
    }
}
