using System.Runtime.InteropServices;
using Dallavio.Core.Domain;
using Dallavio.Core.Progress;
using Dallavio.Core.Providers;
using Dallavio.Core.Scanning;
using Dallavio.Providers.Local.Paths;

namespace Dallavio.Providers.Local.Destination;

public sealed class LocalFolderProvider : IBackupDestinationProvider
{
    private readonly LocalPathResolver _resolver;

    public LocalFolderProvider(string destinationRoot)
    {
        _resolver = new LocalPathResolver(destinationRoot);
    }

    public BackupDestinationType Type => BackupDestinationType.LocalFolder;
    /// <summary>
    /// Full path of the destination root as normalized by the resolver; every resolved relative
    /// path is joined under it.
    /// </summary>
    public string RootFullPath => _resolver.RootFullPath;

    public Task<DestinationValidation> ValidateAsync(BackupDestinationConfig config, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before CreateDirectory so no folder is created through a link or junction in
            // an existing ancestor.
            if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(_resolver.RootFullPath))
                return Task.FromResult(DestinationValidation.Invalid(
                    "Destination path contains a symbolic link or junction; choose a physical folder."));

            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(_resolver.RootFullPath);

            // Checked again after creating, because an ancestor could have become a link while the
            // folder was being created.
            if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(_resolver.RootFullPath))
                return Task.FromResult(DestinationValidation.Invalid(
                    "Destination path contains a symbolic link or junction; choose a physical folder."));

            // Emptiness only counts direct children of the root; nothing here recurses.
            var empty = !Directory.EnumerateFileSystemEntries(_resolver.RootFullPath).Any();
            // Null when the drive root cannot be found or queried; validation still succeeds.
            var free = TryGetAvailableFreeSpace(_resolver.RootFullPath);
            return Task.FromResult(new DestinationValidation
            {
                IsValid = true,
                Exists = true,
                IsEmpty = empty,
                AvailableFreeSpaceBytes = free
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only file-system and path errors become an invalid result; cancellation and other
            // exceptions still propagate.
            return Task.FromResult(DestinationValidation.Invalid(ex.Message));
        }
    }

    public Task<DestinationFileInfo> GetFileInfoAsync(string relativePath, CancellationToken cancellationToken)
    {
        if (!_resolver.TryResolve(relativePath, out var full, out var reason))
            throw new InvalidOperationException($"Invalid destination path '{relativePath}': {reason}");

        // The leaf is not checked here, so a leaf that is itself a link is reported as what it
        // appears to be rather than rejected.
        EnsureNoReparseAncestors(full, includeLeaf: false);

        if (Directory.Exists(full))
        {
            var dirInfo = new DirectoryInfo(full);
            return Task.FromResult(new DestinationFileInfo
            {
                Exists = true,
                IsDirectory = true,
                LastWriteTimeUtc = new DateTimeOffset(dirInfo.LastWriteTimeUtc, TimeSpan.Zero)
            });
        }

        if (File.Exists(full))
        {
            var info = new FileInfo(full);
            return Task.FromResult(new DestinationFileInfo
            {
                Exists = true,
                IsDirectory = false,
                Length = info.Length,
                LastWriteTimeUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                IsReadOnly = (info.Attributes & FileAttributes.ReadOnly) != 0
            });
        }

        // Neither a file nor a directory exists at the path, so it is reported as missing rather
        // than throwing.
        return Task.FromResult(DestinationFileInfo.Missing);
    }

    public Task EnsureDirectoryAsync(string relativePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_resolver.TryResolve(relativePath, out var full, out var reason))
            throw new InvalidOperationException($"Invalid destination path '{relativePath}': {reason}");

        // The leaf is included because the folder itself must not be a link or junction.
        EnsureNoReparseAncestors(full, includeLeaf: true);
        Directory.CreateDirectory(full);
        // Re-check AFTER creating: an ancestor could have become a link between the check
        // above and Directory.CreateDirectory (TOCTOU).
        EnsureNoReparseAncestors(full, includeLeaf: true);
        return Task.CompletedTask;
    }

    public Task WriteFromLocalFileAsync(string sourcePath, string relativePath, FileMetadata metadata, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_resolver.TryResolve(relativePath, out var full, out var reason))
            throw new InvalidOperationException($"Invalid destination path '{relativePath}': {reason}");

        // Only the parent chain is checked here; the leaf gets its own check next, since it may
        // not exist yet.
        EnsureNoReparseAncestors(full, includeLeaf: false);
        EnsureLeafIsNotReparsePoint(full);

        var dir = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(dir);
        // Re-check AFTER creating: an ancestor could have become a link between the check
        // above and Directory.CreateDirectory (TOCTOU).
        EnsureNoReparseAncestors(full, includeLeaf: false);
        // The temp file sits in the target's own folder so the final Replace or Move stays on one
        // volume.
        var temp = Path.Combine(dir, LocalArtifacts.NewTempName());

        try
        {
            // The copy goes to the temp name first, so an interrupted copy never leaves a partial
            // file under the real name.
            File.Copy(sourcePath, temp, overwrite: true);
            cancellationToken.ThrowIfCancellationRequested();

            // Abort if the source changed while we were copying it (Dallavio still guards the
            // copy by size/time so a mid-flight edit is never propagated).
            EnsureSourceUnchanged(sourcePath, relativePath, metadata);

            // Timestamp is set on the temp file now and again after the swap, since Replace or
            // Move may change it.
            ApplyTimestamp(temp, metadata);

            // Path checks are repeated after the copy, because the copy can take long enough for
            // links to appear.
            EnsureNoReparseAncestors(full, includeLeaf: false);
            EnsureLeafIsNotReparsePoint(full);

            // Refuses to overwrite if the destination was created, removed or edited since it was
            // last inspected.
            EnsureDestinationMatchesExpectation(full, relativePath, metadata.ExpectedDestination);

            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(full))
            {
                var originalAttributes = File.GetAttributes(full);
                try
                {
                    // File.Replace can refuse to overwrite a read-only file, so clear it first,
                    // then swap atomically (no delete-then-move window). Attributes are applied
                    // afterwards, here, in one place for every path.
                    ClearReadOnly(full);
                    File.Replace(temp, full, destinationBackupFileName: null, ignoreMetadataErrors: true);
                }
                catch
                {
                    // On failure the read-only flag cleared above is put back, so a failed replace
                    // leaves the old file as it was.
                    RestoreAttributesBestEffort(full, originalAttributes);
                    throw;
                }
            }
            else
            {
                File.Move(temp, full);
            }

            // Timestamp goes before attributes, since setting it on a file that is already
            // read-only could fail.
            ApplyTimestamp(full, metadata);
            ApplyAttributes(full, metadata);
        }
        catch
        {
            // Any failure removes the temp copy before rethrowing.
            TryDelete(temp);
            throw;
        }
        finally
        {
            // Also runs on success, for the case where Replace or Move left the temp name in
            // place.
            if (File.Exists(temp))
                TryDelete(temp);
        }

        return Task.CompletedTask;
    }

    public Task<DestinationScanResult> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var items = new List<ScannedItem>();
            var incomplete = false;

            // A missing root means the destination was never set up, which is a different result
            // from a failed scan.
            if (!Directory.Exists(_resolver.RootFullPath))
            {
                return new DestinationScanResult
                {
                    Status = ScanStatus.RootMissing
                };
            }

            // A parent of the chosen folder can be swapped for a symlink/junction after the
            // config is saved. Scanning must never start from a root that is reached through a
            // reparse point, or it would read files outside the selected destination.
            if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(_resolver.RootFullPath))
            {
                // Nothing is listed here, so callers get an empty partial result instead of data
                // read through a link.
                return new DestinationScanResult
                {
                    Status = ScanStatus.Incomplete
                };
            }

            // The flag is set by Walk whenever a directory or entry cannot be read.
            Walk(_resolver.RootFullPath, ref incomplete, items, cancellationToken);

            return new DestinationScanResult
            {
                Status = incomplete ? ScanStatus.Incomplete : ScanStatus.Complete,
                Items = items
            };
        }, cancellationToken);
    }

    public Task DeleteItemsAsync(IReadOnlyList<string> relativePaths, CancellationToken cancellationToken)
        => DeleteItemsAsync(relativePaths, progress: null, cancellationToken);

    /// <summary>
    /// Deletes each path in order; a path that is invalid or reached through a link throws and
    /// stops the rest of the batch.
    /// </summary>
    public Task DeleteItemsAsync(
        IReadOnlyList<string> relativePaths,
        IProgress<DestinationDeleteProgress>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // One reporter for the whole batch, so the count is cumulative across all paths.
            var reporter = new DeletionProgress(_resolver, progress);
            foreach (var rel in relativePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!_resolver.TryResolve(rel, out var full, out var reason))
                    throw new InvalidOperationException($"Refusing to delete '{rel}': {reason}");

                EnsureNoReparseAncestors(full, includeLeaf: false);

                // Never delete Dallavio artifacts here; orphaned ones are handled in their own step.
                if (LocalArtifacts.IsArtifact(Path.GetFileName(full)))
                    continue;

                if (Directory.Exists(full))
                {
                    DeleteDirectorySafe(full, reporter, cancellationToken);
                    // Flush makes sure the final count for this item is reported even when it did
                    // not fall on a 64-step boundary.
                    reporter.Flush(full);
                }
                else if (File.Exists(full))
                {
                    ClearReadOnly(full);
                    File.Delete(full);
                    reporter.ReportDeleted(full);
                    reporter.Flush(full);
                }
            }
        }, cancellationToken);
    }

    public Task<int> CleanupTempArtifactsAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Counts only temp artifacts that were actually deleted.
            var removed = 0;
            if (!Directory.Exists(_resolver.RootFullPath))
                return removed;

            // An ancestor that redirects elsewhere could otherwise send this walk -- and its
            // deletions -- across the boundary into another physical folder. Bail out entirely
            // in that case; a stranded artifact is harmless, a foreign deletion is not.
            if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(_resolver.RootFullPath))
                return removed;

            // Read errors in a folder are skipped silently, so the count can be lower than the
            // number of artifacts present.
            CleanupArtifactsDirectory(_resolver.RootFullPath, cancellationToken, ref removed);
            return removed;
        }, cancellationToken);
    }

    /// <summary>
    /// Depth-first listing of the destination. Artifacts are left out, and an entry that cannot be
    /// read marks the scan incomplete instead of failing it.
    /// </summary>
    private void Walk(string directoryFull, ref bool incomplete, List<ScannedItem> items, CancellationToken cancellationToken)
    {
        string[] entries;
        try
        {
            entries = Directory.GetFileSystemEntries(directoryFull);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            incomplete = true;
            return;
        }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Artifacts are hidden from the scan so they are never offered as items to delete.
            if (LocalArtifacts.IsArtifact(Path.GetFileName(entry)))
                continue;

            try
            {
                if (Directory.Exists(entry))
                {
                    var dirInfo = new DirectoryInfo(entry);
                    items.Add(new ScannedItem
                    {
                        RelativePath = _resolver.ToRelativeKey(entry),
                        Kind = MaintenanceItemKind.Folder
                    });

                    // The linked directory is still listed, so it can be deleted as an entry, but
                    // nothing behind it is read.
                    if (PhysicalPathSafety.IsReparsePoint(dirInfo))
                        continue; // do not descend symlinks/junctions

                    Walk(entry, ref incomplete, items, cancellationToken);
                }
                else
                {
                    var info = new FileInfo(entry);
                    if (PhysicalPathSafety.IsReparsePoint(info))
                    {
                        // A file link is listed as skipped, with no size or time, so its target is
                        // never read.
                        items.Add(new ScannedItem
                        {
                            RelativePath = _resolver.ToRelativeKey(entry),
                            Kind = MaintenanceItemKind.File,
                            Skipped = true,
                            Note = "ReparsePointSkipped"
                        });
                        continue;
                    }

                    items.Add(new ScannedItem
                    {
                        RelativePath = _resolver.ToRelativeKey(entry),
                        Kind = MaintenanceItemKind.File,
                        SizeBytes = info.Length,
                        LastWriteTimeUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)
                    });
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                incomplete = true;
            }
        }
    }

    /// <summary>
    /// Deletes children first, then the folder. A link or junction is removed as a single entry
    /// with recursive set to false, so its target is left untouched.
    /// </summary>
    private static void DeleteDirectorySafe(string full, DeletionProgress progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var dir = new DirectoryInfo(full);
        if (!dir.Exists)
            return;

        if (PhysicalPathSafety.IsReparsePoint(dir))
        {
            ClearReadOnly(dir.FullName);
            dir.Delete(recursive: false);
            progress.ReportDeleted(dir.FullName);
            return;
        }

        // Files go before subfolders so each folder is empty when Delete is called on it.
        foreach (var file in dir.EnumerateFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            ClearReadOnly(file.FullName);
            file.Delete();
            progress.ReportDeleted(file.FullName);
        }

        foreach (var sub in dir.EnumerateDirectories())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PhysicalPathSafety.IsReparsePoint(sub))
            {
                ClearReadOnly(sub.FullName);
                sub.Delete(recursive: false);
                progress.ReportDeleted(sub.FullName);
                continue;
            }
            DeleteDirectorySafe(sub.FullName, progress, cancellationToken);
        }

        ClearReadOnly(dir.FullName);
        dir.Delete(recursive: false);
        progress.ReportDeleted(dir.FullName);
    }

    private void EnsureNoReparseAncestors(string fullPath, bool includeLeaf)
    {
        // With includeLeaf false only the parent chain is checked, so the leaf may not exist yet.
        var startPath = includeLeaf ? fullPath : Path.GetDirectoryName(fullPath);
        if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(startPath))
            throw new InvalidOperationException("Refusing to access a destination through a symbolic link or junction.");
    }

    private static void EnsureLeafIsNotReparsePoint(string path)
    {
        // A missing path has nothing to replace, so it passes.
        if (!File.Exists(path) && !Directory.Exists(path))
            return;

        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Refusing to replace a symbolic link or junction.");
    }

    private static void CleanupArtifactsDirectory(string directoryPath, CancellationToken cancellationToken, ref int removed)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var dirInfo = new DirectoryInfo(directoryPath);
        // Also checked on each recursive call, so a folder that became a link after it was listed
        // is not entered.
        if (PhysicalPathSafety.IsReparsePoint(dirInfo))
            return; // never follow links while cleaning up

        FileSystemInfo[] children;
        try
        {
            children = dirInfo.GetFileSystemInfos();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder is skipped; cleanup leaves such artifacts in place rather than
            // failing.
            return;
        }

        foreach (var child in children)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (child is DirectoryInfo childDir)
            {
                if (!PhysicalPathSafety.IsReparsePoint(childDir))
                    CleanupArtifactsDirectory(childDir.FullName, cancellationToken, ref removed);
                continue;
            }

            if (LocalArtifacts.IsArtifact(child.Name) && TryDelete(child.FullName))
                removed++;
        }
    }

    /// <summary>
    /// Compares the source file after the copy with the metadata captured before it. If the file is
    /// missing, unreadable, a different length, or its time differs by more than 2 seconds, the
    /// copy is treated as changed.
    /// </summary>
    private static void EnsureSourceUnchanged(string sourcePath, string relativePath, FileMetadata metadata)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(sourcePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SourceChangedDuringCopyException(relativePath);
        }

        if (!info.Exists)
            throw new SourceChangedDuringCopyException(relativePath);

        var lengthChanged = info.Length != metadata.Length;
        // A 2-second tolerance allows for coarse timestamp resolution. For example, 10:00:00
        // against 10:00:01.5 passes, while 10:00:00 against 10:00:03 fails.
        var timeChanged = Math.Abs((info.LastWriteTimeUtc - metadata.LastWriteTimeUtc.UtcDateTime).TotalSeconds) > 2;
        if (lengthChanged || timeChanged)
            throw new SourceChangedDuringCopyException(relativePath);
    }


    private static void EnsureDestinationMatchesExpectation(string destinationPath, string relativePath, DestinationFileInfo? expected)
    {
        // Null means the caller made no expectation, so no check is done.
        if (expected is null)
            return;

        var exists = Directory.Exists(destinationPath) || File.Exists(destinationPath);
        if (!expected.Exists)
        {
            if (exists)
                throw new InvalidOperationException($"Destination appeared during copy and was not overwritten: {relativePath}");
            return;
        }

        // An expected directory can never be overwritten by a file, so that case always throws.
        if (!File.Exists(destinationPath) || Directory.Exists(destinationPath) || expected.IsDirectory)
            throw new InvalidOperationException($"Destination changed during copy and was not overwritten: {relativePath}");

        var current = new FileInfo(destinationPath);
        var lengthChanged = current.Length != expected.Length;
        // Uses the same 2-second tolerance as the source check.
        var timeChanged = Math.Abs((current.LastWriteTimeUtc - expected.LastWriteTimeUtc.UtcDateTime).TotalSeconds) > 2;
        if (lengthChanged || timeChanged)
            throw new InvalidOperationException($"Destination changed during copy and was not overwritten: {relativePath}");
    }

    private static void ApplyTimestamp(string path, FileMetadata metadata)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, metadata.LastWriteTimeUtc.UtcDateTime);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to preserve a timestamp must not abort the copy.
        }
    }

    private static void ApplyAttributes(string path, FileMetadata metadata)
    {
        var attributes = File.GetAttributes(path);

        // The read-only flag is always set to match the source, both when setting it and when
        // clearing it.
        if (metadata.IsReadOnly)
            attributes |= FileAttributes.ReadOnly;
        else
            attributes &= ~FileAttributes.ReadOnly;

        // Hidden is a Windows-shell presentation attribute, so it is only mirrored on Windows.
        if (metadata.IsHidden && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            attributes |= FileAttributes.Hidden;

        try
        {
            File.SetAttributes(path, attributes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Best effort only.
        }
    }

    private static void ClearReadOnly(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private static void RestoreAttributesBestEffort(string path, FileAttributes attributes)
    {
        try
        {
            if (File.Exists(path))
                File.SetAttributes(path, attributes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Swallows every exception and reports the outcome as a bool; callers use it for cleanup that
    /// must not throw.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            ClearReadOnly(path);
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static long? TryGetAvailableFreeSpace(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // With no drive root there is nothing DriveInfo can query, so free space is reported
            // as unknown.
            if (string.IsNullOrWhiteSpace(root))
                return null;

            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Counts deletions and reports on the 1st and then every 64th, so a large tree does not flood
    /// the progress sink. The count still runs when no sink is given.
    /// </summary>
    private sealed class DeletionProgress(LocalPathResolver resolver, IProgress<DestinationDeleteProgress>? progress)
    {
        private long _deleted;
        private long _lastReported;

        public void ReportDeleted(string fullPath)
        {
            var deleted = Interlocked.Increment(ref _deleted);
            if (progress is null)
                return;

            // For example, items 1, 64 and 128 are reported, and items 2 to 63 are not.
            if (deleted == 1 || deleted % 64 == 0)
                Report(fullPath, deleted);
        }

        public void Flush(string fullPath)
        {
            var deleted = Interlocked.Read(ref _deleted);
            // Reports only when deletions happened since the last report, so a Flush straight
            // after a boundary report adds nothing.
            if (progress is not null && deleted > Interlocked.Read(ref _lastReported))
                Report(fullPath, deleted);
        }

        private void Report(string fullPath, long deleted)
        {
            // Recorded before reporting so Flush can tell which counts have already been sent.
            Interlocked.Exchange(ref _lastReported, deleted);
            progress!.Report(new DestinationDeleteProgress
            {
                DeletedItemCount = deleted,
                CurrentRelativePath = resolver.ToRelativeKey(fullPath)
            });
        }
    }
}
