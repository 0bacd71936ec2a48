/*
 * Runs ClientUpdateCoordinator against the shared FTP server, with an install folder at version
 * 1.04 and a served release at 1.10. It checks that the update is marked required and that the
 * pending post-install flag is cleared. It then checks that the download puts the served files and
 * the served release blob into the staging folder.
 */
using RalleVex.Core.Services;
using RalleVex.Launcher.Services;
using RalleVex.Tests.Core;

namespace RalleVex.Tests.Launcher;

[Collection("ftp")]
public sealed class ClientUpdateCoordinatorFtpTests : IDisposable
{
    private readonly FtpServer _ftp;
    private readonly ModTree _tree = new();

    public ClientUpdateCoordinatorFtpTests(FtpServer ftp)
    {
        _ftp = ftp;
        _ftp.Clear();
    }

    public void Dispose() => _tree.Dispose();

    [Fact]
    public async Task HigherServedReleaseIsMandatoryAndIsDownloadedIntoStaging()
    {
        var install = Directory.CreateDirectory(Path.Combine(_tree.Root, "Hub")).FullName;
        File.WriteAllBytes(Path.Combine(install, "lp-release.dat"), ClientVersionCodec.CreateReleaseBlob(104));
        File.WriteAllBytes(Path.Combine(install, "lp-update.auth"),
            ClientVersionCodec.CreateAuthBlob("127.0.0.1", FtpServer.User, FtpServer.Password));
        _ftp.Write("CLIENT-SYNC/Client/lp-release.dat", ClientVersionCodec.CreateReleaseBlob(110));
        _ftp.Write("CLIENT-SYNC/Client/RalleVex.Launcher.exe", [1, 2, 3]);
        var coordinator = new ClientUpdateCoordinator(install);
        PostInstallUpdateService.MarkPending();

        var check = await coordinator.CheckAsync();

        Assert.Equal("1.04", coordinator.LocalVersionText);
        Assert.True(check.IsUpdateRequired);
        Assert.Equal("1.10", check.RemoteVersionText);
        // The flag set before the check is cleared by CheckAsync.
        Assert.False(PostInstallUpdateService.IsPending());

        await coordinator.DownloadReleaseAsync(null);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(coordinator.StagingDirectory, "RalleVex.Launcher.exe")));
        // The staged release blob carries the served 110, not the installed 104.
        Assert.Equal(110, ClientVersionCodec.ReadVersionHundredths(File.ReadAllBytes(Path.Combine(coordinator.StagingDirectory, "lp-release.dat"))));
    }
}
