/*
 * Drives ModSyncOrchestrator end to end against the shared test FTP server. Each test publishes
 * mod files and a built mod pack under a channel folder, then analyzes and downloads into a mods
 * folder under a ModTree root. Analysis counts pending and orphaned files, and download fetches
 * them. Validation runs afterwards unless a stop was requested, and it removes orphans. The "ftp"
 * collection shares one server fixture, so its tests don't run in parallel, and each constructor
 * resets the server.
 */
using RalleVex.Core.Models;
using RalleVex.Core.Services;
using RalleVex.Launcher.Models;
using RalleVex.Launcher.Services;
using RalleVex.Tests.Core;

namespace RalleVex.Tests.Launcher;

/// <summary>
/// Mod sync of a channel against the test FTP server, which the launcher reaches under its own
/// host name sync.gameserver.example (mapped to 127.0.0.1 by tests/run.sh).
/// </summary>
[Collection("ftp")]
public sealed class ModSyncOrchestratorFtpTests : IDisposable
{
    private const string MainMod = "@RalleVex_ArmA3";
    private const string OptionalMod = "@RalleVex_Optional";
    private readonly FtpServer _ftp;
    private readonly ModTree _tree = new();
    private readonly ModSyncOrchestrator _orchestrator = new(new Arma3Service());
    private readonly LauncherSettings _settings;

    public ModSyncOrchestratorFtpTests(FtpServer ftp)
    {
        _ftp = ftp;
        // The fixture is shared across the collection, so it is reset to keep one test's channel
        // folders out of the next.
        _ftp.Clear();
        _settings = new LauncherSettings { ModsDirectory = Path.Combine(_tree.Root, "mods") };
    }

    public void Dispose() => _tree.Dispose();

    /// <summary>
    /// Writes each file under channel/mod and then builds that mod's pack for the channel. The
    /// third argument differs per file, for example 15 and 16 for the first two MainMod files,
    /// since the name has 15 characters.
    /// </summary>
    private async Task ServeAsync(string channel, string mod, params string[] files)
    {
        var channelRoot = Path.Combine(_ftp.Root, channel);
        for (var index = 0; index < files.Length; index++)
            ModTree.Write(Path.Combine(channelRoot, mod), files[index], index + mod.Length);
        await new ManifestService().BuildModPackAsync(channelRoot, mod, channel);
    }

    private string Local(string mod, string relativePath) => Path.Combine(_settings.ModsDirectory, mod, relativePath);

    [Fact]
    public async Task BothModsAreAnalyzedDownloadedAndValidated()
    {
        await ServeAsync("LIVE", MainMod, "addons/core.pbo", "addons/map.pbo", "mod.cpp");
        await ServeAsync("LIVE", OptionalMod, "addons/sound.pbo");

        var analysis = await _orchestrator.AnalyzeAsync(_settings, null);
        // Three main-mod files plus one optional file give 4 pending of 4 entries, so the optional
        // mod is included unless switched off.
        Assert.Equal((4, 4, false), (analysis.PendingCount, analysis.TotalEntries, analysis.AlreadyUpToDate));

        var result = await _orchestrator.DownloadAsync(_settings, analysis, null);

        Assert.Equal((4, true, false), (result.FilesDownloaded, result.ValidationPassed, result.WasStopped));
        Assert.True(File.Exists(Local(OptionalMod, "addons/sound.pbo")));
        // Analyzing again after a validated download finds nothing pending.
        Assert.True((await _orchestrator.AnalyzeAsync(_settings, null)).AlreadyUpToDate);
    }

    [Fact]
    public async Task LocalFileTheServerDoesNotListIsAnOrphanAndIsRemoved()
    {
        await ServeAsync("LIVE", MainMod, "addons/core.pbo");
        // Leaving out the optional mod keeps the orphan check to the main mod's folder.
        _settings.IncludeOptionalMod = false;
        await _orchestrator.DownloadAsync(_settings, await _orchestrator.AnalyzeAsync(_settings, null), null);
        ModTree.Write(Path.Combine(_settings.ModsDirectory, MainMod), "addons/alt.pbo", 7);

        var analysis = await _orchestrator.AnalyzeAsync(_settings, null);
        // core.pbo is current and alt.pbo, absent from the pack, is the one orphan.
        Assert.Equal((0, 1), (analysis.PendingCount, analysis.OrphanCount));
        Assert.Equal("addons/alt.pbo", analysis.OrphanFiles.Single().DisplayPath);

        // Nothing is pending, yet the download's validation still deletes the orphan.
        await _orchestrator.DownloadAsync(_settings, analysis, null);
        Assert.False(File.Exists(Local(MainMod, "addons/alt.pbo")));
    }

    [Fact]
    public async Task DevChannelReadsTheDevFolder()
    {
        await ServeAsync("LIVE", MainMod, "addons/live.pbo");
        await ServeAsync("DEV", MainMod, "addons/dev.pbo");
        _settings.IncludeOptionalMod = false;
        // The Dev channel makes analysis read only the DEV folder, so live.pbo never shows up.
        _settings.SetLauncherChannel(LauncherChannel.Dev);

        var analysis = await _orchestrator.AnalyzeAsync(_settings, null);

        Assert.Equal("addons/dev.pbo", analysis.PendingFiles.Single().DisplayPath);
    }

    [Fact]
    public async Task StopAfterOneOfTwoModsSameNamedZipsExtractsOnlyThatOneAndSkipsValidation()
    {
        await ServeAsync("LIVE", MainMod, "addons/common.pbo");
        await ServeAsync("LIVE", OptionalMod, "addons/common.pbo");
        // With one download at a time, a stop after the first completed file leaves the second
        // file undone.
        _settings.MaxParallelDownloads = 1;
        // This orphan marks whether validation ran, since validation would delete it.
        ModTree.Write(Path.Combine(_settings.ModsDirectory, MainMod), "addons/alt.pbo", 7);
        var analysis = await _orchestrator.AnalyzeAsync(_settings, null);
        var session = new SyncSessionControl();
        // The stop is requested from the progress callback as soon as one file has completed.
        var stopAfterFirstFile = new InlineProgress<SyncProgressReport>(report =>
        {
            if (report.CompletedFiles == 1)
                session.RequestStop();
        });

        var result = await _orchestrator.DownloadAsync(_settings, analysis, stopAfterFirstFile, session);

        Assert.Equal((true, false, 1), (result.WasStopped, result.ValidationPassed, result.FilesDownloaded));
        // Both mods ship addons/common.pbo, but only one local copy exists, so the other mod's
        // same-named file was not extracted too.
        Assert.Single(new[] { MainMod, OptionalMod }, mod => File.Exists(Local(mod, "addons/common.pbo")));
        // Validation would have removed the orphan.
        Assert.True(File.Exists(Local(MainMod, "addons/alt.pbo")));
    }

    [Fact]
    public async Task SyncWithoutAModsFolderIsRefused()
    {
        // A whitespace-only path counts as no mods folder.
        _settings.ModsDirectory = " ";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _orchestrator.AnalyzeAsync(_settings, null));

        // The message is German, so the check is on its keyword for the mods folder.
        Assert.Contains("Mod-Ordner", error.Message);
    }
}
