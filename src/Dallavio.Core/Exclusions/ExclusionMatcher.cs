/*
 * Compiles a task's exclusion rules once into lookup structures, then decides for each normalized
 * relative path whether it is excluded. The constructor drops disabled or blank rules, lowercases
 * normalized file and folder paths, keeps folder names in a case-insensitive set and turns glob
 * patterns into anchored regexes. IsExcluded checks folder names against every path segment, then
 * folder-path prefixes, then exact file paths, then patterns, and returns true at the first hit.
 */
using System.Text.RegularExpressions;
using Dallavio.Core.Domain;
using Dallavio.Core.Paths;

namespace Dallavio.Core.Exclusions;

public sealed class ExclusionMatcher
{
    private readonly List<string> _filePaths = new();
    private readonly List<string> _folderPaths = new();
    private readonly HashSet<string> _folderNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Regex> _patterns = new();

    public ExclusionMatcher(IEnumerable<BackupExclusion> exclusions)
    {
        foreach (var exclusion in exclusions)
        {
            if (!exclusion.Enabled || string.IsNullOrWhiteSpace(exclusion.Value))
            {
                continue;
            }

            switch (exclusion.Kind)
            {
                case ExclusionKind.FilePath:
                    // A value that fails relative-path normalization is dropped without error;
                    // lowercasing lets IsExcluded compare with ordinal equality.
                    if (WindowsPath.TryNormalizeRelative(exclusion.Value, out var filePath, out _))
                    {
                        _filePaths.Add(filePath.ToLowerInvariant());
                    }

                    break;
                case ExclusionKind.FolderPath:
                    if (WindowsPath.TryNormalizeRelative(exclusion.Value, out var folderPath, out _))
                    {
                        _folderPaths.Add(folderPath.ToLowerInvariant());
                    }

                    break;
                case ExclusionKind.FolderNameAnyDepth:
                    // Only surrounding whitespace and slashes are stripped, so a value such as
                    // "a\b" never equals a single segment and never matches anything.
                    _folderNames.Add(exclusion.Value.Trim().Trim('\\', '/'));
                    break;
                case ExclusionKind.Pattern:
                    _patterns.Add(GlobToRegex(exclusion.Value.Trim()));
                    break;
            }
        }
    }

    public bool IsEmpty =>
        _filePaths.Count == 0 &&
        _folderPaths.Count == 0 &&
        _folderNames.Count == 0 &&
        _patterns.Count == 0;

    public bool IsExcluded(string normalizedRelativePath, bool isDirectory)
    {
        if (string.IsNullOrEmpty(normalizedRelativePath))
        {
            return false;
        }

        var comparable = normalizedRelativePath.ToLowerInvariant();
        // Splitting on backslashes makes a folder-name rule hit the folder and everything beneath
        // it; rule "obj" matches "src\obj\a.dll" through its second segment.
        var segments = comparable.Split('\\', StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            if (_folderNames.Contains(segment))
            {
                return true;
            }
        }

        foreach (var folderPath in _folderPaths)
        {
            // The added separator keeps rule "build" from matching "builds\x" while still matching
            // "build" itself and "build\x".
            if (comparable == folderPath || comparable.StartsWith(folderPath + "\\", StringComparison.Ordinal))
            {
                return true;
            }
        }

        // File-path rules apply only to files, so a directory with the same path is not excluded
        // by them.
        if (!isDirectory && _filePaths.Contains(comparable))
        {
            return true;
        }

        foreach (var pattern in _patterns)
        {
            // Patterns receive the original-case path; the IgnoreCase option makes matching
            // case-insensitive.
            if (pattern.IsMatch(normalizedRelativePath))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// '*' matches any run of non-backslash characters and '?' exactly one, so neither crosses a
    /// folder boundary; '/' becomes a backslash, other characters are escaped and ^…$ anchor the
    /// whole path. Example: "*.tmp" becomes ^[^\\]*\.tmp$, which matches "a.tmp" but not
    /// "dir\a.tmp".
    /// </summary>
    private static Regex GlobToRegex(string glob)
    {
        var pattern = new System.Text.StringBuilder("^");
        foreach (var ch in glob)
        {
            pattern.Append(ch switch
            {
                '*' => "[^\\\\]*",
                '?' => "[^\\\\]",
                '/' => "\\\\",
                _ => Regex.Escape(ch.ToString()),
            });
        }

        pattern.Append('$');
        return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
