/*
 * Dialog that adds or edits one backup task. The constructor copies the task's values into the
 * controls and its exclusions into new objects in an ObservableCollection, so the form works on
 * copies. Browse and exclusion buttons change only the form: exclusion paths are stored relative
 * to the source folder, and an exclusion with the same kind and value, ignoring case, is skipped.
 * Save_Click parses the time, builds a BackupTaskEditRequest and passes it to
 * BackupTaskEditService.ValidateAndApply; only when that applies is a new task added to
 * AppServices.Tasks and the list saved outside recovery mode, and DialogResult true tells the main
 * window to rebuild its rows. Browse folders are remembered in the UI settings, with save errors
 * ignored.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dallavio.App.Resources;
using Dallavio.App.Services;
using Dallavio.Core.Domain;
using Dallavio.Core.Exclusions;
using Dallavio.Infrastructure.Application;
using Microsoft.Win32;

namespace Dallavio.App.Views
{
    /// <summary>
    /// Adds or edits one task. The form works on copies; the task itself changes only when
    /// BackupTaskEditService applies the edit on Save.
    /// </summary>
    public partial class TaskEditorWindow : Window
    {
        private readonly AppServices _services;
        private readonly UiSettingsStore _settingsStore;
        /// <summary>
        /// The task object itself, changed on Save by ValidateAndApply.
        /// </summary>
        private readonly BackupTaskConfig _task;
        /// <summary>
        /// Decided once at construction; a new task skips the running check on Save and joins the
        /// shared list only after a successful apply.
        /// </summary>
        private readonly bool _isNew;
        /// <summary>
        /// Holds copies made from the task's exclusions, so adding or removing here leaves the
        /// task's list as it is until Save.
        /// </summary>
        private readonly ObservableCollection<BackupExclusion> _exclusions;

        /// <summary>
        /// A task not yet in AppServices.Tasks is a new one and is added only when Save applies.
        /// </summary>
        public TaskEditorWindow(AppServices services, UiSettingsStore settingsStore, BackupTaskConfig task)
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            _services = services;
            _settingsStore = settingsStore;
            _task = task;
            // A task not found in the shared list, such as the fresh one from the main window's
            // Add task, counts as new.
            _isNew = !services.Tasks.Contains(task);

            NameBox.Text = task.Name;
            SourceBox.Text = task.Source.LocalPath;
            DestinationBox.Text = task.Destination.LocalPath;
            // Only the local folder works; the other destination types are listed but cannot be
            // picked.
            foreach (var type in Enum.GetValues<BackupDestinationType>())
            {
                // Each item's Tag holds its enum value, which Save casts back when building the
                // request.
                DestinationTypeBox.Items.Add(new ComboBoxItem
                {
                    Tag = type,
                    Content = type == BackupDestinationType.LocalFolder
                        ? Strings.DestinationLocalFolder
                        : $"{type} - {Strings.ComingSoon}",
                    IsEnabled = type == BackupDestinationType.LocalFolder
                });
            }

            DestinationTypeBox.SelectedIndex = 0;
            ScheduleModeBox.ItemsSource = Enum.GetValues<ScheduleMode>();
            ScheduleModeBox.SelectedItem = task.Schedule.Mode;
            // Monday first, Sunday last.
            foreach (var day in Enumerable.Range(1, 7).Select(i => (DayOfWeek)(i % 7)))
            {
                // i from 1 to 7 taken modulo 7 gives 1 to 6 and then 0, the DayOfWeek values
                // Monday to Saturday and then Sunday; each box's Tag keeps its day for Save to
                // collect.
                DaysPanel.Children.Add(new CheckBox
                {
                    Tag = day,
                    Margin = new Thickness(0, 0, 10, 0),
                    Content = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(day),
                    IsChecked = task.Schedule.DaysOfWeek.Contains(day)
                });
            }

            // Invariant HH:mm gives 24-hour text such as 07:30, which Save parses back; a task
            // without a time gives an empty box.
            TimeBox.Text = task.Schedule.TimeOfDay?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
            MissedRunPolicyBox.ItemsSource = Enum.GetValues<MissedRunPolicy>();
            MissedRunPolicyBox.SelectedItem = task.MissedRunPolicy;
            RunOnAppStartupBox.IsChecked = task.Schedule.RunOnAppStartup;

            // Each exclusion is rebuilt from its kind, value and enabled flag, so the form's
            // objects are separate from the task's.
            _exclusions = new(task.Exclusions.Select(e => new BackupExclusion(e.Kind, e.Value, e.Enabled)));
            // Subscribed before the list is bound so the empty-list hint follows every add, remove
            // and clear; the call below sets it for the initial contents.
            _exclusions.CollectionChanged += (_, _) => RefreshExclusionHint();
            ExclusionList.ItemsSource = _exclusions;
            RefreshExclusionHint();
        }

        private void BrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var settings = _settingsStore.Load();
            // A cancelled pick returns here with the box and the settings unchanged; a remembered
            // folder that no longer exists is ignored by PickFolder.
            if (PickFolder(settings.LastSourceBrowseFolder, null) is not { } folder) return;
            SourceBox.Text = folder;
            settings.LastSourceBrowseFolder = folder;
            // The settings were loaded fresh for this click and go back with only this field
            // changed.
            SaveSettings(settings);
        }

        private void BrowseDestination_Click(object sender, RoutedEventArgs e)
        {
            var settings = _settingsStore.Load();
            if (PickFolder(settings.LastDestinationBrowseFolder, null) is not { } folder) return;
            DestinationBox.Text = folder;
            settings.LastDestinationBrowseFolder = folder;
            SaveSettings(settings);
        }

        private void ScheduleMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A missing selection counts as no schedule.
            var mode = ScheduleModeBox.SelectedItem as ScheduleMode? ?? ScheduleMode.None;
            // Days matter only for Weekly, while a time is needed by every mode but None.
            DaysPanel.IsEnabled = mode == ScheduleMode.Weekly;
            TimeBox.IsEnabled = mode != ScheduleMode.None;
        }

        private void FileExclusion_Click(object sender, RoutedEventArgs e)
        {
            // Exclusions need an existing source folder, because their paths are stored relative
            // to it.
            if (RequireSource() is not { } source) return;
            var dialog = new OpenFileDialog { InitialDirectory = source };
            if (dialog.ShowDialog(this) == true)
            {
                // A file outside the source is refused with a message; one inside is stored as its
                // relative path.
                AddInsideSource(source, dialog.FileName, ExclusionKind.FilePath);
            }
        }

        private void FolderExclusion_Click(object sender, RoutedEventArgs e)
        {
            if (RequireSource() is { } source && PickFolder(source, null) is { } folder)
            {
                AddInsideSource(source, folder, ExclusionKind.FolderPath);
            }
        }

        private void FolderNameExclusion_Click(object sender, RoutedEventArgs e)
        {
            // Cancel gives null and blank text gives length 0, so neither adds an exclusion; Ask
            // has already trimmed the name.
            if (ValuePromptWindow.Ask(this, Strings.ValuePrompt) is { Length: > 0 } name)
            {
                AddExclusion(new BackupExclusion(ExclusionKind.FolderNameAnyDepth, name));
            }
        }

        private void AddUnityPreset_Click(object sender, RoutedEventArgs e)
        {
            if (RequireSource() is not { } source
                || PickFolder(source, Strings.UnityProjectPickerDescription) is not { } folder)
            {
                return;
            }

            // A folder counts as a Unity project only when both an Assets and a ProjectSettings
            // subfolder exist.
            if (!Directory.Exists(Path.Combine(folder, "Assets"))
                || !Directory.Exists(Path.Combine(folder, "ProjectSettings")))
            {
                ShowMessage(Strings.InvalidUnityProjectFolder);
                return;
            }

            // The source folder itself is a valid project root, with no relative path.
            var atRoot = SamePath(source, folder);
            // relative stays null at the root and is passed to the preset as null.
            var relative = atRoot ? null : RelativeInside(source, folder);
            if (!atRoot && relative is null)
            {
                ShowMessage(Strings.ExclusionMustBeInsideSource);
                return;
            }

            try
            {
                // Each preset exclusion goes through AddExclusion, so those already in the list
                // are skipped.
                foreach (var exclusion in UnityPreset.CreateExclusions(relative))
                    AddExclusion(exclusion);
            }
            catch (ArgumentException ex)
            {
                ShowMessage(ex.Message);
            }
        }

        private void RemoveSelectedExclusion_Click(object sender, RoutedEventArgs e)
        {
            // ToList copies the selection first, because removing items changes SelectedItems
            // while the loop would be reading it.
            foreach (var exclusion in ExclusionList.SelectedItems.Cast<BackupExclusion>().ToList())
                _exclusions.Remove(exclusion);
        }

        private void RemoveAllExclusions_Click(object sender, RoutedEventArgs e)
        {
            _exclusions.Clear();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A run may have started while the dialog was open.
            if (!_isNew && _services.IsRunning(_task.Id))
            {
                // A new task cannot be running yet, so only an existing one is checked.
                ShowMessage(Strings.RunningEditBlocked);
                return;
            }

            var mode = ScheduleModeBox.SelectedItem as ScheduleMode? ?? ScheduleMode.None;
            // time stays null only when the mode is None and the box is blank.
            TimeOnly? time = null;
            var timeText = TimeBox.Text.Trim();
            // A blank time is allowed only without a schedule.
            if (mode != ScheduleMode.None || timeText.Length > 0)
            {
                // "7:30" matches H:mm and "07:30" matches HH:mm, both giving 07:30; text such as
                // "7.30" or "25:00" fails and nothing is applied.
                if (!TimeOnly.TryParseExact(timeText, ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    ShowMessage(Strings.InvalidTimeOfDay);
                    return;
                }

                time = parsed;
            }

            // The name, source and destination go in as the raw box text; checking them is left to
            // ValidateAndApply.
            var request = new BackupTaskEditRequest
            {
                Name = NameBox.Text,
                SourcePath = SourceBox.Text,
                DestinationType = (BackupDestinationType)((ComboBoxItem)DestinationTypeBox.SelectedItem).Tag,
                DestinationPath = DestinationBox.Text,
                ScheduleMode = mode,
                TimeOfDay = time,
                DaysOfWeek = DaysPanel.Children.OfType<CheckBox>()
                    .Where(c => c.IsChecked == true)
                    .Select(c => (DayOfWeek)c.Tag)
                    .ToList(),
                RunOnAppStartup = RunOnAppStartupBox.IsChecked == true,
                MissedRunPolicy = MissedRunPolicyBox.SelectedItem as MissedRunPolicy? ?? MissedRunPolicy.AskUser,
                Exclusions = _exclusions.ToList()
            };

            var result = BackupTaskEditService.ValidateAndApply(_task, request, _services.Tasks, DateTimeOffset.UtcNow);
            // On refusal the report's issues are joined one per line into the message and the
            // dialog stays open for corrections.
            if (!result.Applied)
            {
                ShowMessage(string.Format(
                    Strings.TaskCannotBeSaved,
                    string.Join(Environment.NewLine, result.Report.Issues.Select(i => i.Message))));
                return;
            }

            if (_isNew)
            {
                // A new task joins the shared list only after a successful apply, so a rejected
                // new task never appears in it.
                _services.Tasks.Add(_task);
            }

            // In recovery mode the edit stays in memory only, so the damaged file is kept as it is.
            if (!_services.RecoveryMode)
            {
                // A failed save is reported, but the dialog still closes with true, so the main
                // window shows the edit held in memory.
                try
                {
                    _services.SaveTasks();
                }
                catch (Exception ex)
                {
                    ShowMessage(string.Format(Strings.TaskCannotBeSaved, ex.Message));
                }
            }

            if (result.UsedTaskFolderUnderSelectedParent)
            {
                // Shown when the service placed the backup in a task folder under the chosen
                // parent, with the final path after a blank line.
                ShowMessage(Strings.BackupFolderHint + Environment.NewLine + Environment.NewLine + result.AppliedDestinationPath);
            }

            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // main window.
            DialogResult = true;
        }

        private string? RequireSource()
        {
            var source = SourceBox.Text.Trim();
            // The full path is returned so that RelativeInside and SamePath compare absolute
            // paths.
            if (source.Length > 0 && Directory.Exists(source)) return Path.GetFullPath(source);
            ShowMessage(Strings.SourceFolderRequiredForExclusion);
            return null;
        }

        private void AddInsideSource(string source, string picked, ExclusionKind kind)
        {
            if (RelativeInside(source, picked) is { } relative)
                AddExclusion(new BackupExclusion(kind, relative));
            else
                ShowMessage(Strings.ExclusionMustBeInsideSource);
        }

        private void AddExclusion(BackupExclusion exclusion)
        {
            // Same kind and value ignoring case counts as a duplicate; for example
            // FolderNameAnyDepth "Temp" and "temp" are kept once.
            if (!_exclusions.Any(x => x.Kind == exclusion.Kind
                    && string.Equals(x.Value, exclusion.Value, StringComparison.OrdinalIgnoreCase)))
            {
                _exclusions.Add(exclusion);
            }
        }

        private void RefreshExclusionHint()
        {
            NoExclusionsText.Visibility = _exclusions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private string? PickFolder(string initialDirectory, string? title)
        {
            var dialog = new OpenFolderDialog();
            // A start folder that does not exist is left unset and the dialog opens at its own
            // default.
            if (Directory.Exists(initialDirectory)) dialog.InitialDirectory = initialDirectory;
            if (title is not null) dialog.Title = title;
            // Null when the user cancels.
            return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
        }

        /// <summary>
        /// Remembering a browse folder is a convenience, so a failed save is not reported.
        /// </summary>
        private void SaveSettings(UiSettings settings)
        {
            try
            {
                _settingsStore.Save(settings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null when the path is the source itself or lies outside it. For example "D:\Work" and
        /// "D:\Work\Game\Temp" give "Game\Temp".
        /// </summary>
        private static string? RelativeInside(string source, string path)
        {
            // GetRelativePath gives "." for the source itself, ".." or a path starting with "..\"
            // for one outside it, and a rooted path for another drive; each of these gives null,
            // so "D:\Work" and "D:\Other" give "..\Other" and then null.
            var relative = Path.GetRelativePath(source, Path.GetFullPath(path));
            bool outside = relative == "." || relative == ".." || Path.IsPathRooted(relative)
                || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            return outside ? null : relative;
        }

        /// <summary>
        /// Full paths are compared ignoring case and a trailing separator, so "D:\Work\" and
        /// "d:\work" match.
        /// </summary>
        private static bool SamePath(string left, string right)
            => string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);

        private static void ShowMessage(string text)
        {
            MessageBox.Show(text, Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
