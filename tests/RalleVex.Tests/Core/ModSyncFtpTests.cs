/*
 * Runs the mod download end to end over the shared FTP server. A helper builds a mod pack directly
 * in the served LIVE folder, fetches its manifest anonymously over FTP, and analyses it against an
 * empty client folder into sync tasks. The tests then download those tasks with parallel workers,
 * unpack and validate them, check the error for a missing manifest, and check that a stop request
 * lets the running file finish while no other file starts.
 */
using System.Collections.Concurrent;
using RalleVex.Core.Models;
using RalleVex.Core.Services;

namespace RalleVex.Tests.Core;

/// <summary>Mod download from the anonymous sync server (pyftpdlib on 127.0.0.1:21).</summary>
[Collection("ftp")]
public sealed class ModSyncFtpTests : IDisposable
{
    private const string Host = "127.0.0.1";
    private readonly FtpServer _ftp;
    private readonly ModTree _tree = new();
    private readonly ManifestService _manifestService = new();
    private readonly FtpSyncService _ftpSyncService = new();

    public ModSyncFtpTests(FtpServer ftp)
    {
        _ftp = ftp;
        _ftp.Clear();
    }

    public void Dispose() => _tree.Dispose();

    /// <summary>
    /// The server root acts as the channel root here, so the built pack and its manifest are
    /// exactly what the FTP path /LIVE/ plus the mod name serves.
    /// </summary>
    private string ServedMod => Path.Combine(_ftp.Root, "LIVE", ModTree.Mod);

    private async Task<IReadOnlyList<FileSyncTask>> ServeModAndAnalyzeAsync(int pboCount)
    {
        for (var index = 0; index < pboCount; index++)
            ModTree.Write(ServedMod, $"addons/p{index}.pbo", index, 300_000);
        ModTree.Write(ServedMod, "mod.cpp", 99, 100);
        await _manifestService.BuildModPackAsync(Path.Combine(_ftp.Root, "LIVE"), ModTree.Mod, "LIVE");

        var manifest = await _ftpSyncService.DownloadManifestAsync(Host, "/LIVE", ModTree.Mod);
        var analysis = await _manifestService.AnalyzeFilesToSyncAsync(
            manifest, ModTree.Mod, _tree.ClientMod, "/LIVE/" + ModTree.Mod, null);
        return analysis.SyncTasks;
    }

    [Fact]
    public async Task ServedModIsDownloadedByParallelWorkersExtractedAndValidated()
    {
        var tasks = await ServeModAndAnalyzeAsync(6);
        // Six PBO zips plus mod.cpp make seven tasks, since the client folder starts empty.
        Assert.Equal(7, tasks.Count);
        var reports = new ConcurrentQueue<SyncProgressReport>();

        var completed = await _ftpSyncService.SyncFilesAsync(
            Host, tasks, 4, new InlineProgress<SyncProgressReport>(reports.Enqueue));

        Assert.Equal(7, completed.Count);
        // At least one report shows more than one worker busy at once, so the four workers do
        // overlap.
        Assert.Contains(reports, report => report.WorkerSlots.Count(slot => slot.IsActive) > 1);
        Assert.Contains(reports, report => report.WorkerSlots.Any(slot => slot.IsActive && slot.FileName == "addons/p0.pbo.zip"));
        Assert.Equal((7, 7), (reports.Last().CompletedFiles, reports.Last().TotalFiles));
        // The final report's downloaded bytes equal the sum of all task sizes.
        Assert.Equal(tasks.Sum(task => task.Size), reports.Last().DownloadedBytes);

        var manifest = await _ftpSyncService.DownloadManifestAsync(Host, "/LIVE", ModTree.Mod);
        // Zips are unpacked only after the download; validation then checks the client folder
        // against a freshly fetched manifest.
        await _manifestService.ProcessDownloadedPboZipTasksAsync(completed, _tree.ClientMod);
        Assert.True((await _manifestService.ValidateLocalModAsync(manifest, _tree.ClientMod)).Success);
        for (var index = 0; index < 6; index++)
        {
            Assert.Equal(
                File.ReadAllBytes(Path.Combine(ServedMod, "addons", $"p{index}.pbo")),
                File.ReadAllBytes(Path.Combine(_tree.ClientMod, "addons", $"p{index}.pbo")));
        }
    }

    [Fact]
    public async Task MissingManifestFailsAfterItsRetriesWithAReadableError()
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            _ftpSyncService.DownloadManifestAsync(Host, "/LIVE", "@Fehlt"));

        // The error message carries the full remote path of the manifest that was tried.
        Assert.Contains("/LIVE/@Fehlt/manifest.json", error.Message);
    }

    [Fact]
    public async Task StopFinishesTheFileInFlightAndStartsNoOther()
    {
        var tasks = await ServeModAndAnalyzeAsync(4);
        var session = new SyncSessionControl();
        // The first file's start stops the run before the second worker takes a file.
        var stopOnFirstFile = new InlineProgress<SyncProgressReport>(report =>
        {
            if (report.WorkerSlots.Any(slot => slot.IsActive))
                session.RequestStop();
        });

        var completed = await _ftpSyncService.SyncFilesAsync(Host, tasks, 2, stopOnFirstFile, session);

        Assert.True(session.StopRequested);
        // Exactly one file completes, at its full size, and it is the only file in the client
        // folder.
        var done = Assert.Single(completed);
        Assert.Equal(done.Size, new FileInfo(done.LocalPath).Length);
        Assert.Equal(new[] { done.LocalPath }, Directory.GetFiles(_tree.ClientMod, "*", SearchOption.AllDirectories));
    }
}
