/*
 * Holds one fixed twelve-colour palette per launcher channel and publishes the selected palette as
 * application-wide brushes. GetPalette maps a channel to its palette. ApplyPaletteResources writes
 * a fresh SolidColorBrush for each colour into Application.Current.Resources under the string keys
 * declared below. XAML that looks these keys up with DynamicResource picks up the new brushes when
 * the channel changes, while StaticResource lookups keep the brush they first resolved. The bool
 * overloads only know Dev and Live, so Vanilla is reachable only through LauncherChannel.
 */
using System.Windows;
using System.Windows.Media;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Kanalspezifische Farbpaletten für Live, Dev und Vanilla.
/// Live ist gelblich/orange, Dev blau und Vanilla violett; die dunklen Flächen sind pro Kanal leicht eingefärbt.
/// </summary>
public static class LauncherTheme
{
    /// <summary>
    /// Resource keys shared with XAML; renaming one breaks every lookup that still uses the old
    /// string.
    /// </summary>
    public const string AccentBrushKey = "AccentBrush";
    public const string AccentLightBrushKey = "AccentLightBrush";
    public const string AccentDarkBrushKey = "AccentDarkBrush";
    public const string AccentForegroundBrushKey = "AccentForegroundBrush";
    public const string SurfaceDarkBrushKey = "SurfaceDarkBrush";
    public const string SurfaceMidBrushKey = "SurfaceMidBrush";
    public const string SurfaceElevatedBrushKey = "SurfaceElevatedBrush";
    public const string BorderNeutralBrushKey = "BorderNeutralBrush";
    public const string MutedTextBrushKey = "MutedTextBrush";
    public const string SecondaryTextBrushKey = "SecondaryTextBrush";
    public const string PrimaryTextBrushKey = "PrimaryTextBrush";
    public const string TrackDarkBrushKey = "TrackDarkBrush";

    /// <summary>
    /// Each palette is built once at type initialization; being a record struct, every read hands
    /// the caller a copy.
    /// </summary>
    public static ChannelPalette LivePalette { get; } = new(
        Accent: Color.FromRgb(0xFF, 0x9A, 0x3C),
        AccentLight: Color.FromRgb(0xFF, 0xB3, 0x47),
        AccentDark: Color.FromRgb(0xFF, 0x78, 0x1E),
        AccentForeground: Color.FromRgb(0x0D, 0x11, 0x17),
        Muted: Color.FromRgb(0x88, 0x88, 0x90),        // #888890
        SurfaceDark: Color.FromRgb(0x16, 0x16, 0x1A),
        SurfaceMid: Color.FromRgb(0x20, 0x20, 0x26),
        SurfaceElevated: Color.FromRgb(0x2A, 0x2A, 0x30),
        Border: Color.FromRgb(0x3E, 0x3E, 0x46),
        TextPrimary: Color.FromRgb(0xE8, 0xE8, 0xEC),
        TextSecondary: Color.FromRgb(0xA8, 0xA8, 0xB0),
        TrackDark: Color.FromRgb(0x12, 0x12, 0x16));

    public static ChannelPalette DevPalette { get; } = new(
        Accent: Color.FromRgb(0x4A, 0x90, 0xD9),
        AccentLight: Color.FromRgb(0x5B, 0xA0, 0xE9),
        AccentDark: Color.FromRgb(0x3A, 0x78, 0xBE),
        AccentForeground: Color.FromRgb(0xFF, 0xFF, 0xFF),
        Muted: Color.FromRgb(0x8C, 0x9E, 0xBC),        // #8C9EBC
        SurfaceDark: Color.FromRgb(0x14, 0x16, 0x1C),
        SurfaceMid: Color.FromRgb(0x1E, 0x22, 0x2A),
        SurfaceElevated: Color.FromRgb(0x28, 0x2E, 0x38),
        Border: Color.FromRgb(0x3A, 0x42, 0x52),
        TextPrimary: Color.FromRgb(0xE8, 0xEC, 0xF4),
        TextSecondary: Color.FromRgb(0xA4, 0xB0, 0xC4),
        TrackDark: Color.FromRgb(0x10, 0x12, 0x18));

    public static ChannelPalette VanillaPalette { get; } = new(
        Accent: Color.FromRgb(0xA8, 0x55, 0xF7),
        AccentLight: Color.FromRgb(0xC0, 0x84, 0xFC),
        AccentDark: Color.FromRgb(0x7E, 0x22, 0xCE),
        AccentForeground: Color.FromRgb(0xFF, 0xFF, 0xFF),
        Muted: Color.FromRgb(0x9C, 0x8C, 0xB4),        // #9C8CB4
        SurfaceDark: Color.FromRgb(0x18, 0x14, 0x1E),
        SurfaceMid: Color.FromRgb(0x22, 0x1C, 0x2C),
        SurfaceElevated: Color.FromRgb(0x2C, 0x24, 0x38),
        Border: Color.FromRgb(0x44, 0x3A, 0x52),
        TextPrimary: Color.FromRgb(0xEC, 0xE8, 0xF4),
        TextSecondary: Color.FromRgb(0xB0, 0xA4, 0xC4),
        TrackDark: Color.FromRgb(0x12, 0x0E, 0x18));

    /// <summary>
    /// Dev and Vanilla get their own palettes; Live and any other value, including an undefined
    /// enum number, fall back to the Live palette.
    /// </summary>
    public static ChannelPalette GetPalette(LauncherChannel channel) => channel switch
    {
        LauncherChannel.Dev => DevPalette,
        LauncherChannel.Vanilla => VanillaPalette,
        _ => LivePalette
    };

    /// <summary>
    /// false maps to Live, never to Vanilla.
    /// </summary>
    public static ChannelPalette GetPalette(bool isDev)
        => isDev ? DevPalette : LivePalette;

    /// <summary>
    /// Despite the name, this applies the whole theme, surfaces and text included, not just the
    /// accent brushes.
    /// </summary>
    public static void ApplyAccentResources(LauncherChannel channel)
    {
        ApplyThemeResources(channel);
    }

    public static void ApplyAccentResources(bool isDev)
    {
        ApplyThemeResources(isDev);
    }

    public static void ApplyThemeResources(LauncherChannel channel)
    {
        ApplyPaletteResources(GetPalette(channel));
    }

    public static void ApplyThemeResources(bool isDev)
    {
        // Routes through the channel overload so bool and enum callers share one path.
        ApplyThemeResources(isDev ? LauncherChannel.Dev : LauncherChannel.Live);
    }

    private static void ApplyPaletteResources(ChannelPalette palette)
    {
        // Requires a running WPF Application; Application.Current is null otherwise and this line
        // would throw.
        var resources = Application.Current.Resources;
        // Each call assigns new brush objects instead of changing the colour of existing ones, so
        // an element that already captured an old brush keeps showing it.
        resources[AccentBrushKey] = new SolidColorBrush(palette.Accent);
        resources[AccentLightBrushKey] = new SolidColorBrush(palette.AccentLight);
        resources[AccentDarkBrushKey] = new SolidColorBrush(palette.AccentDark);
        resources[AccentForegroundBrushKey] = new SolidColorBrush(palette.AccentForeground);
        resources[SurfaceDarkBrushKey] = new SolidColorBrush(palette.SurfaceDark);
        resources[SurfaceMidBrushKey] = new SolidColorBrush(palette.SurfaceMid);
        resources[SurfaceElevatedBrushKey] = new SolidColorBrush(palette.SurfaceElevated);
        // Member names and keys differ here: Border goes to BorderNeutralBrush, Muted to
        // MutedTextBrush, and TextPrimary and TextSecondary to PrimaryTextBrush and
        // SecondaryTextBrush.
        resources[BorderNeutralBrushKey] = new SolidColorBrush(palette.Border);
        resources[MutedTextBrushKey] = new SolidColorBrush(palette.Muted);
        resources[SecondaryTextBrushKey] = new SolidColorBrush(palette.TextSecondary);
        resources[PrimaryTextBrushKey] = new SolidColorBrush(palette.TextPrimary);
        resources[TrackDarkBrushKey] = new SolidColorBrush(palette.TrackDark);
    }
}

/// <summary>
/// Value type with generated member-wise equality, so two palettes with identical colours compare
/// equal; each member is written to exactly one resource key in ApplyPaletteResources.
/// </summary>
public readonly record struct ChannelPalette(
    Color Accent,
    Color AccentLight,
    Color AccentDark,
    Color AccentForeground,
    Color Muted,
    Color SurfaceDark,
    Color SurfaceMid,
    Color SurfaceElevated,
    Color Border,
    Color TextPrimary,
    Color TextSecondary,
    Color TrackDark);
