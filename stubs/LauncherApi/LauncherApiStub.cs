// Stand-in for the launcher web API (under /api/launcher/) and Steam's OpenID 2.0 endpoint (under
// /openid/login). It answers from the JSON files in data/ and keeps what is posted in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RalleVex.Stubs.LauncherApi;

/// <summary>
/// What the stand-in holds: the data files, and the EULA records, logs, support videos and issued
/// OpenID signatures that were posted since it started.
/// </summary>
public sealed class LauncherApiStore
{
    private readonly string _dataDirectory;

    public LauncherApiStore(string dataDirectory, string? signInSteamId)
    {
        _dataDirectory = dataDirectory;
        SupportVideos = Load("support-videos.json");
        SignInSteamId = signInSteamId ?? Load("users.json")[0]!["steamId64"]!.GetValue<string>();
    }

    /// <summary>The account the OpenID stand-in signs in (setting SignInSteamId, else the first user).</summary>
    public string SignInSteamId { get; set; }

    public ConcurrentDictionary<string, JsonObject> EulaAcceptances { get; } = new();

    public ConcurrentQueue<JsonObject> AccessLog { get; } = new();

    public ConcurrentQueue<JsonObject> HardwareLog { get; } = new();

    public JsonArray SupportVideos { get; }

    /// <summary>Signature → claimed id, for each sign-in answer not yet checked.</summary>
    public ConcurrentDictionary<string, string> IssuedSignatures { get; } = new();

    public JsonArray Load(string fileName) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, fileName)))!.AsArray();
}

public static class LauncherApiStub
{
    private const string ClaimedIdPrefix = "https://steamcommunity.com/openid/id/";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = new LauncherApiStore(
            builder.Configuration["DataDirectory"] ?? Path.Combine(AppContext.BaseDirectory, "data"),
            builder.Configuration["SignInSteamId"]);
        var retention = TimeSpan.FromDays(builder.Configuration.GetValue("ConsentIpRetentionDays", 90));
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        var api = app.MapGroup("/api/launcher");

        api.MapGet("/gate/{steamId64}", (string steamId64) =>
        {
            var user = FindBy(store.Load("users.json"), "steamId64", steamId64);
            return user is null
                ? new JsonObject { ["allowed"] = false, ["reason"] = "not_registered" }
                : new JsonObject { ["allowed"] = user["allowed"]!.DeepClone(), ["reason"] = user["reason"]?.DeepClone() };
        });

        api.MapGet("/online", () => new JsonObject { ["characters"] = store.Load("online.json") });

        api.MapGet("/changelogs", () => new JsonObject
        {
            ["entries"] = new JsonArray(store.Load("changelogs.json")
                .Where(entry => entry!["visible"]?.GetValue<bool>() != false)
                .Select(entry => entry!.DeepClone())
                .ToArray())
        });

        api.MapGet("/discord/announcements", () => new JsonObject
        {
            ["announcements"] = NewestFirst(store.Load("announcements.json"), "publishedAt")
        });

        api.MapGet("/news", () => new JsonObject { ["articles"] = NewestFirst(store.Load("news.json"), "publishedAt") });

        api.MapGet("/steam/summary/{steamId64}", (string steamId64) =>
            FindBy(store.Load("steam-profiles.json"), "steamId64", steamId64) is { } profile
                ? Results.Ok(profile.DeepClone())
                : NotFound("Steam-Profil unbekannt."));

        api.MapPost("/steam/summaries", (JsonObject body) =>
        {
            var ids = body["steamIds"]!.AsArray().Select(id => id!.GetValue<string>()).ToHashSet();
            return new JsonObject
            {
                ["summaries"] = new JsonArray(store.Load("steam-profiles.json")
                    .Where(profile => ids.Contains(profile!["steamId64"]!.GetValue<string>()))
                    .Select(profile => profile!.DeepClone())
                    .ToArray())
            };
        });

        api.MapGet("/support-videos", (string steamId) =>
        {
            lock (store.SupportVideos)
            {
                return new JsonObject
                {
                    ["videos"] = NewestFirst(
                        new JsonArray(store.SupportVideos.Where(video => Text(video, "steamId") == steamId).Select(video => video!.DeepClone()).ToArray()),
                        "uploadedAt")
                };
            }
        });

        api.MapPost("/support-videos", (JsonObject body) =>
        {
            lock (store.SupportVideos)
            {
                var video = body.DeepClone().AsObject();
                video["id"] = store.SupportVideos.Select(existing => existing!["id"]!.GetValue<int>()).DefaultIfEmpty(0).Max() + 1;
                video["publicWatchUrl"] = string.Empty;
                video["uploadedAt"] = DateTime.UtcNow;
                store.SupportVideos.Add(video);
                return new JsonObject { ["video"] = video.DeepClone() };
            }
        });

        api.MapGet("/eula/{steamId64}", (string steamId64) => new JsonObject
        {
            ["acceptance"] = store.EulaAcceptances.TryGetValue(steamId64, out var record) ? record.DeepClone() : null
        });

        api.MapPost("/eula", (JsonObject body) =>
        {
            var record = new JsonObject
            {
                ["steamId64"] = Text(body, "steamId64"),
                ["personaName"] = Text(body, "personaName"),
                ["hubVersion"] = Text(body, "hubVersion"),
                ["version"] = Text(body, "termsVersion"),
                ["privacyVersion"] = Text(body, "privacyVersion"),
                ["ip"] = Text(body, "ip"),
                ["acceptedAt"] = DateTime.UtcNow,
                ["text"] = "Akzeptiert",
            };
            store.EulaAcceptances[Text(body, "steamId64")] = record;
            return new JsonObject { ["acceptance"] = record.DeepClone() };
        });

        api.MapPost("/eula/redact-ips", () =>
        {
            var expired = store.EulaAcceptances.Values
                .Where(record => DateTime.UtcNow - record["acceptedAt"]!.GetValue<DateTime>() > retention && Text(record, "ip") != "")
                .ToList();
            expired.ForEach(record => record["ip"] = string.Empty);
            return new JsonObject { ["redacted"] = expired.Count };
        });

        api.MapPost("/access-log", (JsonObject body) => Log(store.AccessLog, body));
        api.MapPost("/hardware-log", (JsonObject body) => Log(store.HardwareLog, body));

        // OpenID step 1: the browser comes with checkid_setup and goes back to return_to, signed
        // in as the configured account, with a signature only this instance knows.
        app.MapGet("/openid/login", (HttpRequest request) =>
        {
            var returnTo = request.Query["openid.return_to"].ToString();
            if (request.Query["openid.mode"] != "checkid_setup" || !Uri.IsWellFormedUriString(returnTo, UriKind.Absolute))
                return Results.BadRequest("checkid_setup mit openid.return_to erwartet.");

            // Steam signs in whoever logs in on its own page; this stub asks nothing and always
            // claims SignInSteamId.
            var claimedId = ClaimedIdPrefix + store.SignInSteamId;
            // Random bytes, unlike Steam, whose sig is an HMAC over the signed fields with an
            // association key.
            var signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(20));
            store.IssuedSignatures[signature] = claimedId;
            var answer = new Dictionary<string, string>
            {
                ["openid.ns"] = "http://specs.openid.net/auth/2.0",
                ["openid.mode"] = "id_res",
                ["openid.op_endpoint"] = $"{request.Scheme}://{request.Host}/openid/login",
                ["openid.claimed_id"] = claimedId,
                ["openid.identity"] = claimedId,
                ["openid.return_to"] = returnTo,
                ["openid.response_nonce"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + Guid.NewGuid().ToString("N")[..8],
                ["openid.assoc_handle"] = "1234567890",
                ["openid.signed"] = "signed,op_endpoint,claimed_id,identity,return_to,response_nonce,assoc_handle",
                ["openid.sig"] = signature,
            };
            var query = string.Join("&", answer.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
            return Results.Redirect(returnTo + (returnTo.Contains('?') ? "&" : "?") + query);
        });

        // OpenID step 2: a signature is valid once, and only for the claimed id it was issued with.
        app.MapPost("/openid/login", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // Steam verifies the signature over every signed field. This stub only checks that the
            // sig was issued and belongs to the claimed id, and it compares none of the other
            // fields.
            var valid = form["openid.mode"] == "check_authentication"
                        && store.IssuedSignatures.TryRemove(form["openid.sig"].ToString(), out var claimedId)
                        && claimedId == form["openid.claimed_id"];
            return Results.Text($"ns:http://specs.openid.net/auth/2.0\nis_valid:{(valid ? "true" : "false")}\n");
        });

        return app;
    }

    private static JsonObject Log(ConcurrentQueue<JsonObject> log, JsonObject body)
    {
        body["receivedAt"] = DateTime.UtcNow;
        log.Enqueue(body);
        return new JsonObject { ["ok"] = true };
    }

    private static JsonObject? FindBy(JsonArray items, string key, string value) =>
        items.FirstOrDefault(item => Text(item, key) == value)?.AsObject();

    private static string Text(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? string.Empty;

    private static JsonArray NewestFirst(JsonArray items, string dateKey) =>
        new(items.OrderByDescending(item => item![dateKey]!.GetValue<DateTime>()).Select(item => item!.DeepClone()).ToArray());

    private static IResult NotFound(string error) => Results.NotFound(new JsonObject { ["error"] = error });
}
