/*
 * Attributes of one source path as read at a single moment.
 */
namespace Dallavio.Core.Scanning;

public sealed class SourceFileState
{
    public bool Exists { get; init; }

    public bool IsDirectory { get; init; }

    public long Length { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }

    public bool IsReadOnly { get; init; }

    public bool IsHidden { get; init; }

    /// <summary>
    /// Shared instance for an absent path; all other fields keep their defaults.
    /// </summary>
    public static SourceFileState Missing { get; } = new() { Exists = false };
}
