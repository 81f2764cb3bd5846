namespace Dallavio.Core.Scanning;

/// <summary>
/// Notes a source scanner writes on skipped items, read back by the planner.
/// </summary>
public static class SourceScanner
{
    public const string CloudPlaceholderSkippedNote = "CloudPlaceholderSkipped";
}
