/*
 * Tests the local-disk scanner, source file reader and folder provider against two temp folders,
 * one used as source and one as destination. Every write through the provider is fed a Snapshot of
 * the source file. The snapshot carries the length and write time the provider checks the file
 * against, and the destination state the provider expects to find, which is always Missing here.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Providers;
using Dallavio.Core.Scanning;
using Dallavio.Providers.Local.Destination;
using Dallavio.Providers.Local.Scanning;

namespace Dallavio.Tests;

public sealed class LocalProviderTests : IDisposable
{
    /// <summary>
    /// A fixed UTC stamp lets write times be compared exactly after scans and copies.
    /// </summary>
    private static readonly DateTime Stamp = new(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    private readonly TempFolder _source = new();
    private readonly TempFolder _destination = new();

    public void Dispose()
    {
        _source.Dispose();
        _destination.Dispose();
    }

    [Fact]
    public async Task SourceScan_ListsFilesAndEmptyFoldersWithoutWalkingExcludedFolders()
    {
        _source.WriteFile("a.txt", "hello", Stamp);
        _source.WriteFile(@"sub\b.bin", "12345678", Stamp.AddDays(1));
        // The build folder matches a Pattern exclusion, so out.dll must not appear in the items or
        // the totals.
        _source.WriteFile(@"build\out.dll", "x");
        Directory.CreateDirectory(_source.Combine(@"sub\empty"));
        var task = new BackupTaskConfig
        {
            Source = { LocalPath = _source.Path },
            Exclusions = [new BackupExclusion(ExclusionKind.Pattern, "build")],
            CopyEmptyDirectories = true,
        };

        var result = await new LocalSourceScanner().ScanAsync(task, CancellationToken.None);

        Assert.Equal(ScanStatus.Complete, result.Status);
        // Each item is flattened to path|kind|size|time and sorted, so enumeration order does not
        // matter. Folders show size 0 and no time.
        Assert.Equal(
            [@"a.txt|File|5|" + Stamp.ToString("O"), @"sub\b.bin|File|8|" + Stamp.AddDays(1).ToString("O"), @"sub\empty|Folder|0|"],
            result.Items.Select(i => $"{i.RelativePath}|{i.Kind}|{i.SizeBytes}|{(i.Kind == MaintenanceItemKind.File ? i.LastWriteTimeUtc.UtcDateTime.ToString("O") : "")}").Order());
        // Totals: 5 + 8 = 13 bytes over 2 files. The excluded out.dll and the empty folder add
        // nothing.
        Assert.Equal((2L, 13L), (result.TotalFileCount, result.TotalBytes));
    }

    [Fact]
    public async Task SourceScan_ReportsMissingRoot()
    {
        var task = new BackupTaskConfig { Source = { LocalPath = _source.Combine("missing") } };

        var result = await new LocalSourceScanner().ScanAsync(task, CancellationToken.None);

        // A missing root is reported as a status with no items, not as an exception.
        Assert.Equal(ScanStatus.RootMissing, result.Status);
        Assert.Empty(result.Items);
    }

    [Fact]
    public async Task Provider_WritesFileWithTimestampAndScansItBack()
    {
        var root = _destination.Combine("backup");
        var provider = new LocalFolderProvider(root);
        var config = new BackupDestinationConfig { LocalPath = root };
        _source.WriteFile(@"docs\a.txt", "hello", Stamp);

        // Validation runs while the root does not yet exist. The test expects it to be valid and
        // empty, and the root folder to exist afterwards.
        var validation = await provider.ValidateAsync(config, CancellationToken.None);
        var (sourcePath, metadata) = Snapshot(@"docs\a.txt");
        await provider.WriteFromLocalFileAsync(sourcePath, @"docs\a.txt", metadata, CancellationToken.None);
        var scan = await provider.ScanAsync(CancellationToken.None);

        Assert.True(validation.IsValid && validation.IsEmpty, validation.Error);
        Assert.True(Directory.Exists(root));
        Assert.Equal(ScanStatus.Complete, scan.Status);
        var file = Assert.Single(scan.Items, i => i.Kind == MaintenanceItemKind.File);
        Assert.Equal((@"docs\a.txt", 5L, new DateTimeOffset(Stamp)), (file.RelativePath, file.SizeBytes, file.LastWriteTimeUtc));
        // The parent folder of the written file is listed as its own Folder item.
        Assert.Contains(scan.Items, i => i.RelativePath == "docs" && i.Kind == MaintenanceItemKind.Folder);
        Assert.Equal("hello", File.ReadAllText(_destination.Combine(@"backup\docs\a.txt")));
        // After the write, the same validation no longer reports the destination as empty.
        Assert.False((await provider.ValidateAsync(config, CancellationToken.None)).IsEmpty);
    }

    [Fact]
    public async Task Provider_RefusesSourceChangedDuringCopyAndLeavesNothing()
    {
        var provider = new LocalFolderProvider(_destination.Path);
        _source.WriteFile(@"docs\a.txt", "hello", Stamp);
        var (sourcePath, metadata) = Snapshot(@"docs\a.txt");
        // The source grows after the snapshot, so its length no longer matches the metadata. The
        // provider must throw and leave no file behind.
        File.AppendAllText(sourcePath, " world");

        var error = await Assert.ThrowsAsync<SourceChangedDuringCopyException>(
            () => provider.WriteFromLocalFileAsync(sourcePath, @"docs\a.txt", metadata, CancellationToken.None));

        Assert.Equal(@"docs\a.txt", error.RelativePath);
        Assert.Empty(Directory.EnumerateFiles(_destination.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Provider_KeepsDestinationThatAppearedAfterItWasSeenMissing()
    {
        var provider = new LocalFolderProvider(_destination.Path);
        // A destination file appears although the snapshot said Missing. The write must throw and
        // leave that file as the only file, unchanged.
        var existing = _destination.WriteFile("a.txt", "old");
        _source.WriteFile("a.txt", "new content", Stamp);
        var (sourcePath, metadata) = Snapshot("a.txt");

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => provider.WriteFromLocalFileAsync(sourcePath, "a.txt", metadata, CancellationToken.None));

        Assert.Equal("old", File.ReadAllText(existing));
        Assert.Equal([existing], Directory.EnumerateFiles(_destination.Path, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Captures the source file's current state as FileMetadata. ExpectedDestination set to Missing
    /// tells the provider the target must not exist yet.
    /// </summary>
    private (string SourcePath, FileMetadata Metadata) Snapshot(string relativePath)
    {
        var reader = new LocalSourceFileReader(_source.Path);
        var state = reader.GetState(relativePath);
        Assert.True(state.Exists);
        return (reader.GetAbsolutePath(relativePath), new FileMetadata
        {
            Length = state.Length,
            LastWriteTimeUtc = state.LastWriteTimeUtc,
            IsReadOnly = state.IsReadOnly,
            IsHidden = state.IsHidden,
            ExpectedDestination = DestinationFileInfo.Missing,
        });
    }
}
