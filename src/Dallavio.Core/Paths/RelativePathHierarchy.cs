/*
 * Walks and compares relative paths that may use either backslash or forward slash, without
 * touching the filesystem. Parent cuts off the last segment. TryFindNearestAncestor repeats Parent
 * until it reaches a member of the candidate set. IsSameOrDescendant compares prefixes only at
 * separator boundaries.
 */
namespace Dallavio.Core.Paths;

/// <summary>
/// Relative paths are the source/destination/drive-neutral identity for BackupMirror contents.
/// This helper keeps the separator and boundary rules in one place for maintenance dry-runs.
/// </summary>
public static class RelativePathHierarchy
{
    public static string? Parent(string relativePath)
    {
        int separator = relativePath.LastIndexOfAny(['\\', '/']);
        // Index 0 or -1 gives null, so "Docs" and "\Docs" have no parent, while "Docs\A\b.txt"
        // gives "Docs\A".
        return separator > 0 ? relativePath[..separator] : null;
    }

    public static bool TryFindNearestAncestor(
        string relativePath,
        IReadOnlySet<string> candidates,
        out string? ancestor,
        bool includeSelf = false)
    {
        var cursor = includeSelf ? relativePath : Parent(relativePath);
        // The loop ends once Parent returns null above the top segment. Case matching depends on
        // the candidate set's own comparer.
        while (!string.IsNullOrEmpty(cursor))
        {
            if (candidates.Contains(cursor))
            {
                ancestor = cursor;
                return true;
            }

            cursor = Parent(cursor);
        }

        ancestor = null;
        return false;
    }

    public static bool IsSameOrDescendant(string folderRelativePath, string candidateRelativePath)
    {
        if (candidateRelativePath.Equals(folderRelativePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending the separator keeps folder "Docs" from matching "Docs2\x".
        return candidateRelativePath.StartsWith(folderRelativePath + '\\', StringComparison.OrdinalIgnoreCase) ||
               candidateRelativePath.StartsWith(folderRelativePath + '/', StringComparison.OrdinalIgnoreCase);
    }
}
