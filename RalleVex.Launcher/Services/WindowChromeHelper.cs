/*
 * Replaces a window's standard frame with a WPF WindowChrome, keeps the window out of the
 * maximized state, and on Windows sets two DWM attributes once the native handle exists. It must
 * be called before the handle is created, because the DWM step is hooked to SourceInitialized.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Modernes Fensterchrome: breitere Caption-Zone, eigene Eckenrundung statt der
/// Windows-Rundung und dunkler Fensterrahmen.
/// </summary>
public static class WindowChromeHelper
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmCornerDoNotRound = 1;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    public static void ApplyModernChrome(Window window, double captionHeight = 52)
    {
        // CaptionHeight sets the draggable strip at the top, and a GlassFrameThickness of 0 keeps
        // DWM glass out of the client area.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = captionHeight,
            ResizeBorderThickness = new Thickness(8),
            CornerRadius = new CornerRadius(24),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false
        });

        // WindowStyle=None + Maximized überlappt die Taskleiste — auf Normal zurücksetzen.
        window.StateChanged += (_, _) =>
        {
            // Every maximize is reverted at once, so the window never stays maximized.
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
        };

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // The return code of DwmSetWindowAttribute is ignored, so if an attribute is rejected
            // the system default stays and nothing fails.
            var cornerPreference = DwmCornerDoNotRound;
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref cornerPreference, sizeof(int));

            var darkMode = 1;
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref darkMode, sizeof(int));
        };
    }
}
