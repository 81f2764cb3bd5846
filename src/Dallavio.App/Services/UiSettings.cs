/*
 * User interface preferences stored as JSON. Defaults are the Blue theme, no startup launch and
 * empty browse folders.
 */
namespace Dallavio.App.Services;

public sealed class UiSettings
{
    public string Theme { get; set; } = ThemeManager.BlueThemeName;
    public bool RunOnWindowsStartup { get; set; }
    public string LastSourceBrowseFolder { get; set; } = "";
    public string LastDestinationBrowseFolder { get; set; } = "";
}
