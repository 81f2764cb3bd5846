/*
 * Settings dialog in which every choice takes effect at once: the theme buttons apply and store
 * the theme, and the shortcut buttons and startup checkbox change shortcut files through
 * WindowsShortcutService. Each handler loads the UI settings fresh from the store, changes one
 * field and saves them back, so the other stored fields are kept. Shortcut state is never cached;
 * after every shortcut change, whether it worked or failed, the controls are read back from the
 * files.
 */
using System.Windows;
using Dallavio.App.Resources;
using Dallavio.App.Services;

namespace Dallavio.App.Views
{
    /// <summary>
    /// Every choice takes effect at once; there is nothing to confirm or cancel.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly UiSettingsStore _settingsStore;
        /// <summary>
        /// One instance serves every read and write of shortcut state while this window is open.
        /// </summary>
        private readonly WindowsShortcutService _shortcuts = new();

        public SettingsWindow(UiSettingsStore settingsStore)
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            _settingsStore = settingsStore;
            // Any stored theme other than the red name selects the blue button.
            var red = _settingsStore.Load().Theme == ThemeManager.RedThemeName;
            RedThemeButton.IsChecked = red;
            BlueThemeButton.IsChecked = !red;
            CurrentExecutableText.Text = _shortcuts.CurrentExecutablePath;
            RefreshShortcutState();
        }

        // Click, unlike Checked, fires only for the user's choice and not for the setup above.
        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            var theme = RedThemeButton.IsChecked == true ? ThemeManager.RedThemeName : ThemeManager.BlueThemeName;
            // The theme is applied before it is saved, so a failed save still leaves the new theme
            // on screen for this session, with the error shown.
            ThemeManager.Apply(theme);
            try
            {
                var settings = _settingsStore.Load();
                settings.Theme = theme;
                _settingsStore.Save(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Strings.AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void AddStartMenuShortcut_Click(object sender, RoutedEventArgs e)
        {
            UpdateShortcut(() => _shortcuts.SetStartMenuShortcut(true));
        }

        private void RemoveStartMenuShortcut_Click(object sender, RoutedEventArgs e)
        {
            UpdateShortcut(() => _shortcuts.SetStartMenuShortcut(false));
        }

        private void RunOnWindowsStartup_Click(object sender, RoutedEventArgs e)
        {
            // Read before the action runs, so the value is the state the user has just clicked.
            var enabled = RunOnWindowsStartupBox.IsChecked == true;
            UpdateShortcut(() =>
            {
                // The shortcut changes before the setting is saved; if SetStartup throws, the
                // stored setting keeps its old value and the checkbox is read back afterward.
                _shortcuts.SetStartup(enabled);
                var settings = _settingsStore.Load();
                settings.RunOnWindowsStartup = enabled;
                _settingsStore.Save(settings);
            });
        }

        /// <summary>
        /// After a failure as after a success, the controls are read back from the shortcut files,
        /// so they show the real state.
        /// </summary>
        private void UpdateShortcut(Action update)
        {
            try
            {
                update();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Strings.ShortcutUpdateFailed, ex.Message),
                    Strings.AppTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Runs after the catch as well, which undoes a checkbox tick that did not take effect.
            RefreshShortcutState();
        }

        private void RefreshShortcutState()
        {
            // A null target means no Start menu shortcut exists and shows its own text.
            StartMenuTargetText.Text = _shortcuts.GetStartMenuShortcutTarget() ?? Strings.StartMenuShortcutNotInstalled;
            RunOnWindowsStartupBox.IsChecked = _shortcuts.IsStartupEnabled();
        }
    }
}
