/*
 * Shows and acts on one backup task's maintenance items. On load it refreshes the list through
 * AppServices, then lets the user delete selected items or adopt the current backup as a baseline.
 * Each long operation runs between BeginOperation and EndOperation, which create and dispose a
 * per-operation CancellationTokenSource, show progress with a cancel button and lock the controls.
 * The cancel button and closing the window both cancel the running operation. While a document
 * requires baseline adoption, the adoption panel is shown and Delete stays disabled. The remaining
 * handlers drive a custom title bar.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Dallavio.App.Resources;
using Dallavio.App.Services;
using Dallavio.App.ViewModels;
using Dallavio.Core.Domain;
using Dallavio.Core.Maintenance;
using Dallavio.Core.Progress;
using Dallavio.Infrastructure.Application;

namespace Dallavio.App.Views
{
    public partial class MaintenanceWindow : Window
    {
        private readonly AppServices _services;
        private readonly BackupTaskConfig _task;
        /// <summary>
        /// Non-null only between BeginOperation and EndOperation; handlers dereference it with !
        /// right after calling BeginOperation.
        /// </summary>
        private CancellationTokenSource? _operationCancellation;
        /// <summary>
        /// Read by ApplyDocument so that a document applied mid-operation cannot re-enable Delete.
        /// </summary>
        private bool _isBusy;

        public MaintenanceWindow(AppServices services, BackupTaskConfig task)
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            _services = services;
            _task = task;
            Loaded += MaintenanceWindow_Loaded;
            // Closing only signals cancellation; it does not wait for the operation to finish.
            Closing += (_, _) => _operationCancellation?.Cancel();
        }

        private async void MaintenanceWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadItemsAsync();
        }

        private async Task LoadItemsAsync(string? completedStatus = null)
        {
            BeginOperation("Refreshing maintenance list...", indeterminate: true);
            MaintenanceDocument document;
            try
            {
                // On cancellation the list keeps whatever it showed before.
                document = await _services.RefreshMaintenanceAsync(_task, _operationCancellation!.Token);
            }
            catch (OperationCanceledException)
            {
                ResultText.Text = Strings.MaintenanceRefreshCancelled;
                return;
            }
            catch (Exception ex)
            {
                // On failure the list falls back to the task's stored document. ApplyDocument runs
                // while _isBusy is still true, which keeps Delete disabled until EndOperation sets
                // it from the adoption panel.
                document = _services.LoadMaintenance(_task.Id);
                ResultText.Text = "Refresh failed: " + ex.Message;
                ApplyDocument(document);
                return;
            }
            finally
            {
                // finally runs before the ApplyDocument call below. _isBusy is therefore false
                // when the fresh document is applied, so Delete follows the document's adoption
                // state.
                EndOperation();
            }

            ApplyDocument(document);
            if (completedStatus is not null)
            {
                ResultText.Text = completedStatus;
            }
            else if (!document.LastScanComplete && document.Items.Count > 0)
            {
                // This warning appears only when items exist; an empty list reports that there are
                // no items instead.
                ResultText.Text = "The last source scan was incomplete; deletion is disabled.";
            }
            else
            {
                ResultText.Text = document.Items.Count == 0 ? "No maintenance items." : "";
            }
        }

        private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            if (ItemList.ItemsSource is not IEnumerable<MaintenanceRowViewModel> rows) return;
            // The selection is copied before the confirmation, so the count shown is exactly what
            // gets sent.
            var selected = rows.Where(r => r.IsSelected).Select(r => r.Item).ToList();
            if (selected.Count == 0) return;

            if (MessageBox.Show(
                    $"{Strings.ConfirmMaintenanceDelete}\n\nSelected items: {selected.Count:N0}",
                    Strings.ConfirmMaintenanceDeleteTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                BeginOperation("Preparing maintenance deletion...", indeterminate: true);
                IProgress<MaintenanceProgress> progress =
                    new Progress<MaintenanceProgress>(UpdateProgress);
                MaintenanceDeleteOperationResult outcome = await _services.DeleteMaintenanceAsync(
                    _task,
                    selected,
                    progress,
                    _operationCancellation!.Token);
                MaintenanceDeleteResult summary = outcome.DeleteResult;
                // The returned document is applied even when the operation was blocked, so the
                // list shows the refreshed state.
                ApplyDocument(outcome.Document);
                if (outcome.Blocked)
                {
                    ResultText.Text = outcome.Message;
                    return;
                }

                // Example: 10 items in the summary with 7 deleted gives skipped = 3 and "Deleted:
                // 7 / 10, skipped: 3". Math.Max keeps skipped at 0 if more were deleted than
                // listed.
                int skipped = Math.Max(0, summary.Items.Count - summary.DeletedCount);
                string status = summary.Cancelled
                    ? $"Cancelled. Deleted: {summary.DeletedCount:N0}, skipped: {skipped:N0}."
                    : skipped == 0
                        ? $"Deleted: {summary.DeletedCount} / {selected.Count}"
                        : $"Deleted: {summary.DeletedCount} / {selected.Count}, skipped: {skipped}";
                ResultText.Text = status;
            }
            catch (OperationCanceledException)
            {
                // A cancellation exception returns no document, so the list may be stale until the
                // window is reopened.
                ResultText.Text = "Maintenance cancellation requested. Reopen Maintenance to refresh the current list.";
            }
            catch (Exception ex)
            {
                ResultText.Text = "Delete failed: " + ex.Message;
            }
            finally
            {
                EndOperation();
            }
        }

        private async void Adopt_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    Strings.ConfirmMaintenanceAdopt,
                    Strings.ConfirmMaintenanceAdoptTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                BeginOperation("Validating the current backup...", indeterminate: true);
                IProgress<MaintenanceProgress> progress =
                    new Progress<MaintenanceProgress>(UpdateProgress);
                MaintenanceAdoptResult outcome = await _services.AdoptMaintenanceBaselineAsync(
                    _task,
                    progress,
                    _operationCancellation!.Token);
                ApplyDocument(outcome.Document);
                // If adoption did not happen and no message was given, a generic text is shown.
                ResultText.Text = outcome.Adopted
                    ? "The current backup was adopted. Run the task again to verify it and clear NeedsReview."
                    : outcome.Message ?? "The backup could not be adopted.";
            }
            catch (OperationCanceledException)
            {
                ResultText.Text = "Adoption cancelled.";
            }
            catch (Exception ex)
            {
                ResultText.Text = "Adoption failed: " + ex.Message;
            }
            finally
            {
                EndOperation();
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            SetSelection(true);
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            SetSelection(false);
        }

        private void CancelOperation_Click(object sender, RoutedEventArgs e)
        {
            // This only signals the token; the operation decides when to stop, and EndOperation
            // runs in its finally.
            _operationCancellation?.Cancel();
            ResultText.Text = "Stopping after the current file...";
        }

        private void SetSelection(bool selected)
        {
            if (ItemList.ItemsSource is not IEnumerable<MaintenanceRowViewModel> rows)
            {
                return;
            }

            foreach (MaintenanceRowViewModel row in rows)
            {
                row.IsSelected = selected;
            }
        }

        private void ApplyDocument(MaintenanceDocument document)
        {
            // Rows are rebuilt on every apply, so any earlier selection is lost.
            ItemList.ItemsSource = document.Items.Select(i => new MaintenanceRowViewModel(i)).ToList();
            AdoptionPanel.Visibility = document.RequiresBaselineAdoption
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Delete is enabled only when idle and no baseline adoption is required.
            DeleteSelectedButton.IsEnabled = !_isBusy && !document.RequiresBaselineAdoption;
        }

        private void BeginOperation(string status, bool indeterminate)
        {
            _isBusy = true;
            // The previous source is disposed before it is replaced, so each operation gets a
            // fresh, uncancelled token.
            _operationCancellation?.Dispose();
            _operationCancellation = new CancellationTokenSource();
            ResultText.Text = status;
            OperationProgress.Visibility = Visibility.Visible;
            OperationProgress.IsIndeterminate = indeterminate;
            OperationProgress.Value = 0;
            CancelOperationButton.Visibility = Visibility.Visible;
            SelectAllButton.IsEnabled = false;
            DeselectAllButton.IsEnabled = false;
            DeleteSelectedButton.IsEnabled = false;
            AdoptButton.IsEnabled = false;
            ItemList.IsEnabled = false;
        }

        private void EndOperation()
        {
            _isBusy = false;
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            OperationProgress.Visibility = Visibility.Collapsed;
            OperationProgress.IsIndeterminate = false;
            CancelOperationButton.Visibility = Visibility.Collapsed;
            SelectAllButton.IsEnabled = true;
            DeselectAllButton.IsEnabled = true;
            AdoptButton.IsEnabled = true;
            ItemList.IsEnabled = true;
            // Delete depends on the adoption panel's visibility, which the last ApplyDocument set.
            DeleteSelectedButton.IsEnabled = AdoptionPanel.Visibility != Visibility.Visible;
        }

        private void UpdateProgress(MaintenanceProgress progress)
        {
            // When TotalCount is 0 the bar stays indeterminate and its value is left alone. The
            // Refreshing phase is indeterminate even with a count. Example: TotalCount 40 and
            // CompletedCount 45 sets Value to 40.
            bool determinate = progress.TotalCount > 0;
            OperationProgress.IsIndeterminate = !determinate ||
                progress.Phase == MaintenanceProgressPhase.Refreshing;
            if (determinate)
            {
                OperationProgress.Maximum = progress.TotalCount;
                OperationProgress.Value = Math.Min(progress.CompletedCount, progress.TotalCount);
            }

            string currentItem = string.IsNullOrWhiteSpace(progress.CurrentRelativePath)
                ? ""
                : $" - {progress.CurrentRelativePath}";
            ResultText.Text = progress.Phase switch
            {
                MaintenanceProgressPhase.Refreshing =>
                    "Refreshing the current source and backup state...",
                MaintenanceProgressPhase.Validating =>
                    $"Validating {progress.RequestedCount:N0} selected items...",
                MaintenanceProgressPhase.Deleting =>
                    $"Deleting {progress.CompletedCount:N0} / {progress.TotalCount:N0}{currentItem}",
                MaintenanceProgressPhase.Saving =>
                    "Saving the maintenance result...",
                MaintenanceProgressPhase.Finished =>
                    $"Finished: deleted {progress.DeletedCount:N0}, skipped {progress.SkippedCount:N0}.",
                _ => progress.Phase.ToString()
            };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click on the title bar toggles maximize; a single press starts a window
            // drag.
            if (e.ClickCount == 2)
            {
                ToggleMaximized();
                return;
            }

            DragMove();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximized();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximized()
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }
}
