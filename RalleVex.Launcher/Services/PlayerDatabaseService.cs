/*
 * Reads live-server and changelog data from the launcher API and maps the JSON into model objects.
 * Each public fetch takes one property of the response and deserializes it case-insensitively
 * through Deserialize. GetLiveOnlineAccountsAsync builds on GetLiveOnlineCharactersAsync by
 * collapsing character rows into one row per account.
 */
using System.Text.Json;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class PlayerDatabaseService
{
    private readonly LauncherApiClient _api;

    public PlayerDatabaseService(SecretsService secretsService)
    {
        _api = new LauncherApiClient();
    }

    public async Task<IReadOnlyList<LiveOnlineCharacterRow>> GetLiveOnlineCharactersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _api.GetOnlineAsync(cancellationToken);
        // A JSON null array becomes an empty list; a missing characters property throws from
        // GetProperty and is not caught here.
        return Deserialize<IReadOnlyList<LiveOnlineCharacterRow>>(response.GetProperty("characters"))
               ?? Array.Empty<LiveOnlineCharacterRow>();
    }

    public async Task<IReadOnlyList<LiveOnlineAccountRow>> GetLiveOnlineAccountsAsync(CancellationToken cancellationToken = default)
    {
        var rows = await GetLiveOnlineCharactersAsync(cancellationToken);
        // Rows are grouped by exact SteamId64 match, the name is taken from each group's first row
        // in response order, and the accounts are sorted by that name ignoring case. For example,
        // rows (A, "Zed"), (A, "Anna") and (B, "Bea") give B/Bea, then A/Zed.
        return rows.GroupBy(r => r.SteamId64, StringComparer.Ordinal)
            .Select(group => new LiveOnlineAccountRow
            {
                SteamId64 = group.Key,
                FallbackName = group.First().Character.Name
            })
            .OrderBy(account => account.FallbackName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<ChangelogEntry>> GetVisibleChangelogsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _api.GetChangelogsAsync(cancellationToken);
        var entries = Deserialize<IReadOnlyList<ChangelogEntry>>(response.GetProperty("entries"))
                      ?? Array.Empty<ChangelogEntry>();
        // Each entry is copied into a new object with its three item lists passed through
        // ChangelogBlobParser.NormalizeItems; every other field carries over unchanged.
        return entries
            .Select(entry => new ChangelogEntry
            {
                Id               = entry.Id,
                Number           = entry.Number,
                Title            = entry.Title,
                PackageName      = entry.PackageName,
                PackageColor     = entry.PackageColor,
                ArmaSyncRequired = entry.ArmaSyncRequired,
                IsMajor          = entry.IsMajor,
                PublishDate      = entry.PublishDate,
                NewItems         = ChangelogBlobParser.NormalizeItems(entry.NewItems),
                ChangeItems      = ChangelogBlobParser.NormalizeItems(entry.ChangeItems),
                BugfixItems      = ChangelogBlobParser.NormalizeItems(entry.BugfixItems)
            })
            .ToList();
    }

    /// <summary>
    /// It works on the element's raw JSON text, so any single property of a response can be
    /// deserialized on its own.
    /// </summary>
    private static T? Deserialize<T>(JsonElement element)
        => JsonSerializer.Deserialize<T>(element.GetRawText(), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
}

public sealed class LiveOnlineCharacterRow
{
    /// <summary>
    /// Empty defaults keep properties non-null when the JSON omits them.
    /// </summary>
    public string SteamId64 { get; init; } = string.Empty;
    public PlayerCharacter Character { get; init; } = new();
}

public sealed class LiveOnlineAccountRow
{
    public string SteamId64 { get; init; } = string.Empty;
    public string FallbackName { get; init; } = string.Empty;
}
