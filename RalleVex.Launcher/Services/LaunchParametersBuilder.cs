/*
 * Builds the game's command-line text from launcher settings: a fixed set of switches, then one
 * switch per enabled toggle, plus a quoted -mod list of mod folders under the chosen mods
 * directory. BuildFullPreview joins both parts with the mod argument first, and the preview
 * helpers reuse the same folder list. MigrateLegacyLaunchParameters turns an old free-text
 * parameter string into the toggles once, then rewrites that string from them.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class LaunchParametersBuilder
{
    /// <summary>
    /// Always emitted first and in this order, whatever the toggles say.
    /// </summary>
    private static readonly string[] FixedParameters = ["-useBE", "-noLauncher", "-language=German"];

    public static string BuildParameterString(LauncherSettings settings)
    {
        // Copies the fixed switches into a new list, so appending toggles never touches the shared
        // array; with every toggle off the result is "-useBE -noLauncher -language=German".
        var parts = new List<string>(FixedParameters);

        if (settings.UseNoSplash)
        {
            parts.Add("-noSplash");
        }

        if (settings.UseSkipIntro)
        {
            parts.Add("-skipIntro");
        }

        if (settings.UseNoLogs)
        {
            parts.Add("-noLogs");
        }

        if (settings.UseEnableHt)
        {
            parts.Add("-enableHT");
        }

        if (settings.UseNoPause)
        {
            parts.Add("-noPause");
        }

        if (settings.UseHighPriority)
        {
            parts.Add("-high");
        }

        if (settings.UseShowScriptErrors)
        {
            parts.Add("-showScriptErrors");
        }

        return string.Join(" ", parts);
    }

    public static IReadOnlyList<string> GetLoadedModFolders(bool includeOptionalMod)
    {
        // The base mod folder is always present and first; the optional one is only appended after
        // it.
        var mods = new List<string> { "@RalleVex_ArmA3" };
        if (includeOptionalMod)
        {
            mods.Add("@RalleVex_Optional");
        }

        return mods;
    }

    public static string BuildModArgument(string modsDirectory, bool includeOptionalMod)
    {
        var modPaths = GetLoadedModFolders(includeOptionalMod)
            .Select(folder => Path.Combine(modsDirectory, folder))
            .ToList();

        // All paths go inside one pair of quotes, separated by semicolons, e.g. mods directory
        // D:\Mods with the optional mod gives
        // -mod="D:\Mods\@RalleVex_ArmA3;D:\Mods\@RalleVex_Optional".
        return "-mod=\"" + string.Join(";", modPaths) + "\"";
    }

    public static string BuildFullPreview(LauncherSettings settings, bool includeModParameter = true)
    {
        var parameters = BuildParameterString(settings);
        if (!includeModParameter)
        {
            return parameters;
        }

        // A blank or whitespace directory is shown as placeholder text; otherwise surrounding
        // spaces are trimmed before the folder names are combined with it.
        var modsDir = string.IsNullOrWhiteSpace(settings.ModsDirectory)
            ? "<Mod-Ordner>"
            : settings.ModsDirectory.Trim();

        var modArg = BuildModArgument(modsDir, settings.IncludeOptionalMod);
        return (modArg + " " + parameters).Trim();
    }

    public static string BuildLoadedModsPreview(bool includeOptionalMod)
    {
        return string.Join("  ·  ", GetLoadedModFolders(includeOptionalMod));
    }

    /// <summary>Uebernimmt alte freie Start-Parameter in die einzelnen Schalter.</summary>
    public static void MigrateLegacyLaunchParameters(LauncherSettings settings)
    {
        // Runs once per settings object; the flag set below makes later calls return here without
        // overwriting toggles the user has since changed.
        if (settings.LaunchParametersMigrated)
        {
            return;
        }

        var legacy = settings.LaunchParameters ?? string.Empty;
        // With no legacy text, -noSplash, -noLogs, -enableHT and -high default on and the other
        // three toggles off; otherwise each toggle is on only if its switch appears anywhere in
        // the text, ignoring case.
        var isEmpty = string.IsNullOrWhiteSpace(legacy);

        settings.UseNoSplash = isEmpty || legacy.Contains("-noSplash", StringComparison.OrdinalIgnoreCase)
                               || legacy.Contains("-nosplash", StringComparison.OrdinalIgnoreCase);
        settings.UseSkipIntro = legacy.Contains("-skipIntro", StringComparison.OrdinalIgnoreCase);
        settings.UseNoLogs = isEmpty || legacy.Contains("-noLogs", StringComparison.OrdinalIgnoreCase);
        settings.UseEnableHt = isEmpty || legacy.Contains("-enableHT", StringComparison.OrdinalIgnoreCase);
        settings.UseNoPause = legacy.Contains("-noPause", StringComparison.OrdinalIgnoreCase);
        settings.UseHighPriority = isEmpty || legacy.Contains("-high", StringComparison.OrdinalIgnoreCase);
        settings.UseShowScriptErrors = legacy.Contains("-showScriptErrors", StringComparison.OrdinalIgnoreCase);
        settings.LaunchParametersMigrated = true;
        // Replaces the legacy text with the string built from the toggles just assigned, so legacy
        // "-skipIntro" becomes "-useBE -noLauncher -language=German -skipIntro".
        settings.LaunchParameters = BuildParameterString(settings);
    }
}
