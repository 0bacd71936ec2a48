/*
 * Holds the current terms and privacy versions and wraps the launcher API's EULA endpoints. It
 * reads the stored acceptance, saves a new one stamped with these versions and the looked-up
 * public IP, and asks the server to blank expired IPs. Reading and saving both go through Read,
 * which takes the answer's acceptance object. A freshly saved record passes
 * HasAcceptedCurrentVersionAsync, because SaveAcceptanceAsync sends TermsVersion, the value that
 * IsCurrentVersion compares against.
 */
using System.Text.Json;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class LauncherEulaConstants
{
    public const string TermsVersion = "1.2";
    public const string PrivacyVersion = "1.1";

    /// <summary>
    /// The comparison is ordinal after trimming: " 1.2 " matches, while "1.20", "1.2a" and null do
    /// not.
    /// </summary>
    public static bool IsCurrentVersion(string? version) =>
        string.Equals(version?.Trim(), TermsVersion, StringComparison.Ordinal);
}

/// <summary>
/// The server-side record of the consent: read, saved with the public IP as proof, and the IPs of
/// expired records blanked by the server.
/// </summary>
public sealed class LauncherEulaService
{
    private readonly LauncherApiClient _api = new();

    public async Task<bool> HasAcceptedCurrentVersionAsync(string steamId64, CancellationToken cancellationToken = default)
    {
        var acceptance = await GetCurrentAcceptanceAsync(steamId64, cancellationToken);
        // All four conditions must hold. A missing record, a rejected one, an older terms version
        // or an AcceptedAt equal to DateTime.MinValue each count as not accepted.
        return acceptance is not null
               && !acceptance.IsRejected
               && LauncherEulaConstants.IsCurrentVersion(acceptance.Version)
               && acceptance.AcceptedAt != DateTime.MinValue;
    }

    /// <summary>Null when the server holds no record for the account.</summary>
    public async Task<LauncherEulaAcceptance?> GetCurrentAcceptanceAsync(string steamId64, CancellationToken cancellationToken = default)
    {
        var response = await _api.GetEulaAcceptanceAsync(steamId64, cancellationToken);
        return Read(response);
    }

    public async Task<LauncherEulaAcceptance> SaveAcceptanceAsync(string steamId64, string personaName, string hubVersion, CancellationToken cancellationToken = default)
    {
        var ip = await PublicIpLookup.TryGetPublicIpAsync(cancellationToken);
        var response = await _api.SaveEulaAcceptanceAsync(new
        {
            steamId64,
            personaName,
            hubVersion,
            termsVersion = LauncherEulaConstants.TermsVersion,
            privacyVersion = LauncherEulaConstants.PrivacyVersion,
            ip
        }, cancellationToken);
        // An answer without an acceptance object throws, so a successful save never returns null.
        return Read(response) ?? throw new InvalidOperationException("Launcher-API hat die Zustimmung nicht bestätigt.");
    }

    public Task RedactExpiredConsentIpsAsync() => _api.RedactExpiredConsentIpsAsync();

    /// <summary>
    /// A missing acceptance property or a JSON null gives null. Case-insensitive matching lets the
    /// server's field names bind regardless of casing.
    /// </summary>
    private static LauncherEulaAcceptance? Read(JsonElement response) =>
        response.TryGetProperty("acceptance", out var acceptance) && acceptance.ValueKind == JsonValueKind.Object
            ? acceptance.Deserialize<LauncherEulaAcceptance>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            : null;
}
