/*
 * Defines what a backup destination must offer: checking a config, per-path file lookups,
 * directory creation, copying a local file with its metadata, a full scan, deletion and cleanup of
 * temporary artifacts. Every path argument except sourcePath is named relative.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Progress;
using Dallavio.Core.Scanning;

namespace Dallavio.Core.Providers;

public interface IBackupDestinationProvider
{
    BackupDestinationType Type { get; }

    Task<DestinationValidation> ValidateAsync(BackupDestinationConfig config, CancellationToken cancellationToken);

    Task<DestinationFileInfo> GetFileInfoAsync(string relativePath, CancellationToken cancellationToken);

    Task EnsureDirectoryAsync(string relativePath, CancellationToken cancellationToken);

    Task WriteFromLocalFileAsync(string sourcePath, string relativePath, FileMetadata metadata, CancellationToken cancellationToken);

    Task<DestinationScanResult> ScanAsync(CancellationToken cancellationToken);

    Task DeleteItemsAsync(IReadOnlyList<string> relativePaths, CancellationToken cancellationToken);

    /// <summary>
    /// The default ignores the progress reporter and calls the two-argument overload, so an
    /// implementer that does not override it reports no delete progress.
    /// </summary>
    Task DeleteItemsAsync(IReadOnlyList<string> relativePaths, IProgress<DestinationDeleteProgress>? progress, CancellationToken cancellationToken)
    {
        return DeleteItemsAsync(relativePaths, cancellationToken);
    }

    Task<int> CleanupTempArtifactsAsync(CancellationToken cancellationToken);
}
