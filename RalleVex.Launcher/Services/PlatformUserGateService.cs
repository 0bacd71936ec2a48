/*
 * Asks the launcher API whether a player may use the launcher and turns the answer into one of
 * three results: allowed, blocked with a code, or failed with an error text.
 * PlatformUserGateReasonFormatter maps those block codes to German messages for the user.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class PlatformUserGateReasonFormatter
{
    public const string DisplayName = "Control-Panel";
    public const string ControlPanelUrl = "https://controlpanel.example/";

    /// <summary>
    /// Unknown codes are shown raw in parentheses, so a new code from the server still reaches the
    /// user.
    /// </summary>
    public static string ToUserMessage(string? blockReason) => blockReason switch
    {
        null or "" => "Du bist noch nicht im Control-Panel registriert oder die Prüfung lieferte kein Ergebnis.",
        "deactivated" => "Dein Control-Panel-Account ist deaktiviert.",
        "onboarding" => "Das Control-Panel-Onboarding ist noch nicht abgeschlossen.",
        "missing_links" => "Discord- oder E-Mail-Verknüpfung fehlt im Control-Panel.",
        "stale_connections" => "Deine Verknüpfungen im Control-Panel müssen erneuert werden.",
        "left_discord" => "Du bist nicht mehr auf dem RalleVex-Discord-Server.",
        "not_registered" => "Du bist noch nicht im Control-Panel registriert.",
        "check_failed" => "Die Control-Panel-Prüfung konnte nicht durchgeführt werden.",
        _ => $"Zugriff gesperrt ({blockReason})."
    };
}

public sealed class PlatformUserGateService
{
    private readonly LauncherApiClient _api = new();

    public PlatformUserGateService(SecretsService secretsService)
    {
    }

    public async Task<PlatformUserGateResult> CheckAsync(string steamId64, CancellationToken cancellationToken = default)
    {
        // A blank ID fails before any request is sent.
        if (string.IsNullOrWhiteSpace(steamId64))
            return PlatformUserGateResult.Failed("Steam-ID fehlt.");

        try
        {
            var response = await _api.GetGateAsync(steamId64, cancellationToken);
            var allowed   = response.GetProperty("allowed").GetBoolean();
            var reason = response.TryGetProperty("reason", out var r) ? r.GetString() : null;
            // A block without a usable reason, whether it is missing, JSON null or blank, is
            // reported as not_registered.
            return allowed
                ? PlatformUserGateResult.AllowedResult()
                : PlatformUserGateResult.Blocked(string.IsNullOrWhiteSpace(reason) ? "not_registered" : reason!);
        }
        catch (Exception ex)
        {
            // Request errors, a missing or non-boolean allowed field, and cancellation all end
            // here as a failed result instead of an exception.
            return PlatformUserGateResult.Failed("Launcher-API: " + ex.Message);
        }
    }
}
