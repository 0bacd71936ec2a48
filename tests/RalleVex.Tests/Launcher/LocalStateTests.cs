/*
 * Exercises the launcher's persisted local state. Settings must round-trip through
 * SettingsService, with the launch-parameter string following the option flags. A settings file in
 * the older format, holding only a raw parameter string, is turned into flags and rewritten once.
 * The consent record must report consent until it is cleared.
 */
using System.Text.Json;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;

namespace RalleVex.Tests.Launcher;

/// <summary>Settings and the local consent record, in the test run's AppData folder.</summary>
public sealed class LocalStateTests
{
    /// <summary>
    /// The test overwrites this path directly to fake an old settings file, so it has to match
    /// where SettingsService writes; the assertion on the rewritten file depends on it.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalleVex", "launcher-settings.json");

    [Fact]
    public void SettingsAreSavedLoadedAndAnOldFileIsMigratedOnce()
    {
        var service = new SettingsService();
        var settings = service.Load();
        settings.SetLauncherChannel(LauncherChannel.Dev);
        settings.Arma3ExePath = @"D:\Steam\steamapps\common\Arma 3\arma3battleye.exe";
        settings.ModsDirectory = @"D:\Mods";
        settings.UseSkipIntro = true;
        settings.UseHighPriority = false;
        settings.ReadNewsIds.Add("news-7");
        service.Save(settings);

        var loaded = new SettingsService().Load();
        Assert.Equal(LauncherChannel.Dev, loaded.GetLauncherChannel());
        Assert.Equal((settings.Arma3ExePath, @"D:\Mods", true, false), (loaded.Arma3ExePath, loaded.ModsDirectory, loaded.UseSkipIntro, loaded.UseHighPriority));
        Assert.Equal(new[] { "news-7" }, loaded.ReadNewsIds);
        // LaunchParameters follows the flags: skip intro on adds -skipIntro, and high priority off
        // leaves -high out.
        Assert.Contains("-skipIntro", loaded.LaunchParameters);
        Assert.DoesNotContain("-high", loaded.LaunchParameters);

        // An old-format file holds only the raw string, with the migration marker unset.
        File.WriteAllText(SettingsPath, """{ "LaunchParameters": "-noSplash -skipIntro", "LaunchParametersMigrated": false }""");
        var migrated = new SettingsService().Load();
        // -noSplash and -skipIntro become flags, UseNoLogs stays false because -noLogs is absent,
        // and the marker is set.
        Assert.Equal((true, true, false, true), (migrated.UseNoSplash, migrated.UseSkipIntro, migrated.UseNoLogs, migrated.LaunchParametersMigrated));
        // Load itself rewrote the file with the marker set, so later loads do not parse the string
        // again.
        Assert.True(JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement.GetProperty("LaunchParametersMigrated").GetBoolean());

        // After migration the flag wins: a saved false sticks instead of being derived again from
        // the old string.
        migrated.UseSkipIntro = false;
        service.Save(migrated);
        Assert.False(new SettingsService().Load().UseSkipIntro);
    }

    [Fact]
    public void ConsentIsStoredLocallyUntilCleared()
    {
        // Starts from no consent, which only holds if the test run's AppData has no earlier
        // record.
        Assert.False(LocalConsentStore.HasCurrentConsent());

        LocalConsentStore.Save("1.04");
        Assert.True(LocalConsentStore.HasCurrentConsent());
        Assert.Equal("1.04", LocalConsentStore.TryLoad()!.HubVersion);

        LocalConsentStore.Clear();
        Assert.False(LocalConsentStore.HasCurrentConsent());
    }
}
