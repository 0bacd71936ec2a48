/*
 * Stores and fetches support video records for a Steam ID through the launcher API client and
 * turns the JSON responses into LauncherSupportVideo objects. InsertAsync sends the metadata and
 * reads back the stored record. The two getters skip the network call entirely when the Steam ID
 * is blank, returning an empty list or null. Every response element goes through Read, which
 * matches property names case-insensitively.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class LauncherSupportVideoService
{
    private readonly LauncherApiClient _api = new(null);

    public LauncherSupportVideoService(SecretsService secretsService)
    {
    }

    /// <summary>
    /// Returns an already-completed task, so awaiting it does no work.
    /// </summary>
    public Task EnsureSchemaAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// The token is a new GUID in "N" format: 32 lowercase hex digits without hyphens.
    /// </summary>
    public Task<string> GenerateUniqueAccessTokenAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Guid.NewGuid().ToString("N"));

    public async Task<LauncherSupportVideo> InsertAsync(string accessToken, string steamId, string steamName,
        string fileName, string remotePath, string? description, SupportVideoSourceType sourceType,
        string? sourceUrl, long fileSize, CancellationToken cancellationToken = default)
    {
        var result = await _api.InsertSupportVideoAsync(new
        {
            accessToken,
            steamId,
            steamName,
            fileName,
            remotePath,
            description,
            sourceType = sourceType.ToString().ToLowerInvariant(),
            sourceUrl,
            fileSize
        }, cancellationToken);
        // GetProperty throws KeyNotFoundException if the response has no "video" property.
        return Read(result.GetProperty("video"));
    }

    public async Task<IReadOnlyList<LauncherSupportVideo>> GetForSteamAsync(string steamId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(steamId))
        {
            return Array.Empty<LauncherSupportVideo>();
        }

        var result = await _api.GetSupportVideosAsync(steamId, cancellationToken);
        // Each array element is deserialized on its own; one element that reads as JSON null makes
        // Read throw and fails the whole call.
        return result.GetProperty("videos").EnumerateArray().Select(Read).ToArray();
    }

    public async Task<LauncherSupportVideo?> GetByIdForSteamAsync(int id, string steamId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(steamId))
        {
            return null;
        }

        var result = await _api.GetSupportVideoAsync(steamId, id, cancellationToken);
        return Read(result.GetProperty("video"));
    }

    private static LauncherSupportVideo Read(System.Text.Json.JsonElement element)
    {
        // The element is turned back into raw JSON text and deserialized with case-insensitive
        // property matching; a JSON null yields a null object, which becomes an
        // InvalidOperationException.
        var raw = element.GetRawText();
        return System.Text.Json.JsonSerializer.Deserialize<LauncherSupportVideo>(raw,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Video-Antwort war ungültig.");
    }
}
