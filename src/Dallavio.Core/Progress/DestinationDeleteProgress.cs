namespace Dallavio.Core.Progress;

/// <summary>
/// Live progress while the runner removes destination-only paths.
/// </summary>
public sealed class DestinationDeleteProgress
{
    /// <summary>
    /// How many items have been deleted so far.
    /// </summary>
    public long DeletedItemCount { get; init; }

    /// <summary>
    /// First path or a short subtree label while recycling is in progress.
    /// </summary>
    public string CurrentRelativePath { get; init; } = "";
}
