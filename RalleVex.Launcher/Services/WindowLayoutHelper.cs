/*
 * Sizes and positions a window from saved settings or from the primary work area. ApplyLayout uses
 * the saved values only if all four are present and the size is positive, and clamps them onto the
 * work area; otherwise it sizes by factor within min and max bounds and centers the window.
 * SaveLayout writes back rounded values only in the normal state, and ResetSavedLayout clears them
 * so the defaults apply next time.
 */
using System.Windows;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class WindowLayoutHelper
{
    public const double DefaultMinWidth = 1024;
    public const double DefaultMinHeight = 720;
    public const double DefaultMaxWidth = 1560;
    public const double DefaultMaxHeight = 980;
    public const double DefaultWidthFactor = 0.82;
    public const double DefaultHeightFactor = 0.84;

    public static void ApplyLayout(Window window, LauncherSettings settings)
    {
        if (TryApplySavedLayout(window, settings))
        {
            return;
        }

        ApplyDefaultLayout(window);
    }

    public static void ApplyDefaultLayout(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        // Example: a 1920-wide work area gives 1574.4, clamped to 1560. As with a saved layout, the
        // lower bound drops to the work area size on small screens.
        window.Width = Math.Clamp(
            workArea.Width * DefaultWidthFactor,
            Math.Min(DefaultMinWidth, workArea.Width),
            DefaultMaxWidth);
        // For example, a 1040-high work area gives 873.6, which lies between 720 and 980 and stays
        // unchanged.
        window.Height = Math.Clamp(
            workArea.Height * DefaultHeightFactor,
            Math.Min(DefaultMinHeight, workArea.Height),
            DefaultMaxHeight);

        CenterOnWorkArea(window);
    }

    public static void ResetSavedLayout(LauncherSettings settings)
    {
        settings.WindowWidth = null;
        settings.WindowHeight = null;
        settings.WindowLeft = null;
        settings.WindowTop = null;
    }

    public static void SaveLayout(Window window, LauncherSettings settings)
    {
        // Maximized or minimized bounds are not saved, and the previous values stay in place.
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        settings.WindowWidth = Math.Round(window.Width, 0);
        settings.WindowHeight = Math.Round(window.Height, 0);
        settings.WindowLeft = Math.Round(window.Left, 0);
        settings.WindowTop = Math.Round(window.Top, 0);
    }

    private static bool TryApplySavedLayout(Window window, LauncherSettings settings)
    {
        // "is not > 0" rejects null, zero and negative sizes. Left and Top only need a value,
        // since they are clamped below.
        if (settings.WindowWidth is not > 0
            || settings.WindowHeight is not > 0
            || settings.WindowLeft is null
            || settings.WindowTop is null)
        {
            return false;
        }

        var workArea = SystemParameters.WorkArea;
        var width = Math.Clamp(settings.WindowWidth.Value, Math.Min(DefaultMinWidth, workArea.Width), workArea.Width);
        var height = Math.Clamp(settings.WindowHeight.Value, Math.Min(DefaultMinHeight, workArea.Height), workArea.Height);
        // Size is clamped first because the position bounds use it. Width never exceeds the work
        // area, so Right - width stays at or above Left and Clamp can't throw. For example, left
        // 500 with width 1920 on a 1920-wide work area starting at 0 becomes 0.
        var left = Math.Clamp(settings.WindowLeft.Value, workArea.Left, workArea.Right - width);
        var top = Math.Clamp(settings.WindowTop.Value, workArea.Top, workArea.Bottom - height);

        window.Width = width;
        window.Height = height;
        window.Left = left;
        window.Top = top;
        return true;
    }

    private static void CenterOnWorkArea(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        // Uses the width and height just set, so a 1560 window on a 1920-wide work area at 0 gets
        // Left 180.
        window.Left = workArea.Left + (workArea.Width - window.Width) / 2;
        window.Top = workArea.Top + (workArea.Height - window.Height) / 2;
    }
}
