/*
 * Fetches the news answer and deserializes its articles array case-insensitively into NewsArticle
 * items. A JSON null array gives an empty list, while an answer without an articles property
 * throws from GetProperty.
 */
using System.Text.Json;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

/// <summary>Articles of the hub's News tab, as the launcher API lists them.</summary>
public sealed class NewsService
{
    private readonly LauncherApiClient _api = new();

    public async Task<IReadOnlyList<NewsArticle>> GetLatestNewsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _api.GetNewsAsync(cancellationToken);
        return response.GetProperty("articles").Deserialize<IReadOnlyList<NewsArticle>>(
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? Array.Empty<NewsArticle>();
    }
}
