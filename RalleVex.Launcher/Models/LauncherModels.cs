/*
 * Holds the launcher's saved settings and the read-only records for announcements, EULA acceptance
 * and hardware info, whose computed properties turn raw data into German display text. The update
 * channel is stored as two booleans rather than the enum. GetLauncherChannel and
 * SetLauncherChannel convert between the two forms, so callers can work with the enum alone.
 */
using System;
using System.Collections.Generic;

namespace RalleVex.Launcher.Models;

public enum LauncherChannel
{
    Live,
    Dev,
    Vanilla
}

public sealed class LauncherSettings
{
    public string Arma3ExePath { get; set; } = string.Empty;
    public string ModsDirectory { get; set; } = string.Empty;
    public bool UseDevChannel { get; set; }
    public bool UseVanillaChannel { get; set; }
    public bool IncludeOptionalMod { get; set; } = true;
    /// <summary>
    /// Default concurrency limits for downloads and file checks; nothing here enforces a minimum or
    /// maximum.
    /// </summary>
    public int MaxParallelDownloads { get; set; } = 10;
    public int MaxParallelChecks { get; set; } = 10;
    public bool UseNoSplash { get; set; } = true;
    public bool UseNoLogs { get; set; } = true;
    public bool UseEnableHt { get; set; } = true;
    public bool UseHighPriority { get; set; } = true;
    public bool UseSkipIntro { get; set; }
    public bool UseNoPause { get; set; }
    public bool UseShowScriptErrors { get; set; }
    /// <summary>
    /// Default argument string, kept apart from the individual Use* booleans above.
    /// </summary>
    public string LaunchParameters { get; set; } = "-useBE -noLauncher -noSplash -noLogs -enableHT -high";
    public bool LaunchParametersMigrated { get; set; }
    public string? LastSteamId { get; set; }
    public string? LastSteamPersonaName { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    /// <summary>
    /// Ids the user has read, one list per hub tab with unread badges.
    /// </summary>
    public List<string> ReadAnnouncementIds { get; set; } = new();
    public List<string> ReadNewsIds { get; set; } = new();
    public List<string> ReadChangelogIds { get; set; } = new();

    /// <summary>
    /// Vanilla takes precedence over Dev, so both flags true yields Vanilla and neither flag set
    /// yields Live.
    /// </summary>
    public LauncherChannel GetLauncherChannel() =>
        UseVanillaChannel ? LauncherChannel.Vanilla :
            UseDevChannel ? LauncherChannel.Dev :
            LauncherChannel.Live;

    /// <summary>
    /// Writes both flags on every call, so choosing Live clears both and the pair never holds two
    /// true values after this runs.
    /// </summary>
    public void SetLauncherChannel(LauncherChannel channel)
    {
        UseVanillaChannel = channel == LauncherChannel.Vanilla;
        UseDevChannel = channel == LauncherChannel.Dev;
    }
}

public sealed record DiscordEmbedField(string Name, string Value, bool Inline);

public sealed record DiscordEmbedContent(
    string? Title,
    string? Description,
    int? Color,
    IReadOnlyList<DiscordEmbedField> Fields,
    string? ImageUrl,
    string? ThumbnailUrl);

public sealed record DiscordAttachmentContent(string FileName, string Url);

public sealed record DiscordAnnouncement
{
    public string Id { get; init; } = string.Empty;
    public string AuthorName { get; init; } = string.Empty;
    public DateTime PublishedAt { get; init; }
    public string Content { get; init; } = string.Empty;
    public IReadOnlyList<DiscordEmbedContent> Embeds { get; init; } = Array.Empty<DiscordEmbedContent>();
    public IReadOnlyList<DiscordAttachmentContent> Attachments { get; init; } = Array.Empty<DiscordAttachmentContent>();
    public string MessageUrl { get; init; } = string.Empty;

    public string ListTitle => $"Ankündigung von {AuthorName}";
    /// <summary>
    /// A default PublishedAt (DateTime.MinValue) means no date is known; otherwise the value is
    /// converted to local time and shown as day.month.year hours:minutes.
    /// </summary>
    public string PublishedLabel => PublishedAt == default ? "Unbekanntes Datum" : PublishedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Whitespace-only Content counts as empty, so an announcement with only blank text and no
    /// embeds or attachments has nothing to show.
    /// </summary>
    public bool HasVisibleContent => !string.IsNullOrWhiteSpace(Content) || Embeds.Count > 0 || Attachments.Count > 0;
}

public sealed record LauncherEulaAcceptance
{
    public string Version { get; init; } = string.Empty;
    public DateTime AcceptedAt { get; init; }
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Rejection is stored in Text itself, as the exact case-sensitive marker "Abgelehnt", rather
    /// than in a separate flag.
    /// </summary>
    public bool IsRejected => string.Equals(Text, "Abgelehnt", StringComparison.Ordinal);
}

public sealed record LauncherHardwareSnapshot
{
    /// <summary>
    /// Each field defaults to "Unbekannt", so any part that was never filled in shows as unknown
    /// instead of blank.
    /// </summary>
    public string Cpu { get; init; } = "Unbekannt";
    public string Ram { get; init; } = "Unbekannt";
    public string Gpu { get; init; } = "Unbekannt";
}
