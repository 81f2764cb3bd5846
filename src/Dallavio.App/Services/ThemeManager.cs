/*
 * Switches the application's colour theme between Blue and Red by swapping a merged resource
 * dictionary.
 */
using System.Windows;

namespace Dallavio.App.Services;

public static class ThemeManager
{
    public const string BlueThemeName = "Blue";
    public const string RedThemeName = "Red";

    public static string Normalize(string? theme)
    {
        // Any casing of "Red" or "Dark" maps to Red, and anything else, null included, maps to
        // Blue. For example "dark" becomes "Red" and "Green" becomes "Blue".
        return string.Equals(theme, RedThemeName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)
                ? RedThemeName
                : BlueThemeName;
    }

    public static void Apply(string? theme)
    {
        var normalized = Normalize(theme);
        var merged = Application.Current.Resources.MergedDictionaries;

        // Walking backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var source = merged[i].Source?.OriginalString;
            if (source != null
                && (source.EndsWith("Themes/Blue.xaml", StringComparison.OrdinalIgnoreCase)
                    || source.EndsWith("Themes/Red.xaml", StringComparison.OrdinalIgnoreCase)))
            {
                merged.RemoveAt(i);
            }
        }

        // Inserted at index 0, so a later merged dictionary that defines the same key takes
        // precedence over the theme.
        merged.Insert(0, new ResourceDictionary
        {
            Source = new Uri($"Themes/{normalized}.xaml", UriKind.Relative)
        });
    }
}
