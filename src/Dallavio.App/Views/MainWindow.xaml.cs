/*
 * Turns the main window's button clicks into actions on the selected task, reaching the shared
 * AppServices through the MainViewModel that is set as DataContext. Adding and editing go through
 * the modal TaskEditorWindow and maintenance through MaintenanceWindow, after which the view model
 * rebuilds all rows or refreshes one. Changes to the task list are written through SaveTasks,
 * which writes nothing in recovery mode and shows a failure in a warning box instead of throwing.
 * A task that AppServices reports as running is refused for edit and delete, and the close button
 * hides the window until AllowClose is set.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Dallavio.App.Resources;
using Dallavio.App.Services;
using Dallavio.App.ViewModels;
using Dallavio.Core.Domain;

namespace Dallavio.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only passed on to the editor and settings dialogs; this window reads no settings itself.
        /// </summary>
        private readonly UiSettingsStore _settingsStore;

        public MainWindow(UiSettingsStore settingsStore)
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            _settingsStore = settingsStore;
        }

        /// <summary>
        /// Set by the tray's Exit; until then the X button only hides the window to the tray.
        /// </summary>
        public bool AllowClose { get; set; }

        // App.xaml.cs sets the DataContext right after construction, before any button can be
        // clicked.
        private MainViewModel ViewModel => (MainViewModel)DataContext;

        private AppServices AppServices => ViewModel.Services;

        /// <summary>
        /// Null when nothing is selected or the selected item is not a task row; every handler that
        /// needs a task returns early in that case.
        /// </summary>
        private BackupTaskConfig? SelectedTask => (TaskList.SelectedItem as TaskRowViewModel)?.Task;

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the window, its view model and its rows alive,
            // so the window can be shown again later.
            if (!AllowClose)
            {
                e.Cancel = true;
                Hide();
            }

            // The base call raises the Closing event either way, with Cancel already set when the
            // close was refused.
            base.OnClosing(e);
        }

        private void AddTask_Click(object sender, RoutedEventArgs e)
        {
            // A fresh task is not in AppServices.Tasks, which is how the editor knows it is new;
            // it joins the list only if the editor's Save applies.
            OpenEditor(new BackupTaskConfig());
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask is { } task && !RefuseWhileRunning(task))
            {
                OpenEditor(task);
            }
        }

        private void OpenEditor(BackupTaskConfig task)
        {
            // The editor adds, applies and saves the task itself; a true result means something
            // changed.
            if (new TaskEditorWindow(AppServices, _settingsStore, task) { Owner = this }.ShowDialog() == true)
            {
                // Rebuilding every row also picks up a task that the editor has just added to the
                // shared list.
                ViewModel.RefreshTasks();
            }
        }

        private async void RunNow_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask is { } task)
            {
                // RunTaskAsync reports its own failures in StatusText, so awaiting it from this
                // async void handler does not let an exception escape.
                await ViewModel.RunTaskAsync(task, scheduled: false);
            }
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask is { } task)
            {
                // Only the id is passed; whether a run is actually active is left to AppServices.
                AppServices.Stop(task.Id);
            }
        }

        private void Enable_Click(object sender, RoutedEventArgs e)
        {
            SetEnabled(true);
        }

        private void Disable_Click(object sender, RoutedEventArgs e)
        {
            SetEnabled(false);
        }

        private void SetEnabled(bool enabled)
        {
            // Returns early when the task already has the requested state, so a repeated click
            // neither saves nor raises notifications.
            if (SelectedTask is not { } task || task.Enabled == enabled) return;
            task.Enabled = enabled;
            SaveTasks();
            // Only this row raises change notification; the list itself is not rebuilt.
            ViewModel.RefreshRow(task);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // A running task is refused, because the finished run would write it back into the
            // saved list.
            if (SelectedTask is not { } task || RefuseWhileRunning(task)) return;
            // Any answer other than Yes, including closing the box, leaves the task in place.
            if (MessageBox.Show(
                    string.Format(Strings.ConfirmDeleteTask, task.Name),
                    Strings.ConfirmDeleteTaskTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The task leaves the shared list before the save, and the rows are rebuilt afterward
            // because a removed task has no row left to refresh.
            AppServices.Tasks.Remove(task);
            SaveTasks();
            ViewModel.RefreshTasks();
        }

        private void Maintenance_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask is not { } task) return;
            // Adopting a baseline saves the task list, which recovery mode must not do.
            if (AppServices.RecoveryMode)
            {
                ShowMessage(Strings.RecoveryModeMessage);
                return;
            }

            new MaintenanceWindow(AppServices, task) { Owner = this }.ShowDialog();
            // Refreshed after the dialog closes, since the row reads the task's values afresh on
            // every get.
            ViewModel.RefreshRow(task);
        }

        private void OpenSource_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask is { } task)
            {
                // OpenFolder checks that the path exists before anything is started.
                OpenFolder(AppServices.SourcePath(task));
            }
        }

        private void OpenDestination_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask is { } task)
            {
                OpenFolder(AppServices.DestinationPath(task));
            }
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(AppServices.LogsDirectory);
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog saves each choice itself, so nothing follows it here.
            new SettingsWindow(_settingsStore) { Owner = this }.ShowDialog();
        }

        private bool RefuseWhileRunning(BackupTaskConfig task)
        {
            // True means the caller must stop; the user has already been told why.
            if (!AppServices.IsRunning(task.Id)) return false;
            ShowMessage(Strings.RunningEditBlocked);
            return true;
        }

        /// <summary>
        /// In recovery mode the change stays in memory only, so the damaged file is kept as it is.
        /// </summary>
        private void SaveTasks()
        {
            if (AppServices.RecoveryMode) return;
            try
            {
                // A failure is shown and swallowed, so the change stays in memory even though the
                // file was not updated.
                AppServices.SaveTasks();
            }
            catch (Exception ex)
            {
                ShowMessage(string.Format(Strings.TaskCannotBeSaved, ex.Message));
            }
        }

        private static void OpenFolder(string path)
        {
            // A blank or missing path is reported, with the path in the message, before any
            // process is started.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                ShowMessage(string.Format(Strings.FolderUnavailable, path));
                return;
            }

            try
            {
                // Shell execution of a folder path opens it in Explorer.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The exception text follows the folder message on its own line.
                ShowMessage(string.Format(Strings.FolderUnavailable, path) + Environment.NewLine + ex.Message);
            }
        }

        private static void ShowMessage(string text)
        {
            // Shared by every handler so all warnings carry the app title and the warning icon.
            MessageBox.Show(text, Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
