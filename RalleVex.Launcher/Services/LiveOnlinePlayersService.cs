/*
 * Lists the players who currently have characters online, one entry per Steam account. Character
 * rows come from the player database, are grouped by normalised Steam ID, and the group keys are
 * sent in one batch request for Steam profile summaries. Each group becomes an entry with its
 * characters sorted by name, a display name taken from the Steam persona name or a character-name
 * fallback, and the avatar when a summary exists. The finished list is sorted by display name,
 * ignoring case under the current culture.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class LiveOnlinePlayersService
{
    private readonly PlayerDatabaseService _playerDatabaseService;
    private readonly SteamAuthService _steamAuthService;

    public LiveOnlinePlayersService(PlayerDatabaseService playerDatabaseService, SteamAuthService steamAuthService)
    {
        _playerDatabaseService = playerDatabaseService;
        _steamAuthService = steamAuthService;
    }

    public async Task<IReadOnlyList<LiveOnlinePlayer>> GetLiveOnlinePlayersAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _playerDatabaseService.GetLiveOnlineCharactersAsync(cancellationToken);
        // With no online characters, no Steam request is made at all.
        if (rows.Count == 0)
        {
            return Array.Empty<LiveOnlinePlayer>();
        }

        // One group per normalised Steam ID, so a player with several characters online appears
        // once and the group key matches the normalised summary keys below.
        var grouped = rows.GroupBy(row => SteamIdNormalizer.NormalizeSteamId64(row.SteamId64) ?? row.SteamId64, StringComparer.Ordinal).ToList();
        // Blank keys are left out of the Steam lookup, but their groups still become entries with
        // the fallback name.
        var steamIds = grouped
            .Select(group => group.Key)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();

        var summaries = await _steamAuthService.GetPlayerSummariesAsync(steamIds, cancellationToken);
        // Summary IDs are normalised like the group keys, falling back to the raw ID, so the
        // dictionary lookup below matches them.
        var summaryById = summaries.ToDictionary(
            summary => SteamIdNormalizer.NormalizeSteamId64(summary.SteamId64) ?? summary.SteamId64,
            summary => summary,
            StringComparer.Ordinal);

        return grouped
            .Select(group =>
            {
                var steamId = group.Key;
                var characters = group
                    .Select(row => row.Character)
                    .OrderBy(c => c.Name)
                    .ToList();

                // Characters are already sorted by name, so the fallback is the alphabetically
                // first character's name, or the Steam ID if that name is null.
                var fallbackName = characters.FirstOrDefault()?.Name ?? steamId;
                if (summaryById.TryGetValue(steamId, out var summary))
                {
                    return new LiveOnlinePlayer
                    {
                        SteamId64 = steamId,
                        DisplayName = string.IsNullOrWhiteSpace(summary.PersonaName) ? fallbackName : summary.PersonaName,
                        AvatarUrl = summary.AvatarUrl,
                        Characters = characters,
                    };
                }

                // Without a Steam summary the entry has no avatar and shows the fallback name.
                return new LiveOnlinePlayer
                {
                    SteamId64 = steamId,
                    DisplayName = fallbackName,
                    AvatarUrl = null,
                    Characters = characters,
                };
            })
            .OrderBy(player => player.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
