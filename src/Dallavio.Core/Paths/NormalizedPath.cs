namespace Dallavio.Core.Paths;

/// <summary>
/// A validated absolute path, split into a canonical root key plus relative
/// segments. Produced only by <see cref="WindowsPath.TryParseAbsolute"/>.
/// </summary>
public sealed class NormalizedPath
{
    internal NormalizedPath(string rootKey, string displayRoot, IReadOnlyList<string> segments)
    {
        RootKey = rootKey;
        DisplayRoot = displayRoot;
        Segments = segments;
    }

    /// <summary>
    /// Canonical root identifier: the normalized drive letter for drive
    /// paths, or the share ("unc:server:share") for UNC paths.
    /// </summary>
    public string RootKey { get; }

    /// <summary>
    /// Root as the user typed it, e.g. "D:" or "\\Server\Share".
    /// </summary>
    public string DisplayRoot { get; }

    /// <summary>
    /// Path segments below the root. Empty segments/".." were already rejected,
    /// so no segment is "", ".", or ".." and no segment contains a separator.
    /// </summary>
    public IReadOnlyList<string> Segments { get; }

    /// <summary>
    /// True when this path is the drive/share root itself (no folder below it).
    /// </summary>
    public bool IsVolumeRoot => Segments.Count == 0;

    /// <summary>
    /// Human-readable form, e.g. "D:" or "D:\Projects\Docs".
    /// </summary>
    public string Display
        => Segments.Count == 0
            ? DisplayRoot
            : DisplayRoot + (DisplayRoot.EndsWith('/') ? "" : "\\") + string.Join('\\', Segments);

    /// <summary>
    /// Stable comparison key: root key plus lower-cased segments. Use this (or
    /// the comparison methods) rather than string equality so case differences
    /// like "Photos" vs "photos" are treated as the same Windows path.
    /// </summary>
    public string ComparisonKey
        => Segments.Count == 0
            ? RootKey
            : RootKey + "\\" + string.Join('\\', Segments).ToLowerInvariant();

    /// <summary>
    /// True when both paths refer to the same location (case-insensitive).
    /// </summary>
    public bool Equals(NormalizedPath other)
    {
        // RootKey is compared ordinally because it is already canonical; segments are compared
        // ignoring case.
        if (!string.Equals(RootKey, other.RootKey, StringComparison.Ordinal))
        {
            return false;
        }

        if (Segments.Count != other.Segments.Count)
        {
            return false;
        }

        for (int i = 0; i < Segments.Count; i++)
        {
            if (!string.Equals(Segments[i], other.Segments[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when this path is the same as <paramref name="candidate"/> or a
    /// folder above it. Boundary-safe: "D:\Docs2" is not inside "D:\Docs\".
    /// </summary>
    public bool Contains(NormalizedPath candidate)
    {
        if (!string.Equals(RootKey, candidate.RootKey, StringComparison.Ordinal))
        {
            return false;
        }

        // A shorter candidate can't be below this path; a volume root with no segments contains
        // every path on the same root.
        if (candidate.Segments.Count < Segments.Count)
        {
            return false;
        }

        for (int i = 0; i < Segments.Count; i++)
        {
            // Whole segments are compared, which is why "Docs2" does not match "Docs".
            if (!string.Equals(Segments[i], candidate.Segments[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when <paramref name="candidate"/> is strictly below this path.
    /// </summary>
    public bool StrictlyContains(NormalizedPath candidate)
        => Contains(candidate) && candidate.Segments.Count > Segments.Count;
}
