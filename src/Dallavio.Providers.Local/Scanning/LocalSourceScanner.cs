/*
 * Builds a catalogue of a backup task's local source tree off the calling thread: it validates the
 * root, walks the directories recursively through WalkDirectory and sums the size of every file it
 * will copy. One ScanState instance carries the exclusion matcher, the empty-directory setting and
 * the two result lists shared by all recursion levels. Entries that cannot be read are collected
 * as relative paths rather than aborting the scan, which downgrades the status to Incomplete.
 * Reparse points and cloud placeholders are listed as skipped items and are never followed or
 * read.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Exclusions;
using Dallavio.Core.Scanning;
using Dallavio.Providers.Local.Paths;

namespace Dallavio.Providers.Local.Scanning;

public sealed class LocalSourceScanner : ISourceScanner
{
    public Task<SourceScanResult> ScanAsync(BackupTaskConfig task, CancellationToken cancellationToken)
    {
        // Because the token is passed to Task.Run, a scan cancelled before it starts yields a
        // cancelled task; cancellation during the walk surfaces as OperationCanceledException.
        return Task.Run(() => Scan(task, cancellationToken), cancellationToken);
    }

    private static SourceScanResult Scan(BackupTaskConfig task, CancellationToken cancellationToken)
    {
        var sourcePath = task.Source.LocalPath;
        string rootFull;
        try
        {
            // A malformed configured path becomes RootMissing instead of an exception.
            rootFull = Path.GetFullPath(sourcePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new SourceScanResult { Status = ScanStatus.RootMissing };
        }

        if (!Directory.Exists(rootFull))
            return new SourceScanResult { Status = ScanStatus.RootMissing };

        // A link on the root or on any ancestor stops the scan before anything is listed; the
        // empty relative path is the same entry WalkDirectory records when the root itself cannot
        // be listed.
        if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(rootFull))
        {
            return new SourceScanResult { Status = ScanStatus.Incomplete, UnreadablePaths = [""] };
        }

        var matcher = new ExclusionMatcher(task.Exclusions);
        var items = new List<ScannedItem>();
        var unreadable = new List<string>();
        var state = new ScanState(matcher, task.CopyEmptyDirectories, items, unreadable);

        WalkDirectory(rootFull, relativePrefix: "", state: state, cancellationToken);

        long files = 0;
        long bytes = 0;
        // Only files that will actually be copied count, while folders and skipped entries add
        // nothing: two 10-byte files plus one skipped placeholder give 2 files and 20 bytes.
        foreach (var item in items)
        {
            if (item.Kind == MaintenanceItemKind.File && !item.Skipped)
            {
                files++;
                bytes += item.SizeBytes;
            }
        }

        return new SourceScanResult
        {
            Status = unreadable.Count > 0 ? ScanStatus.Incomplete : ScanStatus.Complete,
            Items = items,
            UnreadablePaths = unreadable,
            TotalFileCount = files,
            TotalBytes = bytes,
        };
    }

    private sealed class ScanState
    {
        public ScanState(ExclusionMatcher matcher, bool copyEmptyDirectories, List<ScannedItem> items, List<string> unreadable)
        {
            Matcher = matcher;
            CopyEmptyDirectories = copyEmptyDirectories;
            Items = items;
            Unreadable = unreadable;
        }

        public ExclusionMatcher Matcher { get; }
        public bool CopyEmptyDirectories { get; }
        public List<ScannedItem> Items { get; }
        public List<string> Unreadable { get; }
    }

    /// <summary>Returns true if the subtree contains at least one cataloguable item.</summary>
    private static bool WalkDirectory(string directoryFull, string relativePrefix, ScanState state, CancellationToken cancellationToken)
    {
        // Cancellation is checked per directory and per entry, so a large tree responds between
        // entries.
        cancellationToken.ThrowIfCancellationRequested();

        string[] entries;
        try
        {
            entries = Directory.GetFileSystemEntries(directoryFull);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A directory that cannot be listed is recorded under its own relative path and
            // reports no items to its parent.
            state.Unreadable.Add(relativePrefix);
            return false;
        }

        var anyChild = false;

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var name = Path.GetFileName(entry);
            // Relative keys use backslashes on every platform, the same form
            // LocalPathResolver.ToRelativeKey produces.
            var rel = relativePrefix.Length == 0 ? name : relativePrefix + "\\" + name;

            try
            {
                FileSystemInfo info;
                // Directory.Exists follows links, so a link to a directory is typed as a folder
                // before the reparse check skips it.
                var isDir = Directory.Exists(entry);
                if (isDir)
                    info = new DirectoryInfo(entry);
                else
                    info = new FileInfo(entry);

                // Never traverse reparse points; record them as skipped so a stray junction in a
                // source tree cannot abort the whole task.
                if (PhysicalPathSafety.IsReparsePoint(info))
                {
                    state.Items.Add(new ScannedItem
                    {
                        RelativePath = rel,
                        Kind = isDir ? MaintenanceItemKind.Folder : MaintenanceItemKind.File,
                        Skipped = true,
                        Note = "ReparsePointSkipped",
                    });
                    // Skipped entries still count as content, so their parent is not treated as
                    // empty.
                    anyChild = true;
                    continue;
                }

                if (isDir)
                {
                    // An excluded directory is neither descended into nor recorded, even when
                    // empty folders are copied.
                    if (state.Matcher.IsExcluded(rel, isDirectory: true))
                        continue;

                    var childHasItems = WalkDirectory(entry, rel, state, cancellationToken);
                    if (childHasItems)
                    {
                        anyChild = true;
                    }
                    else if (state.CopyEmptyDirectories)
                    {
                        state.Items.Add(new ScannedItem
                        {
                            RelativePath = rel,
                            Kind = MaintenanceItemKind.Folder,
                            SizeBytes = 0,
                        });
                        anyChild = true;
                    }
                }
                else
                {
                    if (state.Matcher.IsExcluded(rel, isDirectory: false))
                        continue;

                    var f = (FileInfo)info;

                    // Placeholders are tested after exclusion, so an excluded placeholder leaves
                    // no skipped record.
                    if (IsCloudPlaceholder(f))
                    {
                        state.Items.Add(new ScannedItem
                        {
                            RelativePath = rel,
                            Kind = MaintenanceItemKind.File,
                            Skipped = true,
                            Note = SourceScanner.CloudPlaceholderSkippedNote,
                        });
                        anyChild = true;
                        continue;
                    }

                    state.Items.Add(new ScannedItem
                    {
                        RelativePath = rel,
                        Kind = MaintenanceItemKind.File,
                        SizeBytes = f.Length,
                        LastWriteTimeUtc = new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero),
                    });
                    anyChild = true;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // An entry that fails while being inspected is listed as unreadable, and the loop
                // moves on to its siblings.
                state.Unreadable.Add(rel);
            }
        }

        return anyChild;
    }

    private static bool IsCloudPlaceholder(FileInfo info)
    {
        // Skip offline / recall-on-data-access placeholders rather than hydrate the whole source tree.
        const FileAttributes recallOnDataAccess = (FileAttributes)0x400000;
        return (info.Attributes & FileAttributes.Offline) != 0 ||
               (info.Attributes & recallOnDataAccess) != 0;
    }
}
