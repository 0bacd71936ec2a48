/*
 * Builds the German remark texts for the access log and posts one entry, holding the Steam id,
 * persona name and remark, through LauncherApiClient. The server's answer is dropped, so only a
 * thrown failure reaches the caller.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

/// <summary>Remarks for the access log, one per launcher action and channel.</summary>
public static class LauncherAccessRemarks
{
    public static string ModSyncCheck(LauncherChannel channel) => $"Mod-Daten geprüft · Kanal {channel}";

    public static string ModDownload(LauncherChannel channel) => $"Mod-Download gestartet · Kanal {channel}";

    public static string ArmaLaunch(LauncherChannel channel) => $"Arma 3 gestartet · Kanal {channel}";
}

public sealed class LauncherAccessLogService
{
    private readonly LauncherApiClient _api = new();

    /// <summary>
    /// The anonymous object's property names become the JSON field names of the access-log body as
    /// they stand.
    /// </summary>
    public Task LogAccessAsync(string steamId64, string personaName, string remark, CancellationToken cancellationToken = default)
        => _api.LogAccessAsync(new { steamId64, personaName, remark }, cancellationToken);
}
