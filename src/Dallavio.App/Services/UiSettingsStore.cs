/*
 * Loads and saves UiSettings in the app settings file. The theme is normalized in both directions,
 * so only Blue or Red is kept, and a failed load falls back to defaults.
 */
using Dallavio.Infrastructure.Storage;

namespace Dallavio.App.Services;

public sealed class UiSettingsStore
{
    private readonly AppPaths _paths;
    private readonly JsonDocumentStore _store = new();

    public UiSettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    public UiSettings Load()
    {
        var result = _store.Load<UiSettings>(_paths.AppSettingsFile);
        var settings = result.IsOk ? result.Data : new UiSettings();
        settings.Theme = ThemeManager.Normalize(settings.Theme);
        return settings;
    }

    public void Save(UiSettings settings)
    {
        // Creates the app folders before writing, since the settings file's folder may not exist
        // yet.
        _paths.EnsureCreated();
        settings.Theme = ThemeManager.Normalize(settings.Theme);
        _store.Save(_paths.AppSettingsFile, settings);
    }
}
