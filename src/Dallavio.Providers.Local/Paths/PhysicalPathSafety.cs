/*
 * Reports whether a path, or any existing directory above it up to the filesystem root, is a
 * symbolic link or other reparse point. Levels that do not exist yet are stepped over, and any I/O
 * or access error while probing counts as a positive result.
 */
namespace Dallavio.Providers.Local.Paths;

internal static class PhysicalPathSafety
{
    public static bool ContainsReparsePointInExistingAncestors(string fullPath)
    {
        var current = Path.GetFullPath(fullPath);
        while (!string.IsNullOrWhiteSpace(current))
        {
            try
            {
                if (Directory.Exists(current) && IsReparsePoint(new DirectoryInfo(current)))
                    return true;
                if (File.Exists(current) && IsReparsePoint(new FileInfo(current)))
                    return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return true;
            }

            DirectoryInfo? parent;
            try
            {
                parent = Directory.GetParent(current);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return true;
            }
            // The walk stops at the filesystem root, where there is no parent or the parent is the
            // same path.
            if (parent is null || string.Equals(parent.FullName, current, StringComparison.OrdinalIgnoreCase))
                break;
            current = parent.FullName;
        }

        return false;
    }

    public static bool IsReparsePoint(FileSystemInfo info)
    {
        // LinkTarget covers symbolic links, and the attribute test also catches reparse points
        // that report no link target.
        return info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0;
    }
}
