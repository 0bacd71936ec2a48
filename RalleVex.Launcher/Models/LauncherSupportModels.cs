/*
 * Describes support videos exchanged with the launcher's API and reports progress while they
 * transfer. Display properties derive German labels from the raw fields. FormatBytes serves both
 * FileSizeLabel and any other byte count. Percent turns transfer counts into a bounded value.
 */
using System;
using System.Text.Json.Serialization;

namespace RalleVex.Launcher.Models;

/// <summary>
/// Sent to the API in lower case ("upload", "youtube", "medal"); read back by name or number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SupportVideoSourceType
{
    Upload,
    YouTube,
    Medal
}

public sealed class LauncherSupportVideo
{
    public int Id { get; init; }
    public string AccessToken { get; init; } = string.Empty;
    public string SteamId { get; init; } = string.Empty;
    public string SteamName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public SupportVideoSourceType SourceType { get; init; }
    public string? SourceUrl { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string RemotePath { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public string PublicWatchUrl { get; init; } = string.Empty;
    public DateTime UploadedAt { get; init; }

    /// <summary>
    /// A null, empty or whitespace URL shows a placeholder instead of a blank link.
    /// </summary>
    public string PublicWatchUrlDisplay => string.IsNullOrWhiteSpace(PublicWatchUrl)
        ? "Kein Link konfiguriert"
        : PublicWatchUrl;
    public string ListTitle => $"{UploadedAt:dd.MM.yyyy · HH:mm}";
    public string ListSubtitle => $"{SourceTypeLabel} · {FileSizeLabel}";
    /// <summary>
    /// Any value other than YouTube or Medal, including Upload, is labelled as a file upload.
    /// </summary>
    public string SourceTypeLabel => SourceType switch
    {
        SupportVideoSourceType.YouTube => "YouTube",
        SupportVideoSourceType.Medal => "Medal.tv",
        _ => "Datei-Upload"
    };
    public string FileSizeLabel => FormatBytes(FileSize);

    /// <summary>
    /// Steps by 1024, so 1536 bytes gives "1.5 KB" and 1048576 gives "1.0 MB"; GB keeps two
    /// decimals, and the decimal separator follows the current culture.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1073741824) return $"{bytes / 1048576.0:0.0} MB";
        return $"{bytes / 1073741824.0:0.00} GB";
    }
}

public sealed class SupportVideoTransferProgress
{
    public long BytesTransferred { get; init; }
    public long TotalBytes { get; init; }
    public string Phase { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// A zero or negative total returns 0 to avoid dividing by zero, and overshoot is clamped, so
    /// 150 of 100 bytes reports 100.
    /// </summary>
    public double Percent => TotalBytes <= 0
        ? 0
        : Math.Clamp(BytesTransferred * 100.0 / TotalBytes, 0, 100);
}
