/*
 * Stores launcher settings as indented JSON in a RalleVex folder under the roaming application
 * data folder, and runs the legacy launch-parameter migration on every load.
 */
using System.IO;
using System.Text.Json;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class SettingsService
{
    private readonly string _settingsPath;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public SettingsService()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalleVex");
        Directory.CreateDirectory(root);
        _settingsPath = Path.Combine(root, "launcher-settings.json");
    }

    public LauncherSettings Load()
    {
        // On first start, migrated defaults are written to disk, so the file exists afterwards.
        if (!File.Exists(_settingsPath))
        {
            var defaults = new LauncherSettings();
            LaunchParametersBuilder.MigrateLegacyLaunchParameters(defaults);
            Save(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(_settingsPath);
            var settings = JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
            var wasMigrated = settings.LaunchParametersMigrated;
            LaunchParametersBuilder.MigrateLegacyLaunchParameters(settings);
            // Settings are written back only when this load's migration flipped the flag from
            // false to true; files that were already migrated are left untouched.
            if (!wasMigrated && settings.LaunchParametersMigrated)
                Save(settings);
            return settings;
        }
        catch (Exception ex)
        {
            // Unreadable or invalid JSON yields migrated defaults without saving, so the damaged
            // file stays on disk.
            LauncherSessionLog.Warn("Settings", $"launcher-settings.json konnte nicht gelesen werden: {ex.Message}");
            var fallback = new LauncherSettings();
            LaunchParametersBuilder.MigrateLegacyLaunchParameters(fallback);
            return fallback;
        }
    }

    public void Save(LauncherSettings settings)
    {
        // The stored parameter string is rebuilt from the other settings on every save, so any
        // value set directly on LaunchParameters is replaced.
        settings.LaunchParameters = LaunchParametersBuilder.BuildParameterString(settings);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }
}
