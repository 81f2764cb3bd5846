using System.Collections.ObjectModel;
using System.ComponentModel;
using Dallavio.App.Resources;
using Dallavio.App.Services;
using Dallavio.Core.Domain;
using Dallavio.Core.Progress;

namespace Dallavio.App.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private string _schedulerBanner = "";
    private string _statusText = "";

    public MainViewModel(AppServices services, UiSettingsStore settingsStore)
    {
        Services = services;
        RecoveryModeMessage = services.RecoveryMode ? Strings.RecoveryModeMessage : "";
        RefreshTasks();
        RefreshSchedulerState();
    }

    public AppServices Services { get; }
    public ObservableCollection<TaskRowViewModel> Tasks { get; } = [];

    /// <summary>
    /// Empty outside recovery mode; the main window hides an empty banner.
    /// </summary>
    public string RecoveryModeMessage { get; }

    public string SchedulerBanner
    {
        get => _schedulerBanner;
        private set => Set(ref _schedulerBanner, value, nameof(SchedulerBanner));
    }

    /// <summary>
    /// The outcome of the last run or the reason it failed.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value, nameof(StatusText));
    }

    public void RefreshSchedulerState()
        => SchedulerBanner = Services.SchedulerPaused ? Strings.SchedulerPausedBanner : "";

    /// <summary>
    /// Rebuilds every row from AppServices.Tasks, after a task was added or removed.
    /// </summary>
    public void RefreshTasks()
    {
        Tasks.Clear();
        foreach (var task in Services.Tasks)
            Tasks.Add(new TaskRowViewModel(task));
    }

    public void RefreshRow(BackupTaskConfig task) => FindRow(task)?.Refresh();

    /// <summary>
    /// Never throws: a failure is shown in StatusText, because the scheduler and the buttons await
    /// this on the dispatcher.
    /// </summary>
    public async Task RunTaskAsync(BackupTaskConfig task, bool scheduled)
    {
        // A run saves the task list, which recovery mode must not do.
        if (Services.RecoveryMode)
        {
            StatusText = Strings.RecoveryModeMessage;
            return;
        }

        // The row is looked up by id at each report, because RefreshTasks may replace the rows
        // during the run.
        FindRow(task)?.ShowProgress(BackupRunStatus.Running.ToString());
        try
        {
            // Created on the dispatcher, so the reports arrive on the UI thread.
            var progress = new Progress<BackupProgress>(p => FindRow(task)?.ShowProgress(Describe(p)));
            var summary = await Services.RunAsync(task, scheduled, progress);
            // Null means the task was already busy and this run did not start.
            if (summary is not null)
            {
                StatusText = string.IsNullOrWhiteSpace(summary.Message)
                    ? $"{task.Name}: {summary.Status}"
                    : $"{task.Name}: {summary.Status} - {summary.Message}";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"{task.Name}: {BackupRunStatus.Failed} - {ex.Message}";
        }
        finally
        {
            FindRow(task)?.ShowProgress(null);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private TaskRowViewModel? FindRow(BackupTaskConfig task) => Tasks.FirstOrDefault(r => r.Task.Id == task.Id);

    private static string Describe(BackupProgress p) => p.TotalFilesKnown is { } total
        ? $"{BackupRunStatus.Running}: {p.Phase} {p.FilesCopied:N0} / {total:N0}"
        : $"{BackupRunStatus.Running}: {p.Phase} {p.FilesScanned:N0}";

    private void Set(ref string field, string value, string name)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
