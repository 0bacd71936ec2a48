/*
 * A WPF control showing a player's avatar in a themed ring, with the display name as tooltip.
 * SetPlayer clears the image and starts an unawaited load, and a generation counter lets only the
 * newest request's bitmap appear.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher.Controls;

public partial class LiveOnlineAvatar : UserControl
{
    /// <summary>
    /// Raised on each SetPlayer call; a load whose captured value no longer matches is stale and
    /// dropped.
    /// </summary>
    private int _loadGeneration;

    public LiveOnlineAvatar()
    {
        InitializeComponent();
    }

    public void ApplyTheme(Color accent, Color surfaceElevated)
    {
        RingBorder.BorderBrush = new SolidColorBrush(accent);
        FillBorder.Background = new SolidColorBrush(surfaceElevated);
    }

    public void SetPlayer(string displayName, string? avatarUrl)
    {
        ToolTip = displayName;
        AvatarImage.Source = null;
        AvatarImage.Visibility = Visibility.Collapsed;
        // Example: calls yielding generations 1 and 2; if the bitmap for 1 arrives last, it is
        // ignored.
        var generation = ++_loadGeneration;
        _ = LoadAvatarAsync(avatarUrl, generation);
    }

    private async Task LoadAvatarAsync(string? avatarUrl, int generation)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl))
        {
            return;
        }

        var bitmap = await SteamAvatarHelper.TryLoadAvatarBitmapAsync(avatarUrl);
        if (bitmap is null || generation != _loadGeneration)
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            // Checked again on the UI thread, since SetPlayer may run between the earlier check
            // and this callback.
            if (generation != _loadGeneration)
            {
                return;
            }

            AvatarImage.Source = bitmap;
            AvatarImage.Visibility = Visibility.Visible;
        });
    }
}
