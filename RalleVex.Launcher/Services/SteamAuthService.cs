/*
 * Drives a Steam OpenID 2.0 sign-in and looks up player profile data. CreateLoginUrl builds the
 * redirect to the OpenID endpoint. After the browser returns, ValidateCallbackAsync takes the
 * numeric id from openid.claimed_id and asks the same endpoint to confirm the signed response. It
 * then adds a persona name and avatar from the launcher API. The summary lookups catch every
 * exception and yield null or an empty list, so callers must treat missing profile data as
 * non-fatal. ParseQueryString and the two BuildQueryString overloads carry the OpenID fields
 * through percent-encoding in both directions.
 */
using System.Net.Http;
using System.Collections.Specialized;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalleVex.Launcher.Services;

public sealed class SteamAuthService
{
    /// <summary>
    /// Captures the digits after /openid/id/ in a claimed id and matches both http and https forms.
    /// The pattern is not anchored, so the URL can also sit inside a longer string.
    /// </summary>
    private static readonly Regex SteamIdRegex = new(@"https?://steamcommunity\.com/openid/id/(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Used for the verification POST. A request running past 8 seconds throws out of
    /// ValidateCallbackAsync, which does not catch it.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Supplies the profile summaries; every call to it below is wrapped in a catch-all handler.
    /// </summary>
    private readonly LauncherApiClient _api = new(null);

    /// <summary>
    /// Steam's OpenID endpoint; the environment variable RALLEVEX_STEAM_OPENID_URL points it at
    /// another server.
    /// </summary>
    private static string OpenIdEndpoint =>
        Environment.GetEnvironmentVariable("RALLEVEX_STEAM_OPENID_URL") is { Length: > 0 } url
            ? url
            : "https://steamcommunity.com/openid/login";

    public SteamAuthService(SecretsService secretsService)
    {
    }

    public string CreateLoginUrl(string returnUrl)
    {
        var realm = new Uri(returnUrl).GetLeftPart(UriPartial.Authority);
        // Setting identity and claimed_id to identifier_select lets the provider pick the account.
        // The real id only comes back in the callback's claimed_id.
        var query = BuildQueryString(new Dictionary<string, string>
        {
            ["openid.ns"] = "http://specs.openid.net/auth/2.0",
            ["openid.mode"] = "checkid_setup",
            ["openid.return_to"] = returnUrl,
            ["openid.realm"] = realm,
            ["openid.identity"] = "http://specs.openid.net/auth/2.0/identifier_select",
            ["openid.claimed_id"] = "http://specs.openid.net/auth/2.0/identifier_select"
        });

        return OpenIdEndpoint + "?" + query;
    }

    public async Task<SteamAuthResult?> ValidateCallbackAsync(string callbackUrl, CancellationToken cancellationToken = default)
    {
        // The whole callback query is parsed so that every signed openid.* field can be sent back
        // unchanged for verification.
        var uri = new Uri(callbackUrl);
        var query = ParseQueryString(uri.Query);
        var claimedId = query["openid.claimed_id"] ?? string.Empty;
        // Without a recognisable Steam id there is nothing to verify, so the method returns null
        // before any network call.
        var match = SteamIdRegex.Match(claimedId);
        if (!match.Success)
            return null;

        var steamId64 = match.Groups[1].Value;
        // Changing only the mode turns the echoed assertion into a direct verification request.
        // The provider answers it with key:value lines that include is_valid.
        query["openid.mode"] = "check_authentication";
        using var content = new StringContent(BuildQueryString(query), Encoding.UTF8, "application/x-www-form-urlencoded");
        using var response = await _httpClient.PostAsync(OpenIdEndpoint, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // This is a substring test on the body, so any response lacking is_valid:true, including
        // an error page, counts as a failed login.
        if (!body.Contains("is_valid:true", StringComparison.OrdinalIgnoreCase))
            return null;

        // If the profile lookup fails it yields null, and the result falls back to the numeric id
        // as display name with no avatar.
        var summary = await GetPlayerSummaryAsync(steamId64, cancellationToken);
        return new SteamAuthResult
        {
            SteamId64 = steamId64,
            PersonaName = summary?.PersonaName ?? steamId64,
            AvatarUrl = summary?.AvatarUrl
        };
    }

    public async Task<string?> GetPersonaNameAsync(string steamId64, CancellationToken cancellationToken = default)
    {
        var summary = await GetPlayerSummaryAsync(steamId64, cancellationToken);
        return summary?.PersonaName;
    }

    public async Task<SteamPlayerSummary?> GetPlayerSummaryAsync(string steamId64, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any failure here is caught below and reported as null. That includes a missing
            // personaName property, since GetProperty throws on it.
            var json = await _api.GetSteamSummaryAsync(steamId64, cancellationToken);
            var persona = json.GetProperty("personaName").GetString() ?? steamId64;
            // avatarUrl is optional and becomes null when the property is absent.
            var avatar = json.TryGetProperty("avatarUrl", out var avEl) ? avEl.GetString() : null;
            return new SteamPlayerSummary { PersonaName = persona, AvatarUrl = avatar };
        }
        catch
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<SteamPlayerSummaryEntry>> GetPlayerSummariesAsync(IReadOnlyList<string> steamIds64, CancellationToken cancellationToken = default)
    {
        // Empty input returns at once without a request.
        if (steamIds64.Count == 0) return Array.Empty<SteamPlayerSummaryEntry>();

        try
        {
            var json = await _api.GetSteamSummariesAsync(steamIds64, cancellationToken);

            // The summaries array is reserialised and then deserialised case-insensitively, so
            // camelCase JSON binds to the entry properties. A JSON null array becomes an empty
            // list.
            var summariesJson = json.GetProperty("summaries").GetRawText();
            return JsonSerializer.Deserialize<IReadOnlyList<SteamPlayerSummaryEntry>>(summariesJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? Array.Empty<SteamPlayerSummaryEntry>();
        }
        catch
        {
            return Array.Empty<SteamPlayerSummaryEntry>();
        }
    }

    /// <summary>
    /// Splits on &amp; and then on the first =, so a=b=c gives key a the value b=c, and a key
    /// without = gets an empty value. A repeated key keeps only its last value, because the indexer
    /// replaces it. Uri.UnescapeDataString leaves + as it is.
    /// </summary>
    private static NameValueCollection ParseQueryString(string queryString)
    {
        var values = new NameValueCollection();
        var raw = queryString.TrimStart('?');
        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Escapes each key and value with Uri.EscapeDataString and joins the pairs with &amp;, keeping
    /// the input order.
    /// </summary>
    private static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> values) =>
        string.Join("&", values.Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value)));

    /// <summary>
    /// Adapts a NameValueCollection to the pair overload, dropping null keys and turning null
    /// values into empty strings.
    /// </summary>
    private static string BuildQueryString(NameValueCollection values) =>
        BuildQueryString(values.AllKeys.Where(k => k is not null)
            .Select(k => new KeyValuePair<string, string>(k!, values[k] ?? string.Empty)));
}

/// <summary>
/// Outcome of a verified login. ValidateCallbackAsync sets PersonaName to the id when no profile is
/// available.
/// </summary>
public sealed class SteamAuthResult
{
    public string SteamId64 { get; init; } = string.Empty;
    public string PersonaName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
}

public sealed class SteamPlayerSummary
{
    public string PersonaName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
}

/// <summary>
/// Element shape of the summaries array; its properties bind case-insensitively in
/// GetPlayerSummariesAsync.
/// </summary>
public sealed class SteamPlayerSummaryEntry
{
    public string SteamId64 { get; init; } = string.Empty;
    public string PersonaName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
}
