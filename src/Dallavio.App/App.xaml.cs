/*
 * Runs the WPF application's lifetime for a backup tool. On startup it takes a single-instance
 * guard, then builds paths, settings, services, the main view model and the main window. Before
 * the window is created it repairs task state left over from the previous launch. A tray icon
 * offers open, run-due, pause/resume and exit. The 60-second timer, the tray item and the startup
 * call all go through RunDueAsync, where an interlocked flag allows only one due-run pass at a
 * time. With --safe-smoke, data goes under the temp folder and the scheduler stays paused and
 * never starts.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Dallavio.App.Resources;
using Dallavio.App.Services;
using Dallavio.App.Views;
using Dallavio.Core.Domain;
using Dallavio.Core.Scheduling;
using Dallavio.Infrastructure.Logging;
using Dallavio.Infrastructure.Scheduling;
using Dallavio.Infrastructure.Storage;
using MessageBox = System.Windows.MessageBox;

namespace Dallavio.App
{
    public partial class App : System.Windows.Application
    {
        private UiSettingsStore _settingsStore = null!;
        private AppServices _services = null!;
        private ViewModels.MainViewModel _mainViewModel = null!;
        private Views.MainWindow _mainWindow = null!;
        private NotifyIcon? _trayIcon;
        private ToolStripMenuItem? _trayPauseItem;
        private DispatcherTimer? _schedulerTimer;
        private readonly SingleInstanceGuard _instanceGuard = new();
        /// <summary>
        /// 0 while no due-run pass is in progress and 1 while one is. Because Interlocked.Exchange
        /// sets it, overlapping ticks or tray clicks are skipped rather than queued.
        /// </summary>
        private int _runDueActive;
        /// <summary>
        /// Captured once when the App object is constructed. Non-startup passes never count
        /// schedule slots from before this moment.
        /// </summary>
        private readonly DateTimeOffset _startedAtUtc = DateTimeOffset.UtcNow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // On failure, LastError tells the cases apart: null means another instance holds the
            // guard, and non-null means acquiring it threw.
            if (!_instanceGuard.TryAcquire("Global\\DallavioBackupApp"))
            {
                ShowSingleInstanceFailure(_instanceGuard.LastError);
                Shutdown();
                return;
            }

            // The flag is matched case-insensitively. It swaps every data path for a temp folder,
            // so a test launch leaves the real settings and tasks alone.
            bool isSafeSmoke = e.Args.Contains("--safe-smoke", StringComparer.OrdinalIgnoreCase);
            AppPaths paths = isSafeSmoke
                ? new AppPaths(Path.Combine(Path.GetTempPath(), "Dallavio", "safe-smoke"))
                : new AppPaths();

            _settingsStore = new UiSettingsStore(paths);
            // The saved theme is applied before any window exists, so the main window opens
            // already themed.
            ThemeManager.Apply(_settingsStore.Load().Theme);
            _services = new AppServices(paths);

            // Recovery and anchor backfill run before the view model is built, so it only ever
            // sees repaired statuses and anchors.
            RecoverStaleTasks(_services);
            BackfillScheduleAnchors(_services);

            _mainViewModel = new ViewModels.MainViewModel(_services, _settingsStore);
            _mainWindow = new Views.MainWindow(_settingsStore)
            {
                DataContext = _mainViewModel
            };
            _mainWindow.Show();

            CreateTrayIcon();

            if (isSafeSmoke)
            {
                // The method returns before StartScheduler, so in safe-smoke mode no timer exists
                // and no startup pass runs.
                _services.SchedulerPaused = true;
                _mainViewModel.RefreshSchedulerState();
                RefreshTrayPauseText();
                return;
            }

            StartScheduler();

            // The task is discarded because RunDueAsync catches and logs its own exceptions.
            // Passing isAppStartup true lets this pass count slots missed while the program was
            // closed.
            _ = RunDueAsync(isAppStartup: true);
        }

        /// <summary>
        /// A null error means another instance is running and shows an information box. A non-null
        /// error is logged first and shown as an error.
        /// </summary>
        private static void ShowSingleInstanceFailure(Exception? error)
        {
            if (error is not null)
            {
                LogSingleInstanceFailure(error);
            }

            MessageBox.Show(
                error is null
                    ? Strings.AlreadyRunningMessage
                    : Strings.SingleInstanceGuardFailed,
                Strings.AppTitle,
                MessageBoxButton.OK,
                error is null
                    ? MessageBoxImage.Information
                    : MessageBoxImage.Error);
        }

        /// <summary>
        /// This builds a fresh default AppPaths because it runs before OnStartup has created any
        /// paths. A logging failure is swallowed.
        /// </summary>
        private static void LogSingleInstanceFailure(Exception error)
        {
            try
            {
                AppPaths paths = new();
                paths.EnsureCreated();
                new JsonlLog(paths.ErrorsLogFile).Append(new
                {
                    stage = "single-instance",
                    timestampUtc = DateTimeOffset.UtcNow,
                    error = error.GetType().FullName,
                    message = error.Message
                });
            }
            catch (Exception)
            {
                // The warning dialog is the primary fallback when logging is unavailable.
            }
        }

        /// <summary>
        /// The UI process was closed (or did not shut down cleanly) while a task was running.
        /// After relaunch, mark such tasks as interrupted instead of showing an endless "Running" state.
        /// </summary>
        private static void RecoverStaleTasks(AppServices services)
        {
            bool changed = false;
            foreach (BackupTaskConfig task in services.Tasks)
            {
                if (!StartupRecovery.IsStale(task.LastStatus))
                {
                    continue;
                }

                task.LastStatus = BackupRunStatus.Interrupted;
                changed = true;
            }

            // In recovery mode the repaired statuses stay in memory only. Tasks are saved at most
            // once, and only if some status changed.
            if (changed && !services.RecoveryMode)
            {
                services.SaveTasks();
            }
        }

        /// <summary>
        /// Scheduled tasks without a scheduling anchor get the moment of this launch as their anchor.
        /// </summary>
        private static void BackfillScheduleAnchors(AppServices services)
        {
            bool changed = false;
            foreach (BackupTaskConfig task in services.Tasks)
            {
                // Unscheduled tasks and tasks that already have an anchor are skipped. Running
                // this on every launch therefore only touches tasks that lack an anchor.
                if (task.Schedule.Mode == ScheduleMode.None || task.Schedule.AnchorUtc is not null)
                {
                    continue;
                }

                task.Schedule.AnchorUtc = DateTimeOffset.UtcNow;
                changed = true;
            }

            if (changed && !services.RecoveryMode)
            {
                services.SaveTasks();
            }
        }

        private void CreateTrayIcon()
        {
            _trayIcon = new NotifyIcon
            {
                Icon = AppIcon.LoadTrayIcon(),
                Visible = true,
                Text = Strings.AppTitle
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add(Strings.TrayOpen, null, (_, _) => ShowMainWindow());
            // RunDueAsync never throws, so awaiting it inside this async event lambda cannot crash
            // the message loop.
            menu.Items.Add(Strings.TrayRunDue, null, async (_, _) => await RunDueAsync(false));
            _trayPauseItem = new ToolStripMenuItem(Strings.TrayPauseScheduler, null, (_, _) => TogglePause());
            menu.Items.Add(_trayPauseItem);
            menu.Items.Add(Strings.TrayExit, null, (_, _) => ExitApplication());
            _trayIcon.ContextMenuStrip = menu;

            _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
            RefreshTrayPauseText();
        }

        private void TogglePause()
        {
            // These null checks cover calls that arrive before OnStartup has assigned the fields.
            if (_services is null) return;
            _services.SchedulerPaused = !_services.SchedulerPaused;
            _mainViewModel?.RefreshSchedulerState();
            RefreshTrayPauseText();
        }

        private void RefreshTrayPauseText()
        {
            if (_trayPauseItem is null || _services is null) return;
            _trayPauseItem.Text = _services.SchedulerPaused
                ? Strings.TrayResumeScheduler
                : Strings.TrayPauseScheduler;
        }

        private void StartScheduler()
        {
            // DispatcherTimer ticks on the UI thread, so passes and the view model run there. If a
            // pass takes longer than 60 seconds, later ticks return at once through the
            // _runDueActive flag.
            _schedulerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _schedulerTimer.Tick += async (_, _) => await RunDueAsync(false);
            _schedulerTimer.Start();
        }

        private async Task RunDueAsync(bool isAppStartup)
        {
            // Exchange returns the previous value, so only the caller that sees 0 runs the pass.
            if (Interlocked.Exchange(ref _runDueActive, 1) != 0)
            {
                return;
            }

            try
            {
                await RunDueCoreAsync(isAppStartup);
            }
            catch (Exception ex)
            {
                LogSchedulerFailure(ex);
            }
            finally
            {
                // The flag is cleared in finally, so a pass that threw does not block later ticks.
                Volatile.Write(ref _runDueActive, 0);
            }
        }

        private async Task RunDueCoreAsync(bool isAppStartup)
        {
            // When paused or in recovery mode nothing runs, including the startup pass.
            if (_services is null || _mainViewModel is null || _services.SchedulerPaused || _services.RecoveryMode)
            {
                return;
            }

            // After startup a pass counts from the later of the last run and the start, so a slot
            // missed while the program was closed stays the startup pass's alone.
            var states = _services.Tasks.ConvertAll(t => new ScheduledTaskState(
                t,
                isAppStartup || t.LastFinishedAt > _startedAtUtc ? t.LastFinishedAt : _startedAtUtc));
            // Example: the app started at 09:00 and a task last finished at 08:00. The startup
            // pass counts from 08:00, but later passes count from 09:00, so a slot between 08:00
            // and 09:00 can only trigger at startup.
            var due = ScheduleCalculator.GetDueTasks(
                states,
                DateTimeOffset.UtcNow,
                TimeZoneInfo.Local,
                isAppStartup);

            // Due runs are awaited one after another, never in parallel.
            foreach (DueRun run in due)
            {
                // The task is looked up by Id in the current list, and a due run whose task is
                // gone is skipped.
                BackupTaskConfig? task = _services.Tasks.Find(t => t.Id == run.TaskId);
                if (task is null) continue;

                await _mainViewModel.RunTaskAsync(task, scheduled: true);
            }
        }

        private static void LogSchedulerFailure(Exception error)
        {
            try
            {
                AppPaths paths = new();
                paths.EnsureCreated();
                new JsonlLog(paths.ErrorsLogFile).Append(new
                {
                    stage = "scheduler",
                    timestampUtc = DateTimeOffset.UtcNow,
                    error = error.GetType().FullName,
                    message = error.Message
                });
            }
            catch (Exception)
            {
            }
        }

        private void ShowMainWindow()
        {
            if (_mainWindow is null) return;
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }

        private void ExitApplication()
        {
            // The confirmation appears only while an operation is running; answering No leaves
            // everything as it was.
            if (_services is not null && _services.AnyOperationRunning && MessageBox.Show(
                    Strings.ConfirmExitWhileRunning,
                    Strings.ConfirmExitWhileRunningTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            if (_trayIcon is not null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            _schedulerTimer?.Stop();

            if (_mainWindow is not null)
            {
                _mainWindow.AllowClose = true;
                _mainWindow.Close();
            }

            // Services are disposed only after the timer has stopped and the window has closed.
            _services?.Dispose();
            _instanceGuard.Dispose();
            Shutdown();
        }

        /// <summary>
        /// Handles shutdowns that bypass ExitApplication, such as the single-instance failure path,
        /// where the tray icon and services were never created.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _trayIcon?.Dispose();
            _services?.Dispose();
            _instanceGuard.Dispose();
            base.OnExit(e);
        }
    }
}
