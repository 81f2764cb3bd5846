namespace Dallavio.Providers.Local.Destination;

/// <summary>Names for app temporary files inside a destination (not archive metadata).</summary>
public static class LocalArtifacts
{
    public const string TempPrefix = ".dallavio-tmp-";
    public const string TempSuffix = ".tmp";

    /// <summary>
    /// "N" format gives 32 hex digits with no dashes, so each name is unique and free of
    /// separators.
    /// </summary>
    public static string NewTempName() => TempPrefix + Guid.NewGuid().ToString("N") + TempSuffix;

    /// <summary>
    /// Matches on the prefix alone, ignoring case, so any file starting ".dallavio-tmp-" counts
    /// regardless of suffix.
    /// </summary>
    public static bool IsArtifact(string fileName) =>
        fileName.StartsWith(TempPrefix, StringComparison.OrdinalIgnoreCase);
}
