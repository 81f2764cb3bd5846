/*
 * Builds a fixed set of folder-path exclusions for Unity cache, build and log folders, optionally
 * placed under a project subfolder.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Paths;

namespace Dallavio.Core.Exclusions;

public static class UnityPreset
{
    /// <summary>
    /// Used as folder paths, not folder names, so each entry excludes only that path under the
    /// prefix and not same-named folders deeper down.
    /// </summary>
    public static readonly IReadOnlyList<string> FolderNames =
    [
        "Library",
        "Temp",
        "Obj",
        "Build",
        "Builds",
        "Logs",
        "UserSettings",
        "MemoryCaptures",
    ];

    public static List<BackupExclusion> CreateExclusions()
    {
        return CreateExclusions(null);
    }

    /// <summary>
    /// With a root of "Game", entries become "Game\Library", "Game\Temp" and so on; a null or
    /// whitespace root leaves them at the top level.
    /// </summary>
    public static List<BackupExclusion> CreateExclusions(string? projectRootRelativePath)
    {
        var prefix = "";
        if (!string.IsNullOrWhiteSpace(projectRootRelativePath))
        {
            if (!WindowsPath.TryNormalizeRelative(projectRootRelativePath, out var normalized, out var pathError))
            {
                // An invalid root throws ArgumentException carrying the normalizer's error text
                // instead of returning a list.
                throw new ArgumentException("Invalid Unity project path: " + pathError, nameof(projectRootRelativePath));
            }

            prefix = normalized + "\\";
        }

        return FolderNames
            .Select(name => new BackupExclusion(
                ExclusionKind.FolderPath,
                prefix + name,
                enabled: true))
            .ToList();
    }
}
