/*
 * Runs the launcher's API-backed services against the in-process stub: the access gate, EULA
 * consent, access and hardware logs, the online player list, changelogs, announcements, news,
 * support videos, and Steam sign-in through OpenID. Expected values come from the data the stub
 * serves. Tests that write data read it back either through the service or directly from the
 * stand's store.
 */
using System.Net;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;

namespace RalleVex.Tests.Launcher;

/// <summary>The launcher's API-backed services against the stand-in of stubs/LauncherApi.</summary>
[Collection("launcher-api")]
public sealed class LauncherApiTests(LauncherApiStand stand)
{
    private const string Ralle = "76561198000000001";
    private readonly SecretsService _secrets = new();

    [Fact]
    public async Task GateAllowsRefusesWithReasonAndFailsWithoutTheServer()
    {
        var gate = new PlatformUserGateService(_secrets);

        // The gate answers per Steam id: the first id is allowed, another is refused with a block
        // reason whose user message comes from the formatter, and a third is unknown to the stub.
        Assert.True((await gate.CheckAsync(Ralle)).IsAllowed);
        var refused = await gate.CheckAsync("76561198000000003");
        Assert.Equal(("onboarding", false), (refused.BlockReason, refused.IsAllowed));
        Assert.Equal(PlatformUserGateReasonFormatter.ToUserMessage("onboarding"), refused.UserMessage);
        Assert.Equal("not_registered", (await gate.CheckAsync("76561198000000009")).BlockReason);

        var apiUrl = Environment.GetEnvironmentVariable("RALLEVEX_API_URL");
        // Pointing the API variable at an address where nothing answers makes the check report
        // CheckFailed with an error detail instead of throwing; the finally block restores the
        // stand's URL for later tests.
        Environment.SetEnvironmentVariable("RALLEVEX_API_URL", "http://127.0.0.1:9/api/launcher/");
        try
        {
            var failed = await new PlatformUserGateService(_secrets).CheckAsync(Ralle);
            Assert.True(failed.CheckFailed);
            Assert.StartsWith("Launcher-API: Launcher-API nicht erreichbar", failed.ErrorDetail);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALLEVEX_API_URL", apiUrl);
        }
    }

    [Fact]
    public async Task ConsentIsRecordedOnTheServer()
    {
        var eula = new LauncherEulaService();
        const string steamId = "76561198000000002";
        // This id starts without consent, so both reads report nothing before the save.
        Assert.False(await eula.HasAcceptedCurrentVersionAsync(steamId));
        Assert.Null(await eula.GetCurrentAcceptanceAsync(steamId));

        await eula.SaveAcceptanceAsync(steamId, "Vex", "1.04");

        Assert.True(await eula.HasAcceptedCurrentVersionAsync(steamId));
        var acceptance = await eula.GetCurrentAcceptanceAsync(steamId);
        // The stored version comes from the service rather than from the 1.04 passed to the save,
        // and the privacy version is read from the stand's store.
        Assert.Equal("1.2", acceptance!.Version);
        Assert.False(acceptance.IsRejected);
        Assert.Equal("1.1", stand.Store.EulaAcceptances[steamId]["privacyVersion"]!.GetValue<string>());
    }

    [Fact]
    public async Task AccessAndHardwareLogsReachTheServer()
    {
        var remark = LauncherAccessRemarks.ArmaLaunch(LauncherChannel.Dev);
        await new LauncherAccessLogService().LogAccessAsync(Ralle, "Ralle", remark);
        await new LauncherHardwareLogService().LogHardwareAsync(
            Ralle, new LauncherHardwareSnapshot { Cpu = "Ryzen 7", Ram = "32 GB", Gpu = "RTX 4070" }, "1.04");

        // Both log entries are checked directly in the stand's store.
        Assert.Contains(stand.Store.AccessLog, entry => entry["remark"]!.GetValue<string>() == remark);
        var hardware = stand.Store.HardwareLog.Last();
        Assert.Equal(("Ryzen 7", "32 GB", "RTX 4070", "1.04"), (
            hardware["cpu"]!.GetValue<string>(), hardware["ram"]!.GetValue<string>(),
            hardware["gpu"]!.GetValue<string>(), hardware["hubVersion"]!.GetValue<string>()));
    }

    [Fact]
    public async Task OnlinePlayersAreGroupedByAccountWithTheirProfiles()
    {
        var service = new LiveOnlinePlayersService(new PlayerDatabaseService(_secrets), new SteamAuthService(_secrets));

        var players = await service.GetLiveOnlinePlayersAsync();

        // Players are grouped by account, and each account's characters are listed under it.
        Assert.Equal(new[] { "Ralle", "Vex" }, players.Select(player => player.DisplayName));
        Assert.Equal(new[] { "Anna Ralle", "Max Ralle" }, players[0].Characters.Select(character => character.Name));
        // The server lists Vex's id as "…0002.0"; it still finds the profile.
        Assert.Equal(("76561198000000002", "https://avatars.example/vex.jpg"), (players[1].SteamId64, players[1].AvatarUrl));
    }

    [Fact]
    public async Task ChangelogAnnouncementsAndNewsAreRead()
    {
        var changelogs = await new PlayerDatabaseService(_secrets).GetVisibleChangelogsAsync();
        // Changelogs arrive newest first, with items split into new, changed and bugfix lists; an
        // empty category gives an empty list.
        Assert.Equal(new[] { "1.12", "1.11" }, changelogs.Select(entry => entry.Number));
        Assert.Equal(new[] { "Neue Fahrzeuge", "Schnee auf Altis" }, changelogs[0].NewItems);
        Assert.Empty(changelogs[0].ChangeItems);
        Assert.Equal(new[] { "Absturz beim Tanken behoben" }, changelogs[0].BugfixItems);

        var announcements = await new DiscordAnnouncementsService(_secrets).GetLatestAnnouncementsAsync();
        // Prepare turns a raw announcement into a list title, embeds with fields, attachments, and
        // content lines made of inline segments such as strong text.
        var detail = DiscordDetailPreparer.Prepare(announcements[0]);
        Assert.Equal("Ankündigung von Ralle", detail.ListTitle);
        Assert.Equal(0x3498DB, detail.Embeds.Single().Color);
        Assert.Equal(new[] { "Beginn", "Ende" }, detail.Embeds[0].Fields.Select(field => field.Name));
        Assert.Equal("plan.png", detail.Attachments.Single().FileName);
        Assert.Contains(detail.Content.Lines.SelectMany(line => line), segment => segment.Kind == PreparedInlineKind.Strong && segment.Text == "Wartung");
        // A timestamp past the year 9999 stays as markup; double-encoded umlauts are repaired.
        Assert.Equal("Ende <t:999999999999>", DiscordMarkupDecoder.Decode("Ende <t:999999999999>"));
        var doubleEncoded = System.Text.Encoding.UTF8.GetBytes("GrÃ¼ÃŸe");
        Assert.Equal("Grüße", GermanTextNormalizer.DecodeDatabaseText(doubleEncoded));

        var news = await new NewsService().GetLatestNewsAsync();
        // News also arrives newest first, each article with a formatted published label.
        Assert.Equal(new[] { "news-7", "news-6" }, news.Select(article => article.Id));
        Assert.StartsWith("Veröffentlicht am", news[0].PublishedLabel);
    }

    [Fact]
    public async Task InsertedSupportVideoIsListedForItsAccount()
    {
        var service = new LauncherSupportVideoService(_secrets);
        // Inserts a row using a fresh access token from the service, then lists videos by the
        // account id to find it again.
        var inserted = await service.InsertAsync(
            await service.GenerateUniqueAccessTokenAsync(), Ralle, "Ralle", "neu.mp4", "/support/neu.mp4",
            null, SupportVideoSourceType.Upload, null, 1024);

        var videos = await service.GetForSteamAsync(Ralle);

        Assert.Contains(videos, video => video.Id == inserted.Id && video.FileName == "neu.mp4");
    }

    [Fact]
    public async Task SteamSignInThroughOpenIdGivesTheAccountAndRefusesAForgedSignature()
    {
        var steam = new SteamAuthService(_secrets);
        // Redirects are not followed, so the stub's redirect to the callback can be read from the
        // Location header instead of requesting the callback address.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var redirect = await browser.GetAsync(steam.CreateLoginUrl("http://127.0.0.1:7/steam/callback/"));
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        var callback = redirect.Headers.Location!.ToString();

        // Replacing the openid.sig value makes validation return null, while the untouched
        // callback yields the account the stand was started with.
        var forged = System.Text.RegularExpressions.Regex.Replace(callback, "openid.sig=[^&]+", "openid.sig=Zm9yZ2Vk");
        Assert.Null(await steam.ValidateCallbackAsync(forged));

        var user = await steam.ValidateCallbackAsync(callback);
        Assert.Equal((LauncherApiStand.SignInSteamId, "Ralle"), (user!.SteamId64, user.PersonaName));
    }
}
