/*
 * Sends a remote video link to the downloader for its source type. The link is checked first, so
 * unsupported or malformed input fails before any transfer starts.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class SupportVideoRemoteDownloadService
{
    private readonly SupportVideoMedalDownloadService _medalDownloadService = new();

    public Task<string> DownloadAsync(string sourceUrl, SupportVideoSourceType sourceType, string outputDirectory, IProgress<SupportVideoTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ValidateSourceUrl(sourceUrl, sourceType);
        // Only Medal links are handled. Because the method is not async, any other type throws at
        // the call itself instead of returning a faulted task.
        return sourceType switch
        {
            SupportVideoSourceType.Medal => _medalDownloadService.DownloadAsync(sourceUrl, outputDirectory, progress, cancellationToken),
            _ => throw new InvalidOperationException("Dieser Link-Typ wird nicht unterstützt.")
        };
    }

    /// <summary>
    /// For Medal, this reuses ExtractClipId and discards the id, so the same messages appear here
    /// and at download time. Other types only need a non-blank string.
    /// </summary>
    public static void ValidateSourceUrl(string sourceUrl, SupportVideoSourceType sourceType)
    {
        if (string.IsNullOrWhiteSpace(sourceUrl))
            throw new InvalidOperationException("Bitte gib einen gültigen Link ein.");

        if (sourceType == SupportVideoSourceType.Medal)
            _ = SupportVideoMedalDownloadService.ExtractClipId(sourceUrl);
    }
}
