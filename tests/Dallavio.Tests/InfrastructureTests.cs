/*
 * Tests the infrastructure services. TaskStore round-trips the task list through JsonDocumentStore
 * and falls back to its backup copy, BackupQueue allows one operation per task id, and
 * BackupTaskEditService validates an edit before applying it, anchors the schedule and can pick a
 * fallback destination. Stores write under an AppPaths rooted in a per-test temp folder that is
 * disposed with the test.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Preflight;
using Dallavio.Infrastructure.Application;
using Dallavio.Infrastructure.Scheduling;
using Dallavio.Infrastructure.Storage;

namespace Dallavio.Tests;

public sealed class InfrastructureTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly AppPaths _paths;

    public InfrastructureTests()
    {
        _paths = new AppPaths(_temp.Combine("app"));
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void TaskStoreRoundTripsTheTaskList()
    {
        // The task sets an exclusion, a weekly schedule with a day list and a missed-run policy,
        // so each nested value is shown to survive serialization.
        var task = new BackupTaskConfig
        {
            Name = "Docs",
            Exclusions = [new BackupExclusion(ExclusionKind.FolderPath, @"a\b")],
            Schedule = new ScheduleConfig { Mode = ScheduleMode.Weekly, TimeOfDay = new TimeOnly(21, 30), DaysOfWeek = [DayOfWeek.Friday] },
            MissedRunPolicy = MissedRunPolicy.RunOnStartup
        };

        new TaskStore(_paths).Save([task]);

        Assert.Equal(StoreReadStatus.Ok, new TaskStore(_paths).TryLoad(out var loaded));
        var copy = Assert.Single(loaded);
        Assert.Equal((task.Id, "Docs", MissedRunPolicy.RunOnStartup), (copy.Id, copy.Name, copy.MissedRunPolicy));
        Assert.Equal((ScheduleMode.Weekly, new TimeOnly(21, 30), DayOfWeek.Friday), (copy.Schedule.Mode, copy.Schedule.TimeOfDay, Assert.Single(copy.Schedule.DaysOfWeek)));
        Assert.Equal(@"a\b", Assert.Single(copy.Exclusions).Value);
    }

    [Fact]
    public void CorruptTasksFileFallsBackToTheBackupCopyUntilBothAreCorrupt()
    {
        var store = new TaskStore(_paths);
        // Before anything is saved, TryLoad reports Missing rather than an error.
        Assert.Equal(StoreReadStatus.Missing, store.TryLoad(out _));
        store.Save([new BackupTaskConfig { Name = "first" }]);
        // The test expects the second save to leave the first list in the .bak copy, which matches
        // Save's keepBackup path through File.Replace.
        store.Save([new BackupTaskConfig { Name = "second" }]);
        // Only the primary file is corrupted here.
        File.WriteAllText(_paths.TasksFile, "{ not json");

        // The raw document is read separately because TryLoad is expected to report
        // CorruptPrimaryUsedBackup with an empty task list. The backup itself still holds the list
        // named "first".
        var fromBackup = new JsonDocumentStore().Load<TaskListDocument>(_paths.TasksFile);

        Assert.Equal(StoreReadStatus.CorruptPrimaryUsedBackup, store.TryLoad(out var tasks));
        Assert.Empty(tasks);
        Assert.Equal("first", Assert.Single(fromBackup.Data!.Tasks).Name);

        // The backup is now valid JSON but carries a schema version the store rejects, so both
        // copies count as corrupt.
        File.WriteAllText(_paths.TasksFile + ".bak", """{ "schemaVersion": 99, "data": { "tasks": [] } }""");
        Assert.Equal(StoreReadStatus.BothCorrupt, store.TryLoad(out _));
    }

    [Fact]
    public async Task QueueDeclinesASecondOperationForTheSameTaskWhileTheFirstRuns()
    {
        var queue = new BackupQueue();
        var id = Guid.NewGuid();
        var release = new TaskCompletionSource();
        // The first operation stays running until release completes, which keeps this id busy.
        var first = queue.TryRunAsync(id, _ => release.Task, default);

        var ran = false;
        // A second call for the busy id returns false, and its delegate never runs.
        Assert.False(await queue.TryRunAsync(id, _ => { ran = true; return Task.CompletedTask; }, default));
        // A different id is not blocked by the busy one.
        Assert.True(await queue.TryRunAsync(Guid.NewGuid(), _ => Task.CompletedTask, default));
        release.SetResult();
        Assert.True(await first);
        Assert.False(ran);
        // Once the first operation finishes, the same id is accepted again.
        Assert.True(await queue.TryRunAsync(id, _ => Task.CompletedTask, default));
    }

    private static BackupTaskEditRequest Request(string source, string destination) => new()
    {
        Name = "Photos",
        SourcePath = source,
        DestinationPath = destination,
        ScheduleMode = ScheduleMode.Daily,
        TimeOfDay = new TimeOnly(2, 0)
    };

    [Fact]
    public void EditServiceAppliesAValidEditAndAnchorsTheSchedule()
    {
        var task = new BackupTaskConfig();
        var now = DateTimeOffset.UtcNow;

        // No other tasks are passed, and now is passed in so AnchorUtc can be compared exactly.
        var result = BackupTaskEditService.ValidateAndApply(task, Request(@"D:\Photos", @"E:\Backup\Photos"), [], now);

        Assert.True(result.Applied);
        Assert.Equal(("Photos", @"D:\Photos", @"E:\Backup\Photos"), (task.Name, task.Source.LocalPath, task.Destination.LocalPath));
        Assert.Equal(now, task.Schedule.AnchorUtc);
    }

    [Fact]
    public void EditServiceRefusesABlockedEditAndLeavesTheTaskUnchanged()
    {
        var task = new BackupTaskConfig { Name = "Old", Source = new() { LocalPath = @"D:\Old" } };

        // A destination under the source blocks the edit. Name, source and schedule mode, still
        // None, all stay as they were.
        var result = BackupTaskEditService.ValidateAndApply(task, Request(@"D:\Photos", @"D:\Photos\Backup"), [], DateTimeOffset.UtcNow);

        Assert.False(result.Applied);
        Assert.True(result.Report.Has(PreflightCode.DestinationUnderSource));
        Assert.Equal(("Old", @"D:\Old", ScheduleMode.None), (task.Name, task.Source.LocalPath, task.Schedule.Mode));
    }

    [Fact]
    public void EditServiceFallsBackToATaskNamedChildUnderAnotherTasksDestination()
    {
        var other = new BackupTaskConfig
        {
            Name = "Docs",
            Source = new() { LocalPath = @"D:\Docs" },
            Destination = new() { LocalPath = @"E:\Backup" }
        };
        var task = new BackupTaskConfig();

        // The chosen E:\Backup is already another task's destination, so the service is expected
        // to use a child folder named after the task, E:\Backup\Photos, and report that it did so.
        var result = BackupTaskEditService.ValidateAndApply(task, Request(@"D:\Photos", @"E:\Backup"), [other, task], DateTimeOffset.UtcNow);

        Assert.True(result.Applied);
        Assert.True(result.UsedTaskFolderUnderSelectedParent);
        Assert.Equal(@"E:\Backup\Photos", task.Destination.LocalPath);
    }
}
