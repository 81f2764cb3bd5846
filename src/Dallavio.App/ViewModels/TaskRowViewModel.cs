using System.ComponentModel;
using System.Globalization;
using Dallavio.Core.Domain;

namespace Dallavio.App.ViewModels;

/// <summary>
/// One row of the main list. The values are read from the task on every get, so Refresh after a
/// change to the task is enough to update the row.
/// </summary>
public sealed class TaskRowViewModel(BackupTaskConfig task) : INotifyPropertyChanged
{
    private string? _progress;

    public BackupTaskConfig Task { get; } = task;
    public string Name => Task.Name;
    public string Source => Task.Source.LocalPath;
    public string Destination => Task.Destination.LocalPath;
    public bool Enabled => Task.Enabled;

    public string Schedule
    {
        get
        {
            var schedule = Task.Schedule;
            var time = schedule.TimeOfDay?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
            return schedule.Mode switch
            {
                ScheduleMode.Daily => $"{schedule.Mode} {time}",
                ScheduleMode.Weekly => $"{schedule.Mode} {string.Join(" ", schedule.DaysOfWeek.Select(CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName))} {time}",
                _ => schedule.Mode.ToString()
            };
        }
    }

    /// <summary>
    /// While a run is in progress this shows its last progress instead of the last result.
    /// </summary>
    public string LastResult => _progress
        ?? (Task.LastFinishedAt is { } finished
            ? $"{Task.LastStatus} ({finished.ToLocalTime():g})"
            : Task.LastStatus.ToString());

    /// <summary>
    /// Null ends the progress display and shows the last result again.
    /// </summary>
    public void ShowProgress(string? progress)
    {
        _progress = progress;
        Refresh();
    }

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    public event PropertyChangedEventHandler? PropertyChanged;
}
