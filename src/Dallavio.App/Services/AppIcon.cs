using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Dallavio.App.Services;

/// <summary>
/// The program ships no icon art; the tray and the windows use the system's application icon.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// A shared system icon: callers must not dispose it.
    /// </summary>
    public static System.Drawing.Icon LoadTrayIcon() => System.Drawing.SystemIcons.Application;

    public static void ApplyTo(Window window)
    {
        try
        {
            window.Icon = Imaging.CreateBitmapSourceFromHIcon(
                LoadTrayIcon().Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
        catch (Exception)
        {
            // Without a usable system icon the window keeps its default one.
        }
    }
}
