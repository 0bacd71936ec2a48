/*
 * Every launcher request goes through one private SendAsync. It joins the normalized base URL with
 * a relative path and sends an optional body as JSON. Each failure becomes an
 * InvalidOperationException: an error status, no connection, a timeout, a body that is not JSON,
 * or a root that is not an object. The public methods only choose the method, the path and the
 * body, and they escape the ids placed in paths and queries. All instances share one static
 * HttpClient, so the services that each create their own client still send through the same one.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Client of the launcher web API. Every call returns the root JSON object of the answer; a failed
/// call throws with a German message that the callers show or log. The base URL is the argument,
/// else the environment variable RALLEVEX_API_URL, else the community hub.
/// </summary>
public sealed class LauncherApiClient
{
    public const string DefaultBaseUrl = "https://hub.example/api/launcher/";

    /// <summary>
    /// Shared by every instance. Its 15-second limit ends a slow call with a TaskCanceledException,
    /// which SendAsync reports as a timeout.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly string _baseUrl;

    public LauncherApiClient(string? baseUrl = null)
    {
        // A null, empty or whitespace argument falls through to RALLEVEX_API_URL. That variable is
        // used whenever it is non-empty, even if it holds only whitespace. If it is unset or
        // empty, DefaultBaseUrl is used.
        var url = !string.IsNullOrWhiteSpace(baseUrl)
            ? baseUrl
            : Environment.GetEnvironmentVariable("RALLEVEX_API_URL") is { Length: > 0 } fromEnvironment
                ? fromEnvironment
                : DefaultBaseUrl;
        // Forces exactly one trailing slash, because SendAsync joins strings rather than resolving
        // URIs. A base ending in "launcher" would otherwise give "launchergate/…". A base ending
        // in "launcher//" also ends with a single slash.
        _baseUrl = url.TrimEnd('/') + "/";
    }

    /// <summary>
    /// False only when the chosen base is not an absolute URI; DefaultBaseUrl always passes.
    /// </summary>
    public bool IsConfigured => Uri.TryCreate(_baseUrl, UriKind.Absolute, out _);

    /// <summary>
    /// Escaping keeps an id that contains a slash or a question mark inside its one path segment
    /// instead of changing the path.
    /// </summary>
    public Task<JsonElement> GetGateAsync(string steamId64, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "gate/" + Uri.EscapeDataString(steamId64), null, cancellationToken);

    public Task<JsonElement> GetOnlineAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "online", null, cancellationToken);

    public Task<JsonElement> GetChangelogsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "changelogs", null, cancellationToken);

    public Task<JsonElement> GetDiscordAnnouncementsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "discord/announcements", null, cancellationToken);

    public Task<JsonElement> GetNewsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "news", null, cancellationToken);

    public Task<JsonElement> GetSteamSummaryAsync(string steamId64, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "steam/summary/" + Uri.EscapeDataString(steamId64), null, cancellationToken);

    public Task<JsonElement> GetSteamSummariesAsync(IReadOnlyList<string> steamIds64, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "steam/summaries", new { steamIds = steamIds64 }, cancellationToken);

    public Task<JsonElement> InsertSupportVideoAsync(object body, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "support-videos", body, cancellationToken);

    public Task<JsonElement> GetSupportVideosAsync(string steamId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "support-videos?steamId=" + Uri.EscapeDataString(steamId), null, cancellationToken);

    public Task<JsonElement> GetSupportVideoAsync(string steamId, int id, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, $"support-videos/{id}?steamId={Uri.EscapeDataString(steamId)}", null, cancellationToken);

    public Task<JsonElement> GetEulaAcceptanceAsync(string steamId64, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, "eula/" + Uri.EscapeDataString(steamId64), null, cancellationToken);

    public Task<JsonElement> SaveEulaAcceptanceAsync(object body, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "eula", body, cancellationToken);

    /// <summary>
    /// An empty object is posted, so this POST still carries a JSON body of {}.
    /// </summary>
    public Task<JsonElement> RedactExpiredConsentIpsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "eula/redact-ips", new { }, cancellationToken);

    public Task<JsonElement> LogAccessAsync(object body, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "access-log", body, cancellationToken);

    public Task<JsonElement> LogHardwareAsync(object body, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "hardware-log", body, cancellationToken);

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // A null body sends no content, as in every GET here. The request and its content are
        // disposed when the method leaves.
        using var request = new HttpRequestMessage(method, _baseUrl + path)
        {
            Content = body is null ? null : JsonContent.Create(body)
        };

        try
        {
            using var response = await HttpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check so that the text of an error answer can go
            // into the message.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 404 on gate/x whose body is {"error":"y"} gives "… Fehler 404 bei
                // gate/x: y". If the body has no readable error text, the reason phrase takes its
                // place. This exception is not one of the caught types below, so it leaves the
                // method unchanged.
                throw new InvalidOperationException(
                    $"Launcher-API meldet Fehler {(int)response.StatusCode} bei {path}: {ReadError(text) ?? response.ReasonPhrase}");
            }

            // A body that is not JSON throws JsonException here, which is caught below. Valid JSON
            // that is null, an array or a plain value fails the object check instead.
            var root = JsonSerializer.Deserialize<JsonElement>(text);
            return root.ValueKind == JsonValueKind.Object
                ? root
                : throw new InvalidOperationException($"Launcher-API lieferte keine gültige Antwort für {path}.");
        }
        catch (HttpRequestException ex)
        {
            // Covers connection, name-lookup and TLS failures. The message names the base URL
            // rather than the path.
            throw new InvalidOperationException($"Launcher-API nicht erreichbar ({_baseUrl}): {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates HttpClient's timeout from cancellation by the caller. When the
            // caller's token was cancelled, the filter fails and the TaskCanceledException
            // propagates unchanged.
            throw new InvalidOperationException($"Launcher-API antwortet nicht (Zeitüberschreitung bei {path}).", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Launcher-API lieferte ungültiges JSON für {path}.", ex);
        }
    }

    /// <summary>The "error" text of an error answer, when it is JSON and has one.</summary>
    private static string? ReadError(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            // Text that is not JSON gives null, so the message falls back to the reason phrase.
            return null;
        }
    }
}
