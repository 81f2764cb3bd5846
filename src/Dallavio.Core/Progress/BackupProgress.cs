/*
 * Immutable progress snapshot for one backup run, tagged with task and run ids. TotalFilesKnown is
 * nullable, so an unknown total is distinct from zero.
 */
using Dallavio.Core.Domain;

namespace Dallavio.Core.Progress;

public sealed class BackupProgress
{
    public Guid TaskId { get; init; }
    public Guid RunId { get; init; }
    public BackupProgressPhase Phase { get; init; }
    public long? TotalFilesKnown { get; init; }
    public long FilesScanned { get; init; }
    public long FilesCopied { get; init; }
    public long BytesCopied { get; init; }
    public string? CurrentRelativePath { get; init; }
}
