/*
 * Builds the live-server view in code: Render empties a header panel and a content panel, then
 * fills the header with a capacity card and the content with a notice or one tile per player. The
 * card places a count text and a horizontal bar beside a circular gauge, both scaled against
 * MaxServerSlots. Every brush comes from the passed ChannelPalette.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RalleVex.Launcher.Controls;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class OnlineUiBuilder
{
    /// <summary>Max. Spieleranzeige.</summary>
    public const int MaxServerSlots = 60;

    public static void Render(
        Panel headerTarget,
        Panel contentTarget,
        IReadOnlyList<LiveOnlinePlayer> players,
        ChannelPalette palette)
    {
        // Clearing first lets a repeated Render on fresh data replace the old output instead of
        // appending to it.
        headerTarget.Children.Clear();
        contentTarget.Children.Clear();

        // The header is added before the empty check, so an empty list still shows the card with 0
        // / 60.
        headerTarget.Children.Add(BuildCapacityHeader(players.Count, palette));

        if (players.Count == 0)
        {
            contentTarget.Children.Add(new TextBlock
            {
                Text = "Derzeit ist niemand auf dem Live-Server online.",
                Foreground = new SolidColorBrush(palette.Muted),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 480
            });
            return;
        }

        // Tiles keep the list order and wrap to a new row when the width runs out; each tile's
        // right and bottom margin of 12 spaces them apart.
        var tilePanel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var player in players)
            tilePanel.Children.Add(BuildPlayerTile(player, palette));

        contentTarget.Children.Add(tilePanel);
    }

    private static Border BuildCapacityHeader(int onlineCount, ChannelPalette palette)
    {
        // Clamped share in percent: 15 players give 25, 90 give 100.
        var percent = Math.Clamp(onlineCount * 100.0 / MaxServerSlots, 0, 100);

        // The outline is the accent colour at alpha 120 of 255, so it reads softer than the filled
        // parts.
        var wrapper = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(palette.SurfaceMid),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, palette.Accent.R, palette.Accent.G, palette.Accent.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel();
        textStack.Children.Add(new TextBlock
        {
            Text = "Live-Server Auslastung",
            Foreground = new SolidColorBrush(palette.AccentLight),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        });
        textStack.Children.Add(new TextBlock
        {
            Text = $"{onlineCount} / {MaxServerSlots} Spieler online",
            Foreground = new SolidColorBrush(palette.TextPrimary),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 4, 0, 10)
        });

        // ClipToBounds keeps the rounded bar segments inside the track's corners.
        var track = new Border
        {
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(palette.SurfaceDark),
            ClipToBounds = true
        };
        var barGrid = new Grid { Height = 10 };
        // Two star columns split the bar by percent, so 25 gives 25* filled against 75* empty.
        // Each column has at least 1*, so 0 players still show a thin filled sliver (1* to 100*)
        // and a full server keeps a sliver of empty track (100* to 1*).
        barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(percent, 1), GridUnitType.Star) });
        barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - percent, 1), GridUnitType.Star) });
        barGrid.Children.Add(new Border
        {
            Background = new SolidColorBrush(palette.Accent),
            CornerRadius = new CornerRadius(5)
        });
        var emptyBar = new Border
        {
            Background = new SolidColorBrush(palette.SurfaceDark),
            CornerRadius = new CornerRadius(5)
        };
        Grid.SetColumn(emptyBar, 1);
        barGrid.Children.Add(emptyBar);
        track.Child = barGrid;
        textStack.Children.Add(track);

        grid.Children.Add(textStack);
        var ring = BuildCapacityRing(onlineCount, palette);
        Grid.SetColumn(ring, 1);
        grid.Children.Add(ring);

        wrapper.Child = grid;
        return wrapper;
    }

    /// <summary>
    /// The ring's dash covers the share of MaxServerSlots, clamped to a full ring. Dash lengths
    /// count in stroke thicknesses, so the stroke's circumference is divided by the thickness.
    /// </summary>
    private static Grid BuildCapacityRing(int onlineCount, ChannelPalette palette)
    {
        const double size = 72;
        var ring = new Grid
        {
            Width = size,
            Height = size,
            Margin = new Thickness(18, 0, 0, 0)
        };

        const double thickness = 8;
        // With size 72 and thickness 8, the stroke's centre line has a diameter of 64, which is
        // about 201 pixels or 25.1 thickness units around.
        var circumference = Math.PI * (size - thickness) / thickness;
        // For example, 30 players give 0.5 × 25.1 ≈ 12.6 units of dash; the gap equals the whole
        // circumference, so the dash never repeats.
        var filled = Math.Clamp(onlineCount / (double)MaxServerSlots, 0, 1) * circumference;
        var trackCircle = new Ellipse
        {
            Width = size,
            Height = size,
            Stroke = new SolidColorBrush(palette.SurfaceDark),
            StrokeThickness = thickness
        };
        // This circle is drawn over the track circle; the -90 degree rotation about the centre
        // moves the dash start from the right edge to the top.
        var progressCircle = new Ellipse
        {
            Width = size,
            Height = size,
            Stroke = new SolidColorBrush(palette.Accent),
            StrokeThickness = thickness,
            StrokeDashArray = new DoubleCollection { filled, circumference },
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-90)
        };
        ring.Children.Add(trackCircle);
        ring.Children.Add(progressCircle);
        // The label shows the raw, unclamped count.
        ring.Children.Add(new TextBlock
        {
            Text = onlineCount.ToString(),
            Foreground = new SolidColorBrush(palette.TextPrimary),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        return ring;
    }

    private static Border BuildPlayerTile(LiveOnlinePlayer player, ChannelPalette palette)
    {
        // The fixed width lines the tiles up evenly; a long name is cut with an ellipsis, and the
        // tooltip keeps the full name.
        const double tileWidth = 132;
        var tile = new Border
        {
            Width = tileWidth,
            Margin = new Thickness(0, 0, 12, 12),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(palette.SurfaceMid),
            BorderBrush = new SolidColorBrush(Color.FromArgb(100, palette.Accent.R, palette.Accent.G, palette.Accent.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 14, 12, 14)
        };

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var avatar = new LiveOnlineAvatar
        {
            Width = 58,
            Height = 58,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        avatar.ApplyTheme(palette.Accent, palette.SurfaceElevated);
        avatar.SetPlayer(player.DisplayName, player.AvatarUrl);
        stack.Children.Add(avatar);

        stack.Children.Add(new TextBlock
        {
            Text = player.DisplayName,
            Foreground = new SolidColorBrush(palette.TextPrimary),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = player.DisplayName
        });

        stack.Children.Add(new TextBlock
        {
            Text = "Steam-Spieler",
            Foreground = new SolidColorBrush(palette.Muted),
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });

        tile.Child = stack;
        return tile;
    }
}
