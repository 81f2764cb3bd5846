/*
 * Removes from a maintenance document each item whose deletion succeeded, plus the items that sit
 * below any selected folder that was deleted. All path matching uses relative paths and ignores
 * case.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Maintenance;
using Dallavio.Core.Paths;

namespace Dallavio.Infrastructure.Application;

public static class MaintenanceDocumentPruner
{
    public static void RemoveDeleted(
        MaintenanceDocument document,
        IReadOnlyList<MaintenanceItem> selected,
        MaintenanceDeleteResult result)
    {
        var deletedPaths = new HashSet<string>(
            result.Items.Where(i => i.Outcome == MaintenanceDeleteOutcome.Deleted).Select(i => i.RelativePath),
            StringComparer.OrdinalIgnoreCase);
        var deletedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in selected)
        {
            if (item.Kind == MaintenanceItemKind.Folder && deletedPaths.Contains(item.RelativePath))
            {
                deletedFolders.Add(item.RelativePath);
            }
        }

        // An item is removed if its own path was deleted or if RelativePathHierarchy finds one of
        // the deleted folders as its nearest ancestor.
        document.Items.RemoveAll(item =>
            deletedPaths.Contains(item.RelativePath)
            || RelativePathHierarchy.TryFindNearestAncestor(item.RelativePath, deletedFolders, out _));
    }
}
