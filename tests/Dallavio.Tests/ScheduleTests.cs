/*
 * Runs ScheduleCalculator.GetDueTasks on one task at a time in UTC, checking which runs it reports
 * as due. Each task is due daily at 08:00, or weekly on the listed days, and is anchored ten days
 * before the reference Monday at 09:00. Each test varies the last run, the anchor, the enabled
 * flag, the startup policy or the weekdays against that reference time.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Scheduling;

namespace Dallavio.Tests;

public sealed class ScheduleTests
{
    /// <summary>
    /// A Monday an hour after the 08:00 slot; the weekly test relies on it falling on Monday.
    /// </summary>
    private static readonly DateTimeOffset Monday0900 = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    private static BackupTaskConfig Task(ScheduleMode mode, params DayOfWeek[] days) => new()
    {
        Schedule = new ScheduleConfig
        {
            Mode = mode,
            TimeOfDay = new TimeOnly(8, 0),
            DaysOfWeek = [.. days],
            AnchorUtc = Monday0900.AddDays(-10)
        }
    };

    /// <summary>
    /// Wraps the task with an optional last run; null means it has never run.
    /// </summary>
    private static List<DueRun> Due(BackupTaskConfig task, DateTimeOffset now, DateTimeOffset? lastRun = null, bool startup = false)
        => ScheduleCalculator.GetDueTasks([new ScheduledTaskState(task, lastRun)], now, TimeZoneInfo.Utc, startup);

    [Fact]
    public void DailyTaskIsDueAfterItsTimeOnlyOncePerSlot()
    {
        var task = Task(ScheduleMode.Daily);

        // A last run 25 h back (Sunday 08:00) comes before today's slot, so the task is due and is
        // not a catch-up. At 08:30 the slot is already served. At 07:00, with the last run at
        // 13:00 the day before, today's slot has not arrived and yesterday's is already served.
        var due = Assert.Single(Due(task, Monday0900, lastRun: Monday0900.AddHours(-25)));
        Assert.Equal(task.Id, due.TaskId);
        Assert.False(due.IsCatchUp);
        Assert.Empty(Due(task, Monday0900, lastRun: Monday0900.AddMinutes(-30)));
        Assert.Empty(Due(task, Monday0900.AddHours(-2), lastRun: Monday0900.AddHours(-20)));
    }

    [Fact]
    public void SlotBeforeTheAnchorIsNeverDue()
    {
        var task = Task(ScheduleMode.Daily);
        // The anchor at 08:50 falls after today's 08:00 slot, and with no last run nothing is due.
        task.Schedule.AnchorUtc = Monday0900.AddMinutes(-10);

        Assert.Empty(Due(task, Monday0900));
    }

    [Theory]
    [InlineData(true, MissedRunPolicy.RunOnStartup, true)]
    [InlineData(false, MissedRunPolicy.RunOnStartup, false)]
    [InlineData(true, MissedRunPolicy.SkipUntilNextSchedule, false)]
    [InlineData(true, MissedRunPolicy.AskUser, false)]
    public void MissedSlotRunsAtStartupOnlyWhenFlagAndPolicyAgree(bool runOnStartup, MissedRunPolicy policy, bool expected)
    {
        var task = Task(ScheduleMode.Daily);
        task.Schedule.RunOnAppStartup = runOnStartup;
        task.MissedRunPolicy = policy;

        // With no last run and startup set, today's missed slot is a catch-up that runs only with
        // both the flag and RunOnStartup. Assert.All passes trivially on the empty rows.
        var due = Due(task, Monday0900, startup: true);

        Assert.Equal(expected, due.Count == 1);
        Assert.All(due, run => Assert.True(run.IsCatchUp));
    }

    [Fact]
    public void DisabledTaskIsNeverDue()
    {
        var task = Task(ScheduleMode.Daily);
        task.Enabled = false;

        Assert.Empty(Due(task, Monday0900));
    }

    [Fact]
    public void WeeklyTaskIsDueOnlyOnAListedDay()
    {
        var mondays = Task(ScheduleMode.Weekly, DayOfWeek.Monday);
        var tuesdays = Task(ScheduleMode.Weekly, DayOfWeek.Tuesday);
        // A last run on Saturday precedes Monday's slot, so only the Monday task is due.
        var lastRun = Monday0900.AddDays(-2);

        Assert.Single(Due(mondays, Monday0900, lastRun));
        Assert.Empty(Due(tuesdays, Monday0900, lastRun));
    }
}
