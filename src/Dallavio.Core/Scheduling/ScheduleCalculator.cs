/*
 * Works out which backup tasks are due. GetMostRecentOccurrenceUtc walks back from today in the
 * given time zone to the latest scheduled slot at or before now. IsDue compares that slot with the
 * last run. GetDueTasks applies this to each enabled task, using the later of its last run and its
 * schedule anchor as the baseline, and marks runs found on the startup pass as catch-up.
 */
using Dallavio.Core.Domain;

namespace Dallavio.Core.Scheduling;

public sealed record DueRun(Guid TaskId, bool IsCatchUp);

public sealed record ScheduledTaskState(BackupTaskConfig Task, DateTimeOffset? LastRunUtc);

public static class ScheduleCalculator
{
    public static DateTimeOffset? GetMostRecentOccurrenceUtc(ScheduleConfig schedule, DateTimeOffset nowUtc, TimeZoneInfo timeZone)
    {
        if (schedule.Mode == ScheduleMode.None || schedule.TimeOfDay is null)
        {
            return null;
        }

        var timeOfDay = schedule.TimeOfDay.Value;
        var nowLocal = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        var today = DateOnly.FromDateTime(nowLocal.DateTime);

        // Checks up to nine days, today included. Example: weekly on Monday at 09:00, checked
        // Monday at 08:00, skips today's later slot and finds the previous Monday at offset 7. A
        // weekly schedule with no days set returns null.
        for (var offset = 0; offset <= 8; offset++)
        {
            var candidateDate = today.AddDays(-offset);
            if (!OccursOn(schedule, candidateDate))
            {
                continue;
            }

            var candidate = ToLocalOffset(candidateDate, timeOfDay, timeZone);
            // A slot later today than the current time is skipped, so the loop moves on to earlier
            // days.
            if (candidate <= nowLocal)
            {
                return candidate.ToUniversalTime();
            }
        }

        return null;
    }

    public static bool IsDue(
        ScheduleConfig schedule,
        DateTimeOffset? lastRunUtc,
        DateTimeOffset nowUtc,
        TimeZoneInfo timeZone)
    {
        var mostRecent = GetMostRecentOccurrenceUtc(schedule, nowUtc, timeZone);
        if (mostRecent is null)
        {
            return false;
        }

        // A task that has never run is due as soon as any slot has passed.
        if (lastRunUtc is null)
        {
            return true;
        }

        // A run exactly at the slot counts as covering it.
        return lastRunUtc < mostRecent;
    }

    /// <summary>
    /// Due runs in the order of the states. A slot before the schedule's anchor is never due; on the
    /// startup pass a due slot was missed while the program was closed, so it runs only where the
    /// task's flag and missed-run policy agree.
    /// </summary>
    public static List<DueRun> GetDueTasks(
        IEnumerable<ScheduledTaskState> states,
        DateTimeOffset nowUtc,
        TimeZoneInfo timeZone,
        bool isAppStartup)
    {
        var due = new List<DueRun>();
        foreach (var state in states)
        {
            var task = state.Task;
            if (!task.Enabled)
            {
                continue;
            }

            // With neither a last run nor an anchor this stays null, so any past slot is due.
            var lastRun = LaterOf(state.LastRunUtc, task.Schedule.AnchorUtc);
            if (!IsDue(task.Schedule, lastRun, nowUtc, timeZone))
            {
                continue;
            }

            if (!isAppStartup)
            {
                due.Add(new DueRun(task.Id, IsCatchUp: false));
            }
            else if (ShouldRunMissedAtStartup(task))
            {
                due.Add(new DueRun(task.Id, IsCatchUp: true));
            }
        }

        return due;
    }

    private static DateTimeOffset? LaterOf(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null)
        {
            return right;
        }

        if (right is null)
        {
            return left;
        }

        return left >= right ? left : right;
    }

    private static bool ShouldRunMissedAtStartup(BackupTaskConfig task)
    {
        return task.Schedule.RunOnAppStartup && task.MissedRunPolicy == MissedRunPolicy.RunOnStartup;
    }

    private static bool OccursOn(ScheduleConfig schedule, DateOnly day)
    {
        // Any mode other than Daily or Weekly has no slots, so it is never due.
        return schedule.Mode switch
        {
            ScheduleMode.Daily => true,
            ScheduleMode.Weekly => schedule.DaysOfWeek.Contains(day.DayOfWeek),
            _ => false,
        };
    }

    private static DateTimeOffset ToLocalOffset(DateOnly day, TimeOnly timeOfDay, TimeZoneInfo timeZone)
    {
        // Seconds are dropped. The zone's offset for that local date and time fixes the instant,
        // so daylight-saving changes are applied date by date.
        var local = new DateTime(day.Year, day.Month, day.Day, timeOfDay.Hour, timeOfDay.Minute, 0, DateTimeKind.Unspecified);
        var offset = timeZone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }
}
