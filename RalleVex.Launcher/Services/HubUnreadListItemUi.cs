using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RalleVex.Launcher.Services;

/// <summary>Unread look of the hub lists: an accent border and a dot beside the title.</summary>
public static class HubUnreadListItemUi
{
    public static Color ResolveListBorderColor(bool isSelected, bool isUnread, Color accent, Color border, ChannelPalette palette) =>
        isSelected ? accent
        : isUnread ? Color.FromArgb(150, accent.R, accent.G, accent.B)
        : border;

    public static UIElement? TryCreateUnreadDot(ChannelPalette palette) => new Ellipse
    {
        Width = 9,
        Height = 9,
        Margin = new Thickness(10, 5, 0, 0),
        VerticalAlignment = VerticalAlignment.Top,
        Fill = new SolidColorBrush(palette.Accent),
        ToolTip = "Ungelesen"
    };
}
