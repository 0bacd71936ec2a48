/*
 * Tests the client self-update service against the shared local FTP server. Each test writes an
 * install folder holding a release blob and an auth blob, serves files under CLIENT-SYNC/Client,
 * and then checks three things: the version comparison, how credentials are handled, and the
 * download into a staging folder. The collection attribute keeps these tests from running in
 * parallel with the other classes that share the one FTP server. Served packages replace loose
 * files, and each package is checked against the size and SHA-256 that the package list gives for
 * it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RalleVex.Core.Services;

namespace RalleVex.Tests.Core;

/// <summary>Client self-update from the user-protected update server (pyftpdlib on 127.0.0.1:21).</summary>
[Collection("ftp")]
public sealed class ClientUpdateFtpTests : IDisposable
{
    private readonly FtpServer _ftp;
    private readonly ModTree _tree = new();

    public ClientUpdateFtpTests(FtpServer ftp)
    {
        _ftp = ftp;
        // Runs before every test, since xUnit builds a new instance per test, so files served by
        // an earlier test are gone.
        _ftp.Clear();
    }

    public void Dispose() => _tree.Dispose();

    private string InstallDir => Path.Combine(_tree.Root, "install");

    /// <summary>
    /// Writes the two files the service uses from the install folder: the local release version and
    /// the update credentials for 127.0.0.1. Passing another password gives an auth blob that the
    /// server rejects.
    /// </summary>
    private ClientUpdateService Install(int localVersion, string password = FtpServer.Password)
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllBytes(Path.Combine(InstallDir, "lp-release.dat"), ClientVersionCodec.CreateReleaseBlob(localVersion));
        File.WriteAllBytes(
            Path.Combine(InstallDir, "lp-update.auth"),
            ClientVersionCodec.CreateAuthBlob("127.0.0.1", FtpServer.User, password));
        return new ClientUpdateService(InstallDir);
    }

    /// <summary>
    /// The served release blob is what CheckForUpdateAsync compares against; versions are in
    /// hundredths, so 150 shows as 1.50.
    /// </summary>
    private void ServeRelease(int version) =>
        _ftp.Write("CLIENT-SYNC/Client/lp-release.dat", ClientVersionCodec.CreateReleaseBlob(version));

    [Fact]
    public async Task CheckComparesTheServedVersionWithTheLocalOne()
    {
        var service = Install(100);
        Assert.Equal(ClientVersionCodec.FormatVersion(100), service.LocalVersionText);

        // With valid credentials but nothing served, the check still succeeds and only reports
        // that no remote version exists.
        var noRemote = await service.CheckForUpdateAsync();
        Assert.True(noRemote.CouldCheck);
        Assert.False(noRemote.HasRemoteVersion);

        ServeRelease(150);
        var required = await service.CheckForUpdateAsync();
        Assert.True(required.IsUpdateRequired);
        Assert.Equal("1.50", required.RemoteVersionText);

        // An equal served version, 100 against 100, is reachable but not required.
        ServeRelease(100);
        var upToDate = await service.CheckForUpdateAsync();
        Assert.True(upToDate.CouldCheck && upToDate.HasRemoteVersion);
        Assert.False(upToDate.IsUpdateRequired);
    }

    [Fact]
    public async Task CheckIsUnavailableWithoutOrWithWrongCredentials()
    {
        ServeRelease(150);

        // A wrong password and a missing auth file both give CouldCheck false rather than an
        // exception.
        Assert.False((await Install(100, "falsch").CheckForUpdateAsync()).CouldCheck);
        File.Delete(Path.Combine(InstallDir, "lp-update.auth"));
        Assert.False((await new ClientUpdateService(InstallDir).CheckForUpdateAsync()).CouldCheck);
    }

    [Fact]
    public async Task ReleaseIsMirroredWithoutTheSkippedPaths()
    {
        ServeRelease(150);
        _ftp.Write("CLIENT-SYNC/Client/RalleVex.Launcher.exe", Encoding.UTF8.GetBytes("launcher"));
        _ftp.Write("CLIENT-SYNC/Client/Assets/Legal/terms.html", Encoding.UTF8.GetBytes("<html/>"));
        _ftp.Write("CLIENT-SYNC/Client/Installer/RalleVex.Setup.exe", [1]);
        _ftp.Write("CLIENT-SYNC/Client/RalleVex.Launcher.pdb", [2]);
        _ftp.Write("CLIENT-SYNC/Client/secrets.local.json", [3]);
        var target = Path.Combine(_tree.Root, "staging");

        // The expected list shows that the Installer folder, the .pdb and secrets.local.json are
        // left out, while nested assets and the release blob are copied.
        await Install(100).DownloadClientReleaseAsync(target, null);

        // Paths are made relative with forward slashes and sorted ordinally, so the comparison
        // depends neither on the platform separator nor on enumeration order.
        Assert.Equal(
            new[] { "Assets/Legal/terms.html", "RalleVex.Launcher.exe", "lp-release.dat" },
            Directory.GetFiles(target, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(target, path).Replace('\\', '/'))
                .Order(StringComparer.Ordinal));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(target, "RalleVex.Launcher.exe")));
    }

    [Fact]
    public async Task ServedPackagesAreCheckedAndUnpackedInsteadOfTheFiles()
    {
        ServeRelease(150);
        _ftp.Write("CLIENT-SYNC/Client/lose-datei.txt", [1]);
        var package = Zip(("RalleVex.Launcher.exe", "neu"), ("Assets/app.ico", "ico"));
        _ftp.Write("CLIENT-SYNC/Client/updates/client-1.zip", package);
        // The package list names client-1.zip with its real length and its SHA-256 as upper-case
        // hex from Convert.ToHexString.
        ServePackageList(package.Length, Convert.ToHexString(SHA256.HashData(package)));
        var target = Path.Combine(_tree.Root, "staging");
        var service = Install(100);

        // With a package list present, the loose file beside it is not copied; the zip contents
        // and the release blob are.
        await service.DownloadClientReleaseAsync(target, null);

        Assert.Equal("neu", File.ReadAllText(Path.Combine(target, "RalleVex.Launcher.exe")));
        Assert.Equal("ico", File.ReadAllText(Path.Combine(target, "Assets", "app.ico")));
        Assert.True(File.Exists(Path.Combine(target, "lp-release.dat")));
        Assert.False(File.Exists(Path.Combine(target, "lose-datei.txt")));

        // A hash that does not match the served zip makes the download into a fresh staging folder
        // throw InvalidDataException.
        ServePackageList(package.Length, new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadClientReleaseAsync(Path.Combine(_tree.Root, "staging2"), null));
    }

    /// <summary>
    /// The raw string uses two dollar signs, so single braces stay literal JSON and only double
    /// braces interpolate.
    /// </summary>
    private void ServePackageList(long size, string hash) =>
        _ftp.Write(
            "CLIENT-SYNC/Client/updates/packages.json",
            Encoding.UTF8.GetBytes($$"""{"packages":[{"path":"client-1.zip","hash":"{{hash}}","size":{{size}}}]}"""));

    /// <summary>
    /// Builds an in-memory zip; the archive block must close before ToArray so that the central
    /// directory is written into the stream.
    /// </summary>
    private static byte[] Zip(params (string Name, string Content)[] files)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in files)
            {
                // Each writer is disposed before the next entry is created, because a Create-mode
                // archive allows only one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        return stream.ToArray();
    }
}
