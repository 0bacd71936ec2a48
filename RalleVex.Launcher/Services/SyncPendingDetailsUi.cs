/*
 * Builds the WPF list that details a sync analysis: one card per pending download, badged with its
 * formatted size, followed by one card per orphaned file, badged for deletion. Each card holds a
 * colored accent bar, the file name, a path hint made from the mod folder and directory, and the
 * badge. Colors mix fixed accent values with alpha-blended palette colors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalleVex.Core.Models;

namespace RalleVex.Launcher.Services;

public static class SyncPendingDetailsUi
{
    public static UIElement Build(SyncAnalysisResult analysis, ChannelPalette palette)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

        // Pending files come first, then orphans; empty lists simply yield an empty panel.
        foreach (var file in analysis.PendingFiles)
        {
            // Pending rows use the same accent as the chart's Download segment and show the file
            // size as the badge.
            stack.Children.Add(BuildFileRow(
                file,
                isOrphan: false,
                accentColor: Color.FromRgb(0xFF, 0x9A, 0x3C),
                FormatBytes(file.Size),
                palette));
        }

        foreach (var file in analysis.OrphanFiles)
        {
            // Orphan rows use the chart's Löschen color and a fixed badge text instead of a size.
            stack.Children.Add(BuildFileRow(
                file,
                isOrphan: true,
                accentColor: Color.FromRgb(0xE5, 0x53, 0x53),
                "Löschen",
                palette));
        }

        return stack;
    }

    private static UIElement BuildFileRow(
        SyncPendingFile file,
        bool isOrphan,
        Color accentColor,
        string badgeText,
        ChannelPalette palette)
    {
        var fileName = GetFileName(file.DisplayPath);
        var pathHint = BuildPathHint(file);

        // The card background and border reuse palette RGB at low alpha (36 and 55 of 255), so the
        // card tints whatever lies behind it.
        var row = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(36, palette.SurfaceElevated.R, palette.SurfaceElevated.G, palette.SurfaceElevated.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(55, palette.Border.R, palette.Border.G, palette.Border.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var grid = new Grid();
        // Column 0 is a fixed 14px column for the 4px accent bar and its 10px right margin,
        // column 1 stretches for the text, column 2 sizes to the badge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var accentBar = new Border
        {
            Background = new SolidColorBrush(accentColor),
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 2, 10, 2)
        };
        Grid.SetColumn(accentBar, 0);
        grid.Children.Add(accentBar);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var fileNameText = new TextBlock
        {
            Text = fileName,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var detailText = new TextBlock
        {
            Text = pathHint,
            Foreground = new SolidColorBrush(palette.TextSecondary),
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        Grid.SetColumn(textStack, 1);
        textStack.Children.Add(fileNameText);
        textStack.Children.Add(detailText);
        grid.Children.Add(textStack);

        // Orphan badges get a slightly stronger fill (alpha 40 versus 32); both kinds outline with
        // the accent at alpha 80.
        var badgeBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(isOrphan ? (byte)40 : (byte)32, accentColor.R, accentColor.G, accentColor.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(80, accentColor.R, accentColor.G, accentColor.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };

        // The badge text uses a lighter fixed tone for each kind rather than the accent itself.
        var badgeTextBlock = new TextBlock
        {
            Text = badgeText,
            Foreground = new SolidColorBrush(isOrphan
                ? Color.FromRgb(0xFF, 0xAA, 0xAA)
                : Color.FromRgb(0xFF, 0xC4, 0x78)),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };

        badgeBorder.Child = badgeTextBlock;
        Grid.SetColumn(badgeBorder, 2);
        grid.Children.Add(badgeBorder);

        row.Child = grid;
        return row;
    }

    private static string GetFileName(string displayPath)
    {
        // Blank paths show a placeholder instead of an empty title.
        if (string.IsNullOrWhiteSpace(displayPath))
        {
            return "Unbekannte Datei";
        }

        // Backslashes become slashes so that both separators split, e.g. "@mod\addons\a.pbo" gives
        // "a.pbo". A trailing slash keeps the whole normalized path, and a path with no slash is
        // returned as is.
        var normalized = displayPath.Replace('\\', '/');
        var lastSlash = normalized.LastIndexOf('/');
        return lastSlash >= 0 && lastSlash < normalized.Length - 1
            ? normalized[(lastSlash + 1)..]
            : normalized;
    }

    private static string BuildPathHint(SyncPendingFile file)
    {
        var modPart = string.IsNullOrWhiteSpace(file.ModFolder) ? string.Empty : file.ModFolder;
        var normalizedPath = file.DisplayPath.Replace('\\', '/');
        var lastSlash = normalizedPath.LastIndexOf('/');
        // lastSlash > 0 drops a lone leading slash, so "/a.pbo" yields no directory. ModFolder
        // "@ace" with "addons\x.pbo" gives "@ace · addons"; with no directory, only the mod folder
        // is returned, which may be empty.
        var directory = lastSlash > 0
            ? normalizedPath[..lastSlash]
            : string.Empty;

        if (string.IsNullOrWhiteSpace(directory))
        {
            return modPart;
        }

        return string.IsNullOrWhiteSpace(modPart)
            ? directory
            : $"{modPart} · {directory}";
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;

        // Divides by 1024 until the value is below 1024 or the unit is TB. So 1536 gives "1.5 KB",
        // 1048576 gives "1 MB", and sizes beyond 1024 TB stay in TB.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Plain bytes print as an integer; larger units keep up to two decimals. Interpolation
        // uses the current culture, so the separator may be a comma.
        return unitIndex == 0
            ? $"{bytes} {units[unitIndex]}"
            : $"{value:0.##} {units[unitIndex]}";
    }
}
