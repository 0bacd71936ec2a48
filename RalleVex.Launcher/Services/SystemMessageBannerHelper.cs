/*
 * Maps a message severity to an accent color and a German label, and paints a banner made of a
 * border and two text blocks in that accent. Apply shows and styles the banner, ApplyAccent
 * changes only its brushes, and Hide collapses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalleVex.Core.Models;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Einheitliche Darstellung für zentrale Systemmeldungen (Dashboard, Panel, Info-Popup).
/// Rahmen und Text in der Akzentfarbe, kein Hintergrund.
/// </summary>
public static class SystemMessageBannerHelper
{
    public static Color GetAccentColor(SystemMessageSeverity severity)
    {
        // Any severity other than Warning or Critical, including values not named here, gets the
        // default color; GetLabel uses the same fallback.
        return severity switch
        {
            SystemMessageSeverity.Warning => Color.FromRgb(0xFF, 0xC1, 0x07),
            SystemMessageSeverity.Critical => Color.FromRgb(0xFF, 0x17, 0x44),
            _ => Color.FromRgb(0x21, 0x96, 0xF3)
        };
    }

    public static string GetLabel(SystemMessageSeverity severity)
    {
        return severity switch
        {
            SystemMessageSeverity.Warning => "Warnung",
            SystemMessageSeverity.Critical => "Kritisch",
            _ => "Hinweis"
        };
    }

    /// <summary>
    /// Setzt Border, Badge und Text im Banner. Der Banner-Hintergrund wird transparent gesetzt.
    /// </summary>
    public static void Apply(
        Border banner,
        TextBlock severityTextBlock,
        TextBlock messageTextBlock,
        SystemMessageDefinition definition)
    {
        var accent = new SolidColorBrush(GetAccentColor(definition.Severity));

        banner.Visibility = Visibility.Visible;
        banner.Background = Brushes.Transparent;
        banner.BorderBrush = accent;
        // Clearing Effect removes any effect left on the banner by earlier styling.
        banner.Effect = null;

        severityTextBlock.Text = GetLabel(definition.Severity);
        severityTextBlock.Foreground = accent;

        messageTextBlock.Text = definition.Message.Trim();
        messageTextBlock.Foreground = accent;
    }

    public static void ApplyAccent(
        Border banner,
        TextBlock severityTextBlock,
        TextBlock messageTextBlock,
        Color accent,
        double opacity)
    {
        // For example, 0.2 becomes 0.45 and 1.3 becomes 1.0, so the accent never fades below 45 %.
        // Opacity is set on one brush shared by all three elements, so background, layout and
        // texts stay as they were.
        opacity = Math.Clamp(opacity, 0.45, 1.0);
        var brush = new SolidColorBrush(accent) { Opacity = opacity };

        banner.BorderBrush = brush;
        severityTextBlock.Foreground = brush;
        messageTextBlock.Foreground = brush;
    }

    public static void Hide(Border banner)
    {
        // Collapsed releases the banner's layout space; its brushes and texts are left untouched.
        banner.Visibility = Visibility.Collapsed;
    }
}
