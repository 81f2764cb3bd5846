/*
 * Creates, removes and inspects Windows shortcut files that point at the running executable, one
 * in the Start Menu programs folder and one in the Startup folder, both with the same file name.
 * Whether the file exists is what counts as installed or enabled. Creating a shortcut and reading
 * its target both go through the WScript.Shell COM object, reached by late binding.
 */
using System.IO;

namespace Dallavio.App.Services;

public sealed class WindowsShortcutService
{
    private const string ShortcutName = "Dallavio Backup.lnk";

    public string StartMenuShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        "Programs",
        ShortcutName);

    public string StartupShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        ShortcutName);

    /// <summary>
    /// Returns an empty string when the process path is unknown, so display code gets text rather
    /// than null.
    /// </summary>
    public string CurrentExecutablePath => Environment.ProcessPath ?? "";

    public bool IsStartMenuShortcutInstalled() => File.Exists(StartMenuShortcutPath);

    public bool IsStartupEnabled() => File.Exists(StartupShortcutPath);

    public string? GetStartMenuShortcutTarget() => TryGetShortcutTarget(StartMenuShortcutPath);

    public string? GetStartupShortcutTarget() => TryGetShortcutTarget(StartupShortcutPath);

    public void SetStartMenuShortcut(bool enabled) => SetShortcut(StartMenuShortcutPath, enabled);

    public void SetStartup(bool enabled) => SetShortcut(StartupShortcutPath, enabled);

    /// <summary>
    /// Enabling always rewrites the shortcut, replacing any existing one. Disabling a shortcut that
    /// does not exist does nothing.
    /// </summary>
    private static void SetShortcut(string shortcutPath, bool enabled)
    {
        if (enabled)
        {
            CreateShortcut(shortcutPath);
            return;
        }

        if (File.Exists(shortcutPath))
            File.Delete(shortcutPath);
    }

    private static void CreateShortcut(string shortcutPath)
    {
        var target = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(target) || !File.Exists(target))
            throw new InvalidOperationException("The running Dallavio executable path is not available.");

        // CreateDirectory does nothing when the folder already exists, so it can run on every
        // call.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("Windows shortcut support is not available on this system.");
        var shell = Activator.CreateInstance(shellType)
                    ?? throw new InvalidOperationException("Windows shortcut support could not be initialized.");

        dynamic shellObject = shell;
        // CreateShortcut only builds the shortcut object in memory, loading an existing file at
        // that path if there is one. Nothing is written until Save.
        dynamic shortcut = shellObject.CreateShortcut(shortcutPath);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        shortcut.IconLocation = target;
        shortcut.Description = "Dallavio Backup";
        shortcut.Save();
    }

    /// <summary>
    /// Any failure while reading, including a missing COM class or an unreadable file, returns
    /// null, the same result as a missing shortcut. Callers cannot tell the two apart.
    /// </summary>
    private static string? TryGetShortcutTarget(string shortcutPath)
    {
        if (!File.Exists(shortcutPath)) return null;

        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;

            var shell = Activator.CreateInstance(shellType)
                        ?? throw new InvalidOperationException();
            dynamic shellObject = shell;
            dynamic shortcut = shellObject.CreateShortcut(shortcutPath);
            return shortcut.TargetPath as string;
        }
        catch
        {
            return null;
        }
    }
}
