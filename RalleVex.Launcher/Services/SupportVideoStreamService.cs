/*
 * Offers a disposable streaming service whose Start always throws NotSupportedException and whose
 * StreamUrl is always empty. Stop and Dispose do nothing, so only the static extension-to-MIME
 * mapping does real work.
 */
using System.IO;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Veraltet: SFTP-Streaming ist nicht verfügbar; Videos werden über den öffentlichen Video-Link geladen.
/// </summary>
public sealed class SupportVideoStreamService : IDisposable
{
    public SupportVideoStreamService(SecretsService secretsService)
    {
    }

    public string StreamUrl => string.Empty;

    public void Start(string remotePath, string contentType = "video/mp4")
    {
        throw new NotSupportedException(
            "SFTP-Streaming ist nicht verfügbar. Verwende den öffentlichen Video-Link.");
    }

    public void Stop()
    {
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Matches the extension case-insensitively, so "Clip.MOV" gives "video/quicktime". An unknown
    /// or missing extension falls back to "video/mp4".
    /// </summary>
    public static string ResolveContentType(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            ".webm" => "video/webm",
            ".mkv" => "video/x-matroska",
            ".avi" => "video/x-msvideo",
            ".mov" => "video/quicktime",
            ".wmv" => "video/x-ms-wmv",
            _ => "video/mp4"
        };
    }
}
