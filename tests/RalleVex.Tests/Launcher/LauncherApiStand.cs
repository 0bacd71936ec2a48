/*
 * Hosts the launcher API stub in process for the launcher-api collection and exports its address
 * through environment variables that the launcher services read. Disposal unsets those variables
 * again.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using RalleVex.Stubs.LauncherApi;

namespace RalleVex.Tests.Launcher;

/// <summary>
/// Runs the stand-in of stubs/LauncherApi in process on a free 127.0.0.1 port and points the
/// launcher's API client and Steam sign-in at it, as RALLEVEX_API_URL and RALLEVEX_STEAM_OPENID_URL.
/// </summary>
public sealed class LauncherApiStand : IAsyncLifetime
{
    public const string SignInSteamId = "76561198000000001";

    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public LauncherApiStore Store => _app!.Services.GetRequiredService<LauncherApiStore>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; the real address is read back from the server
        // features after StartAsync.
        _app = LauncherApiStub.Create(["--urls", "http://127.0.0.1:0", "--SignInSteamId", SignInSteamId]);
        await _app.StartAsync();
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // These are process-wide variables, so services built after this point talk to the stub.
        Environment.SetEnvironmentVariable("RALLEVEX_API_URL", BaseUrl + "/api/launcher/");
        Environment.SetEnvironmentVariable("RALLEVEX_STEAM_OPENID_URL", BaseUrl + "/openid/login");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("RALLEVEX_API_URL", null);
        Environment.SetEnvironmentVariable("RALLEVEX_STEAM_OPENID_URL", null);
        await _app!.DisposeAsync();
    }
}

[CollectionDefinition("launcher-api")]
public sealed class LauncherApiCollection : ICollectionFixture<LauncherApiStand>;
