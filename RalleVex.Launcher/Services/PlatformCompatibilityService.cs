/*
 * Decides at startup whether the launcher may run. EnsureSupportedOrExit shows a blocking message
 * box and returns false on non-Windows systems or on versions that fail the Windows 10 check, and
 * returns true otherwise. The version comes from GetWindowsVersion, which prefers the registry
 * values over the runtime's own report.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;

namespace RalleVex.Launcher.Services;

public static class PlatformCompatibilityService
{
    public static bool EnsureSupportedOrExit()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            MessageBox.Show(
                "RalleVex Launcher wird nur unter Windows unterstuetzt.\n\nAus Sicherheitsgruenden ist mindestens Windows 10 erforderlich.",
                "Betriebssystem nicht unterstuetzt",
                MessageBoxButton.OK,
                MessageBoxImage.Stop);
            return false;
        }

        var version = GetWindowsVersion();
        // Build 22000 or higher passes whatever the major number is, and major 10 passes from
        // build 10240 on; for example, 10.0.19045 passes and 6.3.9600 fails.
        if (version.Build >= 22000 || (version.Major == 10 && version.Build >= 10240))
            return true;

        // A major version below 10 gets the outdated-Windows text; any other failing version, such
        // as 10.0.10000, falls through to the generic update text.
        if (version.Major < 10)
        {
            MessageBox.Show(
                "Dein Windows ist veraltet und wird aus Sicherheitsgruenden nicht mehr unterstuetzt.\n\nBitte aktualisiere zwingend auf Windows 11.",
                "Windows-Update erforderlich",
                MessageBoxButton.OK,
                MessageBoxImage.Stop);
            return false;
        }

        MessageBox.Show(
            "RalleVex Launcher benoetigt mindestens Windows 10.\n\nBitte fuehre ein Windows-Update durch.",
            "Windows-Update erforderlich",
            MessageBoxButton.OK,
            MessageBoxImage.Stop);
        return false;
    }

    private static Version GetWindowsVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is not null)
            {
                var buildRaw = key.GetValue("CurrentBuildNumber")?.ToString();
                var majorRaw = key.GetValue("CurrentMajorVersionNumber");
                var minorRaw = key.GetValue("CurrentMinorVersionNumber");
                // The version is built from the registry only when major, minor and a parseable
                // build are all present; otherwise, or on any exception, the runtime-reported
                // version is used.
                if (majorRaw is not null && minorRaw is not null && int.TryParse(buildRaw, out var build))
                    return new Version(Convert.ToInt32(majorRaw), Convert.ToInt32(minorRaw), build);
            }
        }
        catch
        {
            // Fallback unten.
        }

        return Environment.OSVersion.Version;
    }
}
