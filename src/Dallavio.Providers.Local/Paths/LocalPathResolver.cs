/*
 * Maps relative paths onto an absolute root fixed at construction, refusing any result that lands
 * outside it, and turns absolute paths back into backslash-separated relative keys. TryResolve
 * normalizes the input, joins it segment by segment, canonicalizes it with Path.GetFullPath and
 * then checks containment with IsUnderRoot, which compares using the platform-dependent
 * PathComparison.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Dallavio.Core.Paths;

namespace Dallavio.Providers.Local.Paths;

/// <summary>Resolves normalized relative paths under a configured root.</summary>
public sealed class LocalPathResolver
{
    private readonly string _rootFull;

    public LocalPathResolver(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Root path is required.", nameof(root));

        // The root is stored without trailing separators so that the equality and prefix checks in
        // IsUnderRoot always see one form, e.g. "/data/src/" becomes "/data/src".
        _rootFull = TrimTrailingSeparators(Path.GetFullPath(root));
    }

    public string RootFullPath => _rootFull;

    public bool TryResolve(string relativePath, [NotNullWhen(true)] out string? fullPath, out string error)
    {
        fullPath = null;
        if (!WindowsPath.TryNormalizeRelative(relativePath, out var normalized, out error))
            return false;

        var segments = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var candidate = _rootFull;
        foreach (var segment in segments)
        {
            candidate = Path.Combine(candidate, segment);
        }

        // Canonicalizing after the join collapses any "." or ".." segments, so the containment
        // check below sees where the path really lands.
        var full = Path.GetFullPath(candidate);
        if (!IsUnderRoot(full))
        {
            error = "Resolved path escapes the destination root.";
            return false;
        }

        fullPath = full;
        return true;
    }

    public bool IsUnderRoot(string fullPath)
    {
        var normalized = TrimTrailingSeparators(Path.GetFullPath(fullPath));
        if (string.Equals(normalized, _rootFull, PathComparison))
            return true;

        // The separator is appended so that a sibling such as "/data/src2" does not pass as lying
        // under root "/data/src"; a drive root like "C:\" already ends in one and is used as is.
        var prefix = Path.EndsInDirectorySeparator(_rootFull) ? _rootFull : _rootFull + Path.DirectorySeparatorChar;
        return normalized.StartsWith(prefix, PathComparison);
    }

    public string ToRelativeKey(string fullPath)
    {
        var rel = Path.GetRelativePath(_rootFull, fullPath).Replace('/', '\\');
        return rel.TrimEnd('\\');
    }

    private static string TrimTrailingSeparators(string path)
    {
        // Bare roots such as "/" or "C:\" are returned untouched, because trimming them would
        // produce a different or empty path.
        if (path.Length <= 1 || string.Equals(path, Path.GetPathRoot(path), StringComparison.Ordinal))
            return path;

        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    // Ordinal on Linux; OrdinalIgnoreCase elsewhere.
    private static readonly StringComparison PathComparison = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
        ? StringComparison.Ordinal
        : StringComparison.OrdinalIgnoreCase;
}
