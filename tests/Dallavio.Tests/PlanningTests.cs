/*
 * Exercises the exclusion matcher, the change-plan builder and the safety gate on hand-built
 * inputs instead of real scans. Exclusion tests pair one rule with one relative path. Builder
 * tests feed ScannedItem lists for source and destination, then read each plan item's kind and the
 * plan's totals. Gate tests build a BackupChangePlan directly and check the outcome together with
 * the three allow flags. Helpers at the end wrap item lists in scans marked Complete and make file
 * items with a size and UTC write time.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Exclusions;
using Dallavio.Core.Planning;
using Dallavio.Core.Safety;
using Dallavio.Core.Scanning;

namespace Dallavio.Tests;

public class PlanningTests
{
    /// <summary>
    /// Fixed UTC instant that every item time is built from, so destination times can be shifted by
    /// exact seconds to probe the timestamp tolerance.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Row order is rule kind, rule value, path, whether the path is a directory, and the expected
    /// result. The rows show that slashes and backslashes are interchangeable and case is ignored.
    /// A FilePath rule skips directories. A FolderPath rule covers the folder and its contents, but
    /// only from the root and not a longer name like "builds". A folder name matches a whole
    /// segment at any depth. A pattern without a separator matches only top-level names, and '*'
    /// does not reach across a backslash.
    /// </summary>
    [Theory]
    [InlineData(ExclusionKind.FilePath, "Docs/notes.txt", @"Docs\notes.txt", false, true)]
    [InlineData(ExclusionKind.FilePath, @"Docs\notes.txt", @"docs\NOTES.TXT", false, true)]
    [InlineData(ExclusionKind.FilePath, @"Docs\notes.txt", @"Docs\notes.txt", true, false)]
    [InlineData(ExclusionKind.FolderPath, "build", "build", true, true)]
    [InlineData(ExclusionKind.FolderPath, @"build\", @"Build\out\a.dll", false, true)]
    [InlineData(ExclusionKind.FolderPath, "build", "builds", true, false)]
    [InlineData(ExclusionKind.FolderPath, "build", @"src\build\a.dll", false, false)]
    [InlineData(ExclusionKind.FolderNameAnyDepth, "Library", @"Game\library\cache.bin", false, true)]
    [InlineData(ExclusionKind.FolderNameAnyDepth, "Library", @"Game\Libraries\cache.bin", false, false)]
    [InlineData(ExclusionKind.Pattern, "*.tmp", "a.TMP", false, true)]
    [InlineData(ExclusionKind.Pattern, "*.tmp", @"sub\a.tmp", false, false)]
    [InlineData(ExclusionKind.Pattern, "*.tmp", "a.tmpx", false, false)]
    [InlineData(ExclusionKind.Pattern, "sub/?.tmp", @"sub\a.tmp", false, true)]
    public void ExclusionMatcher_MatchesEachKind(ExclusionKind kind, string value, string path, bool isDirectory, bool excluded)
    {
        // One rule per matcher keeps each row about a single kind.
        var matcher = new ExclusionMatcher([new BackupExclusion(kind, value)]);

        Assert.Equal(excluded, matcher.IsExcluded(path, isDirectory));
    }

    [Fact]
    public void ExclusionMatcher_IgnoresDisabledAndBlankEntries()
    {
        // A disabled entry and a whitespace-only value are both dropped, so the matcher ends up
        // empty and matches nothing.
        var matcher = new ExclusionMatcher(
        [
            new BackupExclusion(ExclusionKind.FolderPath, "build", enabled: false),
            new BackupExclusion(ExclusionKind.Pattern, "  "),
        ]);

        Assert.True(matcher.IsEmpty);
        Assert.False(matcher.IsExcluded(@"build\a.dll", false));
        Assert.False(matcher.IsExcluded("x", false));
    }

    [Fact]
    public void Build_ClassifiesCreateUpdateUnchangedDestinationOnlyAndExcluded()
    {
        // Trace against the destination below: new.txt is absent there, so it is a Create.
        // resized.txt is 11 bytes against 10, so it is an Update. older.txt has a destination copy
        // 10 s newer, so it is an Update flagged DestinationNewer. edited.txt has a copy 3 s
        // older, so it is an Update. Same.txt pairs with same.TXT despite case and a 1.5 s gap, so
        // it is SkipUnchanged. a.jpg is a Create even though its Photos folder already exists.
        var source = new[]
        {
            FileItem("new.txt", 10, T0),
            FileItem("resized.txt", 11, T0),
            FileItem("older.txt", 10, T0),
            FileItem("edited.txt", 10, T0),
            FileItem("Same.txt", 10, T0),
            FileItem(@"Photos\a.jpg", 7, T0),
            FolderItem("Empty"),
        };
        var destination = new[]
        {
            FileItem("resized.txt", 10, T0),
            FileItem("older.txt", 10, T0.AddSeconds(10)),
            FileItem("edited.txt", 10, T0.AddSeconds(-3)),
            FileItem("same.TXT", 10, T0.AddSeconds(1.5)),
            FolderItem("Photos"),
            FolderItem("Empty"),
            FileItem("gone.txt", 4, T0),
            FolderItem("build"),
            FileItem(@"build\out.dll", 5, T0),
        };

        // The exclusion only touches destination-side build entries here, turning them into
        // ExcludedByCurrentRules instead of DestinationOnly.
        var plan = Build(source, destination, new BackupExclusion(ExclusionKind.FolderPath, "build"));

        // Keys use the source spelling, so the unchanged file is looked up as "Same.txt".
        var kinds = plan.Items.ToDictionary(i => i.RelativePath, i => i.Kind);
        Assert.Equal(BackupChangeKind.Create, kinds["new.txt"]);
        Assert.Equal(BackupChangeKind.Create, kinds[@"Photos\a.jpg"]);
        Assert.Equal(BackupChangeKind.Update, kinds["resized.txt"]);
        Assert.Equal(BackupChangeKind.Update, kinds["older.txt"]);
        Assert.Equal(BackupChangeKind.Update, kinds["edited.txt"]);
        Assert.Equal(BackupChangeKind.SkipUnchanged, kinds["Same.txt"]);
        Assert.Equal(BackupChangeKind.SkipUnchanged, kinds["Empty"]);
        Assert.Equal(BackupChangeKind.DestinationOnly, kinds["gone.txt"]);
        Assert.Equal(BackupChangeKind.ExcludedByCurrentRules, kinds["build"]);
        Assert.Equal(BackupChangeKind.ExcludedByCurrentRules, kinds[@"build\out.dll"]);
        // Ten items and no entry for the destination Photos folder, which holds a source file.
        Assert.Equal(10, plan.Items.Count);
        Assert.Equal(new[] { "older.txt" }, plan.Items.Where(i => i.DestinationNewer).Select(i => i.RelativePath));
        // Byte totals use source sizes: creates 10 + 7 = 17 and updates 11 + 10 + 10 = 31. The two
        // skips are Same.txt and the Empty folder. Destination-only is gone.txt at 4 bytes. The
        // two excluded items are the build folder and its dll.
        Assert.Equal((2, 17L, 3, 31L, 1, 2, 1, 4L, 2), (plan.CreateCount, plan.CreateBytes, plan.UpdateCount, plan.UpdateBytes,
            plan.DestinationNewerCount, plan.SkipUnchangedCount, plan.DestinationOnlyCount, plan.DestinationOnlyBytes, plan.ExcludedCount));
        Assert.False(plan.HasDestinationKeyCollision);
        Assert.True(plan.SourceScanComplete);
    }

    [Fact]
    public void Build_FlagsCaseOnlyKeyCollisionOnEitherSide()
    {
        // Names that differ only by case collide. On the destination side that sets the flag; on
        // the source side it also puts one of the pair under review while the other is still
        // created.
        var destinationCollision = Build([FileItem("a.txt", 1, T0)], [FileItem("Doc.txt", 1, T0), FileItem("doc.txt", 2, T0)]);
        var sourceCollision = Build([FileItem("A.txt", 1, T0), FileItem("a.txt", 1, T0)], []);

        Assert.True(destinationCollision.HasDestinationKeyCollision);
        Assert.True(sourceCollision.HasDestinationKeyCollision);
        Assert.Equal(1, sourceCollision.NeedsReviewCount);
        Assert.Equal(1, sourceCollision.CreateCount);
    }

    [Fact]
    public void Build_SkippedSourceItemsKeepTheirDestinationCopiesOutOfDestinationOnly()
    {
        // Skipped source items still claim their paths. The placeholder file becomes a single
        // Error item carrying the scan note as detail. The skipped reparse-point folder produces
        // no item at all, yet it keeps both the destination Link folder and Link\x.txt out of
        // DestinationOnly.
        var source = new SourceScanResult
        {
            Status = ScanStatus.Incomplete,
            Items =
            [
                new ScannedItem { RelativePath = "big.vhd", Kind = MaintenanceItemKind.File, Skipped = true, Note = SourceScanner.CloudPlaceholderSkippedNote },
                new ScannedItem { RelativePath = "Link", Kind = MaintenanceItemKind.Folder, Skipped = true, Note = "ReparsePointSkipped" },
            ],
        };
        var destination = new DestinationScanResult
        {
            Status = ScanStatus.Complete,
            Items = [FileItem("big.vhd", 100, T0), FolderItem("Link"), FileItem(@"Link\x.txt", 1, T0)],
        };

        var plan = new ChangePlanBuilder(ChangeDetectionOptions.Default, new ExclusionMatcher([])).Build(source, destination);

        var item = Assert.Single(plan.Items);
        Assert.Equal(("big.vhd", BackupChangeKind.Error, SourceScanner.CloudPlaceholderSkippedNote), (item.RelativePath, item.Kind, item.Detail));
        Assert.Equal(1, plan.ErrorCount);
        Assert.Equal(0, plan.DestinationOnlyCount);
        // The Incomplete source status carries through to the plan.
        Assert.False(plan.SourceScanComplete);
    }

    [Fact]
    public void SafetyGate_CollisionBlocksEverythingAndStops()
    {
        // A collision blocks even creates. Only one reason is reported although the scan is also
        // incomplete, so the collision check ends evaluation.
        var decision = SafetyGate.Evaluate(new SafetyGateInput
        {
            Plan = new BackupChangePlan { HasDestinationKeyCollision = true },
            SourceScanComplete = false,
        });

        Assert.Equal(SafetyGateOutcome.Blocked, decision.Outcome);
        Assert.False(decision.AllowCreates || decision.AllowOverwrites || decision.AllowMaintenanceRefresh);
        Assert.Single(decision.Reasons);
    }

    /// <summary>
    /// Row order is scan complete, destination non-empty without baseline, expected
    /// AllowOverwrites, expected AllowMaintenanceRefresh. An incomplete scan holds only
    /// maintenance, an unadopted destination holds both, and creates stay allowed in every row.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true)]
    [InlineData(false, false, true, false)]
    [InlineData(true, true, false, false)]
    public void SafetyGate_IncompleteScanAndUnadoptedDestinationNeedReview(
        bool scanComplete, bool nonEmptyWithoutBaseline, bool overwrites, bool maintenance)
    {
        var decision = SafetyGate.Evaluate(new SafetyGateInput
        {
            Plan = new BackupChangePlan(),
            SourceScanComplete = scanComplete,
            DestinationNonEmptyWithoutBaseline = nonEmptyWithoutBaseline,
        });

        // Allowed is expected only when neither overwrites nor maintenance is held.
        var expected = overwrites && maintenance ? SafetyGateOutcome.Allowed : SafetyGateOutcome.NeedsReview;
        Assert.Equal((expected, true, overwrites, maintenance),
            (decision.Outcome, decision.AllowCreates, decision.AllowOverwrites, decision.AllowMaintenanceRefresh));
    }

    /// <summary>
    /// Row order is update count, update bytes, last successful file count, expected hold. With a
    /// baseline of 1000, 300 updates are held and 299 are not; with 100, 50 are held and 49 are
    /// not. Without a baseline, 300 updates pass, yet a single update of 1 GiB is held on bytes
    /// alone.
    /// </summary>
    [Theory]
    [InlineData(300, 0L, 1000L, true)]
    [InlineData(299, 0L, 1000L, false)]
    [InlineData(49, 0L, 100L, false)]
    [InlineData(50, 0L, 100L, true)]
    [InlineData(300, 0L, null, false)]
    [InlineData(1, 1L << 30, null, true)]
    public void SafetyGate_HoldsOverwritesOnMassUpdate(long updates, long updateBytes, long? lastFiles, bool held)
    {
        var decision = Evaluate(new BackupChangePlan { UpdateCount = updates, UpdateBytes = updateBytes }, lastFiles);

        AssertHeld(decision, held, overwritesHeld: held, maintenanceHeld: false);
    }

    /// <summary>
    /// 10 newer out of 100 updates is held, while 9 of 10 and 10 of 101 are not. Only the held row
    /// reaches both a count of 10 and a tenth of the updates.
    /// </summary>
    [Theory]
    [InlineData(10, 100, true)]
    [InlineData(9, 10, false)]
    [InlineData(10, 101, false)]
    public void SafetyGate_HoldsOverwritesWhenDestinationIsNewer(long newer, long updates, bool held)
    {
        var decision = Evaluate(new BackupChangePlan { UpdateCount = updates, DestinationNewerCount = newer }, lastFiles: null);

        AssertHeld(decision, held, overwritesHeld: held, maintenanceHeld: false);
    }

    /// <summary>
    /// Destination-only counts use the same count-and-baseline boundaries as updates, but hold
    /// maintenance refresh instead of overwrites.
    /// </summary>
    [Theory]
    [InlineData(300, 1000L, true)]
    [InlineData(299, 1000L, false)]
    [InlineData(49, 100L, false)]
    [InlineData(300, null, false)]
    public void SafetyGate_HoldsMaintenanceOnMassDestinationOnly(long destinationOnly, long? lastFiles, bool held)
    {
        var decision = Evaluate(new BackupChangePlan { DestinationOnlyCount = destinationOnly }, lastFiles);

        AssertHeld(decision, held, overwritesHeld: false, maintenanceHeld: held);
    }

    [Fact]
    public void SafetyGate_MassChecksOffWhenGuardDisabled()
    {
        // Every figure is far past the boundaries above, yet nothing is held once the guard is
        // off.
        var decision = SafetyGate.Evaluate(new SafetyGateInput
        {
            Plan = new BackupChangePlan { UpdateCount = 1000, UpdateBytes = 1L << 40, DestinationNewerCount = 1000, DestinationOnlyCount = 1000 },
            LastSuccessfulFileCount = 1000,
            Policy = new BackupSafetyPolicy { EnableMassChangeGuard = false },
        });

        Assert.Equal(SafetyGateOutcome.Allowed, decision.Outcome);
        Assert.True(decision.AllowOverwrites && decision.AllowMaintenanceRefresh);
    }

    /// <summary>
    /// Leaves the remaining input members at their defaults, which the Allowed rows show hold
    /// nothing on their own.
    /// </summary>
    private static SafetyGateDecision Evaluate(BackupChangePlan plan, long? lastFiles)
        => SafetyGate.Evaluate(new SafetyGateInput { Plan = plan, LastSuccessfulFileCount = lastFiles });

    /// <summary>
    /// Creates are expected to survive every mass-change hold.
    /// </summary>
    private static void AssertHeld(SafetyGateDecision decision, bool held, bool overwritesHeld, bool maintenanceHeld)
    {
        Assert.Equal(held ? SafetyGateOutcome.NeedsReview : SafetyGateOutcome.Allowed, decision.Outcome);
        Assert.True(decision.AllowCreates);
        Assert.Equal(!overwritesHeld, decision.AllowOverwrites);
        Assert.Equal(!maintenanceHeld, decision.AllowMaintenanceRefresh);
    }

    /// <summary>
    /// Marks both scans Complete so only the items and exclusions drive the plan.
    /// </summary>
    private static BackupChangePlan Build(IEnumerable<ScannedItem> source, IEnumerable<ScannedItem> destination, params BackupExclusion[] exclusions)
        => new ChangePlanBuilder(ChangeDetectionOptions.Default, new ExclusionMatcher(exclusions)).Build(
            new SourceScanResult { Status = ScanStatus.Complete, Items = [.. source] },
            new DestinationScanResult { Status = ScanStatus.Complete, Items = [.. destination] });

    private static ScannedItem FileItem(string path, long size, DateTimeOffset lastWrite)
        => new() { RelativePath = path, Kind = MaintenanceItemKind.File, SizeBytes = size, LastWriteTimeUtc = lastWrite };

    private static ScannedItem FolderItem(string path)
        => new() { RelativePath = path, Kind = MaintenanceItemKind.Folder };
}
