/*
 * Modal one-line prompt assembled in code with no XAML. Ask creates it over the owner, applies the
 * icon and shows it; the Save button sets DialogResult to true, and only then is the trimmed text
 * returned. Cancel, Escape and the close button all end with a result other than true, which gives
 * null.
 */
using System.Windows;
using System.Windows.Controls;
using Dallavio.App.Resources;
using Dallavio.App.Services;

namespace Dallavio.App.Views
{
    /// <summary>
    /// A one-line text prompt built in code; Ask returns the trimmed text, or null when cancelled.
    /// </summary>
    public sealed class ValuePromptWindow : Window
    {
        private readonly TextBox _input = new() { Margin = new Thickness(0, 6, 0, 10) };

        private ValuePromptWindow(string prompt)
        {
            Title = Strings.AppTitle;
            MinWidth = 360;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A resource reference rather than a fixed brush, so the background follows the theme
            // brush, also after a theme switch.
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");

            var save = new Button { Content = Strings.Save, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
            // Setting DialogResult closes the dialog; IsDefault lets Enter do the same.
            save.Click += (_, _) => DialogResult = true;
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    new TextBlock { Text = prompt },
                    _input,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { save, new Button { Content = Strings.Cancel, IsCancel = true } }
                    }
                }
            };
            // Focus moves to the box once loaded, so typing can start at once.
            Loaded += (_, _) => _input.Focus();
        }

        public static string? Ask(Window owner, string prompt)
        {
            var window = new ValuePromptWindow(prompt) { Owner = owner };
            AppIcon.ApplyTo(window);
            // Text is not checked for emptiness here; blank input comes back as an empty string,
            // which the caller must handle.
            return window.ShowDialog() == true ? window._input.Text.Trim() : null;
        }
    }
}
