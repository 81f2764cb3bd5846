namespace Dallavio.Core.Providers;

/// <summary>
/// Source facts captured before a copy; the provider refuses the copy when the source no longer
/// matches them, or when the destination no longer matches ExpectedDestination.
/// </summary>
public sealed class FileMetadata
{
    public long Length { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }

    public bool IsReadOnly { get; init; }

    public bool IsHidden { get; init; }

    /// <summary>
    /// Null when the caller has no expectation; DestinationFileInfo.Missing when the file must not
    /// exist yet.
    /// </summary>
    public DestinationFileInfo? ExpectedDestination { get; init; }
}
