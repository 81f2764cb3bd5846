/*
 * Tests maintenance refresh, baseline adoption and deletion over a fixture. The destination holds
 * a file that matches the source, a file absent from the source, and a Library folder excluded at
 * any depth. MaintenanceOperationService ties scanning, the stored maintenance list and the task's
 * baseline together. The last test drives MaintenanceDeleteService directly to show how each item
 * is checked again before deletion.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Maintenance;
using Dallavio.Infrastructure.Application;
using Dallavio.Infrastructure.Storage;
using Dallavio.Infrastructure.Windows;
using Dallavio.Providers.Local.Destination;
using Dallavio.Providers.Local.Scanning;

namespace Dallavio.Tests;

/// <summary>
/// Refresh, adopt and delete go through MaintenanceOperationService joined as AppServices joins it.
/// </summary>
public sealed class MaintenanceTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly AppPaths _paths;
    private readonly MaintenanceOperationService _service;
    private readonly BackupTaskConfig _task;

    public MaintenanceTests()
    {
        _paths = new AppPaths(_temp.Combine("app"));
        _service = new MaintenanceOperationService(
            _paths,
            new LocalSourceScanner(),
            root => new LocalFolderProvider(root),
            root => new LocalSourceFileReader(root),
            new WindowsStorageIdentityProbe());
        // The FolderNameAnyDepth exclusion on Library makes the destination's Library folder count
        // as excluded content.
        _task = new BackupTaskConfig
        {
            Name = "Game",
            Source = new BackupSourceConfig { LocalPath = _temp.Combine("src") },
            Destination = new BackupDestinationConfig { LocalPath = _temp.Combine("dst") },
            Exclusions = [new BackupExclusion(ExclusionKind.FolderNameAnyDepth, "Library")]
        };
        _temp.WriteFile(@"src\keep.txt", "keep");
        _temp.WriteFile(@"dst\keep.txt", "keep");
        // gone.txt is 5 bytes, and the two Library files are 8 and 2 bytes, which gives the 10
        // bytes expected for the folder.
        _temp.WriteFile(@"dst\gone.txt", "gone!");
        _temp.WriteFile(@"dst\Library\x.bin", "12345678");
        _temp.WriteFile(@"dst\Library\sub\y.bin", "12");
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task RefreshListsDestinationOnlyFileAndExcludedFolderWithChildrenRolledUp()
    {
        var document = await _service.RefreshAsync(_task, default);

        Assert.True(document.LastScanComplete);
        // There is no baseline and the destination is not empty, so adoption is required.
        Assert.True(document.RequiresBaselineAdoption);
        var items = document.Items.OrderBy(i => i.RelativePath).ToList();
        Assert.Equal(2, items.Count);
        Assert.Equal(("gone.txt", MaintenanceReason.MissingFromSource, 5L), (items[0].RelativePath, items[0].Reason, items[0].TotalBytes));
        var library = items[1];
        Assert.Equal(("Library", MaintenanceItemKind.Folder, MaintenanceReason.ExcludedByCurrentRules), (library.RelativePath, library.Kind, library.Reason));
        // Library is rolled up into one folder item: 2 files (x.bin and y.bin), 1 subfolder (sub)
        // and 8 + 2 = 10 bytes.
        Assert.Equal((2, 1, 10L), (library.ChildFileCount, library.ChildDirectoryCount, library.TotalBytes));
        // Refresh also stores both items.
        Assert.Equal(2, new MaintenanceStore(_paths).Load(_task.Id).Items.Count);
    }

    [Fact]
    public async Task AdoptOnANonEmptyDestinationSetsTheBaseline()
    {
        await _service.RefreshAsync(_task, default);

        // Adoption with the task as the only task sets the baseline. gone.txt is then expected to
        // be reclassified as pre-existing destination content instead of missing from source.
        var result = await _service.AdoptAsync(_task, [_task], null, default);

        Assert.True(result.Adopted);
        Assert.NotNull(_task.BaselineCompletedAt);
        Assert.False(result.Document.RequiresBaselineAdoption);
        Assert.Equal(MaintenanceReason.PreExistingDestinationContent, result.Document.Items.Single(i => i.RelativePath == "gone.txt").Reason);
    }

    [Fact]
    public async Task DeleteBeforeAnyBaselineIsRefusedAndAsksForAdoption()
    {
        var listed = (await _service.RefreshAsync(_task, default)).Items;

        // Deleting before any baseline is blocked, and the file stays on disk.
        var result = await _service.DeleteAsync(_task, [_task], listed, null, default);

        Assert.True(result.Blocked);
        Assert.True(result.Document.RequiresBaselineAdoption);
        Assert.True(File.Exists(_temp.Combine("dst", "gone.txt")));
    }

    [Fact]
    public async Task DeleteRemovesTheSelectedItemFromDiskAndFromTheStoredList()
    {
        // A baseline is set first so that deletion is allowed.
        _task.BaselineCompletedAt = DateTimeOffset.UtcNow;
        var listed = (await _service.RefreshAsync(_task, default)).Items;
        var gone = listed.Single(i => i.RelativePath == "gone.txt");

        var result = await _service.DeleteAsync(_task, [_task], [gone], null, default);

        Assert.False(result.Blocked);
        Assert.Equal(1, result.DeleteResult.DeletedCount);
        Assert.False(File.Exists(_temp.Combine("dst", "gone.txt")));
        // Only the selected item goes. Library stays on disk and is the one item left in the
        // stored list.
        Assert.True(Directory.Exists(_temp.Combine("dst", "Library")));
        Assert.Equal("Library", Assert.Single(new MaintenanceStore(_paths).Load(_task.Id).Items).RelativePath);
    }

    [Fact]
    public async Task DeleteEngineChecksEachItemAgainstTheCurrentSourceAndDestination()
    {
        // The engine is built straight over the provider and reader, without the stores or the
        // baseline check.
        var engine = new MaintenanceDeleteService(new LocalFolderProvider(_temp.Combine("dst")), new LocalSourceFileReader(_temp.Combine("src")));
        // A source folder that is now a link does not hold the old backup's file.
        Directory.CreateSymbolicLink(_temp.Combine("src", "linked"), Directory.CreateDirectory(_temp.Combine("elsewhere")).FullName);
        _temp.WriteFile(@"dst\linked\old.txt", "old");
        // Items default to Pending, and one case overrides that.
        MaintenanceItem Item(string path, long size, MaintenanceItemStatus status = MaintenanceItemStatus.Pending)
            => new() { RelativePath = path, Kind = MaintenanceItemKind.File, SizeBytes = size, Status = status };
        // Expected outcomes in order: keep.txt exists in the source again; gone.txt listed as 99
        // bytes does not match its actual 5 bytes; missing.txt is not at the destination; the
        // Ignored entry is no longer pending; ..\escape.txt leaves the root; gone.txt at 5 bytes
        // is deleted; linked\old.txt is deleted because its source path now runs through the link.
        var items = new[]
        {
            Item("keep.txt", 4),
            Item("gone.txt", 99),
            Item("missing.txt", 1),
            Item("gone.txt", 5, MaintenanceItemStatus.Ignored),
            Item(@"..\escape.txt", 1),
            Item("gone.txt", 5),
            Item(@"linked\old.txt", 3),
        };

        var result = await engine.DeleteAsync(items, confirmed: true, scanComplete: true, null, default);

        Assert.Equal(
            [
                MaintenanceDeleteOutcome.SkippedSourceReappeared,
                MaintenanceDeleteOutcome.SkippedSubtreeChanged,
                MaintenanceDeleteOutcome.SkippedSubtreeChanged,
                MaintenanceDeleteOutcome.SkippedNoLongerPending,
                MaintenanceDeleteOutcome.SkippedInvalidPath,
                MaintenanceDeleteOutcome.Deleted,
                MaintenanceDeleteOutcome.Deleted,
            ],
            result.Items.Select(i => i.Outcome));
        // keep.txt survives because its source reappeared.
        Assert.True(File.Exists(_temp.Combine("dst", "keep.txt")));

        // With the same items unconfirmed, every item is skipped as not confirmed.
        var unconfirmed = await engine.DeleteAsync(items, confirmed: false, scanComplete: true, null, default);
        Assert.All(unconfirmed.Items, i => Assert.Equal(MaintenanceDeleteOutcome.SkippedNotConfirmed, i.Outcome));
        // With a token that is already cancelled, the result is marked cancelled and no item is
        // processed.
        var cancelled = await engine.DeleteAsync(items, true, true, null, new CancellationToken(canceled: true));
        Assert.True(cancelled.Cancelled);
        Assert.Empty(cancelled.Items);
    }
}
