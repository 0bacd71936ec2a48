using System.Text.Json.Serialization;

namespace RalleVex.Core.Models;

/// <summary>
/// Contents of a mod folder's manifest.json. Written and read with camelCase names by
/// ManifestService; Files needs its setter so that reading fills the list.
/// </summary>
public sealed class ModManifest
{
    public DateTime GeneratedUtc { get; set; }

    public string ModFolder { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;

    public string? Version { get; set; }

    public List<ManifestFileEntry> Files { get; set; } = new();
}

/// <summary>
/// One manifest entry. For a PBO, Path is the zip ("addons/a.pbo.zip") and Hash/Size describe the
/// zip, while ExtractTo and ExtractHash describe the unpacked PBO.
/// </summary>
public sealed class ManifestFileEntry
{
    public string Path { get; set; } = string.Empty;

    public string Hash { get; set; } = string.Empty;

    public long Size { get; set; }

    public string? ExtractTo { get; set; }

    public string? ExtractHash { get; set; }

    [JsonIgnore]
    public bool IsPboZipEntry => Path.EndsWith(".pbo.zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>ExtractTo when set, else Path without its trailing ".zip".</summary>
    public string ResolveExtractTo()
    {
        if (!string.IsNullOrWhiteSpace(ExtractTo))
            return ExtractTo;

        return Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? Path[..^4] : Path;
    }

    /// <summary>Hash of the file as it lies on disk after a sync: the unpacked PBO for zip entries.</summary>
    public string ResolveContentHash() =>
        IsPboZipEntry && !string.IsNullOrWhiteSpace(ExtractHash) ? ExtractHash : Hash;
}
