/*
 * Exercises whole backup runs against real folders under one temp root. Each test builds source
 * and destination trees, runs a task through a BackupRunner wired to the local scanner, folder
 * provider, file reader, queue and storage probe, and then checks several results. These are the
 * destination files, the fields the runner sets on the task object it was given, the stored task
 * list, the maintenance file and the run log under the app folder.
 */
using Dallavio.Core.Domain;
using Dallavio.Infrastructure.Application;
using Dallavio.Infrastructure.Scheduling;
using Dallavio.Infrastructure.Storage;
using Dallavio.Infrastructure.Windows;
using Dallavio.Providers.Local.Destination;
using Dallavio.Providers.Local.Scanning;

namespace Dallavio.Tests;

/// <summary>
/// Runs go through BackupRunner joined the way AppServices joins it.
/// </summary>
public sealed class BackupRunTests : IDisposable
{
    /// <summary>
    /// A fixed UTC stamp lets timestamp preservation be compared exactly. The first test moves it
    /// on an hour to mark a file as changed.
    /// </summary>
    private static readonly DateTime OldTime = new(2025, 1, 2, 3, 4, 6, DateTimeKind.Utc);
    private readonly TempFolder _temp = new();
    private readonly AppPaths _paths;
    private readonly BackupRunner _runner;

    public BackupRunTests()
    {
        // App data sits in its own subfolder, so stores and logs never mix with the src and dst
        // trees.
        _paths = new AppPaths(_temp.Combine("app"));
        // The provider and reader are passed as factories taking a root path, so the runner builds
        // them from each task's own folders.
        _runner = new BackupRunner(
            _paths,
            new LocalSourceScanner(),
            root => new LocalFolderProvider(root),
            root => new LocalSourceFileReader(root),
            new BackupQueue(),
            new WindowsStorageIdentityProbe());
    }

    public void Dispose() => _temp.Dispose();

    private BackupTaskConfig NewTask(string destination = "dst") => new()
    {
        Name = "Docs",
        Source = new BackupSourceConfig { LocalPath = _temp.Combine("src") },
        Destination = new BackupDestinationConfig { LocalPath = _temp.Combine(destination) }
    };

    /// <summary>
    /// The task always comes first in the list of all tasks, followed by any others, so cross-task
    /// checks can see them. Runs are marked unscheduled and report no progress.
    /// </summary>
    private Task<BackupRunSummary?> RunAsync(BackupTaskConfig task, CancellationToken ct = default, params BackupTaskConfig[] others)
        => _runner.RunAsync(task, [task, .. others], scheduled: false, progress: null, ct);

    [Fact]
    public async Task FirstRunCopiesTheTreeAndSetsTheBaselineThenOnlyTheChangedFileIsUpdated()
    {
        _temp.WriteFile(@"src\a.txt", "alpha", OldTime);
        _temp.WriteFile(@"src\sub\b.txt", "bravo", OldTime);
        // An empty source folder is expected to be recreated at the destination.
        Directory.CreateDirectory(_temp.Combine("src", "empty"));
        var task = NewTask();

        var first = await RunAsync(task);

        Assert.Equal(BackupRunStatus.Succeeded, first!.Status);
        Assert.Equal("alpha", File.ReadAllText(_temp.Combine("dst", "a.txt")));
        Assert.Equal(OldTime, File.GetLastWriteTimeUtc(_temp.Combine("dst", "sub", "b.txt")));
        Assert.True(Directory.Exists(_temp.Combine("dst", "empty")));
        Assert.NotNull(task.BaselineCompletedAt);
        // Only the two files count, and the empty folder adds nothing.
        Assert.Equal(2, task.LastSuccessfulFileCount);
        Assert.Equal(StoreReadStatus.Ok, new TaskStore(_paths).TryLoad(out var stored));
        Assert.Equal(BackupRunStatus.Succeeded, Assert.Single(stored).LastStatus);
        Assert.True(File.Exists(_paths.MaintenanceFile(task.Id)));
        // One run writes exactly one run-log line.
        Assert.Single(new RunLog(_paths).ReadRunLines());

        // Content and write time both change, so the second run should create nothing and update
        // exactly this one file. The rest of the tree is reported as 2 skipped.
        _temp.WriteFile(@"src\a.txt", "alpha, changed", OldTime.AddHours(1));
        var second = await RunAsync(task);

        Assert.Equal(BackupRunStatus.Succeeded, second!.Status);
        Assert.Equal((0, 1), (second.CreatedCount, second.UpdatedCount));
        Assert.Equal(2, second.SkippedCount);
        Assert.Equal("alpha, changed", File.ReadAllText(_temp.Combine("dst", "a.txt")));
    }

    [Fact]
    public async Task NonEmptyDestinationWithoutBaselineNeedsReviewAndOverwritesNothing()
    {
        // The destination already holds a file while the task has no baseline. The run must stop
        // for review, and the newer source content must not replace "old".
        _temp.WriteFile(@"src\a.txt", "new content", OldTime.AddDays(1));
        _temp.WriteFile(@"dst\a.txt", "old", OldTime);
        var task = NewTask();

        var summary = await RunAsync(task);

        Assert.Equal(BackupRunStatus.NeedsReview, summary!.Status);
        Assert.Equal("old", File.ReadAllText(_temp.Combine("dst", "a.txt")));
        Assert.Null(task.BaselineCompletedAt);
        // A run that ends in review writes no maintenance file.
        Assert.False(File.Exists(_paths.MaintenanceFile(task.Id)));
    }

    [Fact]
    public async Task CancelledRunEndsCancelledAndCopiesNothing()
    {
        _temp.WriteFile(@"src\a.txt", "alpha");
        var task = NewTask();

        // The token is cancelled before the run starts, so nothing is copied and no success time
        // is recorded.
        var summary = await RunAsync(task, new CancellationToken(canceled: true));

        Assert.Equal(BackupRunStatus.Cancelled, summary!.Status);
        Assert.True(summary.Cancelled);
        Assert.False(File.Exists(_temp.Combine("dst", "a.txt")));
        Assert.Null(task.LastSuccessfulRunAt);
    }

    [Fact]
    public async Task PreflightBlockedRunEndsBlockedAndIsLogged()
    {
        _temp.WriteFile(@"src\a.txt", "alpha");
        // Using "src" as the destination makes it equal to the source, which preflight blocks. The
        // blocked run still updates LastStatus and is logged.
        var task = NewTask("src");

        var summary = await RunAsync(task);

        Assert.Equal(BackupRunStatus.Blocked, summary!.Status);
        Assert.Equal(BackupRunStatus.Blocked, task.LastStatus);
        Assert.Contains("\"status\":\"Blocked\"", Assert.Single(new RunLog(_paths).ReadRunLines()));
    }

    [Fact]
    public async Task AnotherTasksBackupNestedInTheDestinationIsNotListedAsDestinationOnly()
    {
        _temp.WriteFile(@"src\a.txt", "alpha");
        _temp.WriteFile(@"dst\old.txt", "left over");
        _temp.WriteFile(@"dst\Photos\p.jpg", "photo");
        var task = NewTask();
        // A baseline from a day earlier lets the run proceed even though the destination is not
        // empty.
        task.BaselineCompletedAt = DateTimeOffset.UtcNow.AddDays(-1);
        // A second task's destination lies inside this task's destination. Its Photos folder must
        // be neither listed for maintenance nor touched.
        var nested = new BackupTaskConfig
        {
            Source = new BackupSourceConfig { LocalPath = _temp.Combine("photos-src") },
            Destination = new BackupDestinationConfig { LocalPath = _temp.Combine("dst", "Photos") }
        };

        var summary = await RunAsync(task, default, nested);

        Assert.Equal(BackupRunStatus.Succeeded, summary!.Status);
        var listed = new MaintenanceStore(_paths).Load(task.Id).Items;
        // Only the stray old.txt is listed as destination-only.
        Assert.Equal("old.txt", Assert.Single(listed).RelativePath);
        Assert.True(File.Exists(_temp.Combine("dst", "Photos", "p.jpg")));
    }
}
