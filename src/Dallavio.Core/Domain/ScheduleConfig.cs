/*
 * Schedule settings: a mode (None by default), an optional time of day, a list of weekdays, a
 * run-on-startup flag and an optional UTC anchor.
 */
namespace Dallavio.Core.Domain;

public sealed class ScheduleConfig
{
    public ScheduleMode Mode { get; set; } = ScheduleMode.None;

    public TimeOnly? TimeOfDay { get; set; }

    public List<DayOfWeek> DaysOfWeek { get; set; } = new();

    public bool RunOnAppStartup { get; set; }

    public DateTimeOffset? AnchorUtc { get; set; }
}
