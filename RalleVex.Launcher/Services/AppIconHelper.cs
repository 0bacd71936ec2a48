using System.Windows;
using System.Windows.Media.Imaging;

namespace RalleVex.Launcher.Services;

public static class AppIconHelper
{
    /// <summary>Assets/app.ico beside the exe, the same file the setup's shortcuts use.</summary>
    public static void ApplyWindowIcon(Window window)
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
            window.Icon = BitmapFrame.Create(new Uri(iconPath));
    }
}
