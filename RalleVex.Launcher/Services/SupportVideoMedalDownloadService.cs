/*
 * Downloads a Medal.tv clip as an MP4 into a local folder and reports progress along the way.
 * DownloadAsync takes the clip id from the page link, resolves a direct video URL through the
 * Medal.tv content API, then streams the body to medal_{id}.mp4 in 256 KB chunks.
 * ResolveDownloadUrlAsync prefers the contentUrl field. If that fails, it falls back to the
 * socialVideoUrl endpoint and takes the address the request ended on. Bad links and missing URLs
 * surface as InvalidOperationException, and HTTP error statuses as HttpRequestException.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class SupportVideoMedalDownloadService
{
    /// <summary>
    /// One client serves both the API lookups and the file download, each bounded by the ten-minute
    /// timeout.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public async Task<string> DownloadAsync(string sourceUrl, string outputDirectory, IProgress<SupportVideoTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checking the link first means a bad URL throws before the folder is created or any
        // request is sent.
        var clipId = ExtractClipId(sourceUrl);
        Directory.CreateDirectory(outputDirectory);
        progress?.Report(new SupportVideoTransferProgress
        {
            Phase = "Download",
            Message = "Medal.tv-Clip wird abgerufen...",
            BytesTransferred = 0,
            TotalBytes = 0
        });

        var downloadUrl = await ResolveDownloadUrlAsync(clipId, cancellationToken);
        // File.Create overwrites an existing file with the same name, so downloading the same clip
        // again replaces it.
        var outputPath = Path.Combine(outputDirectory, $"medal_{clipId}.mp4");

        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered in
        // memory first.
        using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header this stays 0. Progress then uses the byte count so far
        // as the total, so 512 KB received reports 512 of 512 KB, and Math.Max keeps the total at
        // least 1.
        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = File.Create(outputPath);

        var buffer = new byte[256 * 1024];
        long downloaded = 0;
        int read;
        while ((read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            downloaded += read;
            progress?.Report(new SupportVideoTransferProgress
            {
                Phase = "Download",
                Message = "Medal.tv-Video wird heruntergeladen...",
                BytesTransferred = downloaded,
                TotalBytes = totalBytes > 0 ? totalBytes : Math.Max(downloaded, 1)
            });
        }

        // The final report sets the total equal to the bytes received, so it always shows
        // completion, even if the header promised a different size.
        progress?.Report(new SupportVideoTransferProgress
        {
            Phase = "Download",
            Message = "Medal.tv-Download abgeschlossen.",
            BytesTransferred = downloaded,
            TotalBytes = downloaded
        });

        return outputPath;
    }

    private async Task<string> ResolveDownloadUrlAsync(string clipId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"https://medal.tv/api/content/{clipId}");
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("User-Agent", "RalleVex-Launcher/1.0");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        // An empty contentUrl, or one that points to the privacy-protected-guest address, is
        // skipped, and the socialVideoUrl endpoint is tried instead.
        if (root.TryGetProperty("contentUrl", out var contentUrlEl))
        {
            var contentUrl = contentUrlEl.GetString();
            if (!string.IsNullOrWhiteSpace(contentUrl) &&
                !contentUrl.Contains("privacy-protected-guest", StringComparison.OrdinalIgnoreCase))
            {
                return contentUrl;
            }
        }

        // /content/{id} can serve privacy-protected placeholder metadata for guests.
        using var fallbackRequest = new HttpRequestMessage(HttpMethod.Get, $"https://medal.tv/api/content/{clipId}/socialVideoUrl");
        fallbackRequest.Headers.TryAddWithoutValidation("Accept", "application/json");
        fallbackRequest.Headers.TryAddWithoutValidation("User-Agent", "RalleVex-Launcher/1.0");
        using var fallbackResponse = await _httpClient.SendAsync(fallbackRequest, cancellationToken);
        fallbackResponse.EnsureSuccessStatusCode();

        // After redirects are followed, RequestMessage holds the last request sent, so its URI is
        // the video address. The Location header is only read when that is missing.
        var finalUrl = fallbackResponse.RequestMessage?.RequestUri?.ToString();
        if (string.IsNullOrWhiteSpace(finalUrl))
            finalUrl = fallbackResponse.Headers.Location?.ToString();
        if (string.IsNullOrWhiteSpace(finalUrl))
            throw new InvalidOperationException("Medal.tv lieferte keine Download-URL für diesen Clip.");

        return finalUrl;
    }

    public static string ExtractClipId(string sourceUrl)
    {
        if (string.IsNullOrWhiteSpace(sourceUrl))
            throw new InvalidOperationException("Bitte gib einen gültigen Medal.tv-Link ein.");

        if (!Uri.TryCreate(sourceUrl.Trim(), UriKind.Absolute, out var uri))
            throw new InvalidOperationException("Bitte gib einen gültigen Medal.tv-Link ein.");

        if (!uri.Host.Contains("medal.tv", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Bitte gib einen gültigen Medal.tv-Link ein.");

        // Takes the segment after the first clips or clip segment, so /games/x/clips/abc123/title
        // yields abc123. The loop stops one segment early, so a path ending in clips has no id and
        // is rejected.
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (segments[i].Equals("clips", StringComparison.OrdinalIgnoreCase) ||
                segments[i].Equals("clip", StringComparison.OrdinalIgnoreCase))
            {
                var clipId = segments[i + 1].Trim();
                if (!string.IsNullOrWhiteSpace(clipId))
                    return clipId;
            }
        }

        throw new InvalidOperationException("Bitte gib einen gültigen Medal.tv-Link ein (z. B. medal.tv/.../clips/...).");
    }
}
