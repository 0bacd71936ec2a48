/*
 * Tests the client half of a mod sync without a server. InitializeAsync builds a pack in the
 * server folder, and the analysis treats that folder as the remote, so ModTree.CopyDownloads
 * stands in for downloading. SyncAllAsync runs the full path of analyse, copy and unpack. Tests
 * then alter the client folder to check pending files, hash refusal, recovery of leftover zips,
 * and the rule that manifest paths stay inside the mod folder.
 */
using RalleVex.Core.Models;
using RalleVex.Core.Services;

namespace RalleVex.Tests.Core;

/// <summary>The client side of a mod sync, with a local copy of the server folder as the remote.</summary>
public class ModSyncLocalTests : IAsyncLifetime
{
    private readonly ModTree _tree = new();
    private readonly ManifestService _service = new();
    /// <summary>
    /// Replaced in InitializeAsync by the manifest of the fresh build; one test adds an entry to
    /// it.
    /// </summary>
    private ModManifest _manifest = new();

    public async Task InitializeAsync()
    {
        ModTree.Write(_tree.ServerMod, "addons/a.pbo", 1);
        ModTree.Write(_tree.ServerMod, "addons/b.pbo", 2);
        ModTree.Write(_tree.ServerMod, "mod.cpp", 3, 100);
        ModTree.Write(_tree.ServerMod, "keys/rv.bikey", 4, 200);
        _manifest = (await _service.BuildModPackAsync(_tree.ChannelRoot, ModTree.Mod, "LIVE")).Manifest;
    }

    public Task DisposeAsync()
    {
        _tree.Dispose();
        return Task.CompletedTask;
    }

    private Task<(IReadOnlyList<FileSyncTask> SyncTasks, IReadOnlyList<SyncPendingFile> PendingFiles, int AlreadyUpToDateCount, int CheckedTotal)> AnalyzeAsync() =>
        _service.AnalyzeFilesToSyncAsync(_manifest, ModTree.Mod, _tree.ClientMod, _tree.ServerMod, null);

    private async Task SyncAllAsync()
    {
        var tasks = (await AnalyzeAsync()).SyncTasks;
        ModTree.CopyDownloads(tasks);
        // Unpacking after the copy is what turns the zips into PBOs in the client folder.
        await _service.ProcessDownloadedPboZipTasksAsync(tasks, _tree.ClientMod);
    }

    private string Client(string relativePath) => Path.Combine(_tree.ClientMod, relativePath);

    private string Server(string relativePath) => Path.Combine(_tree.ServerMod, relativePath);

    [Fact]
    public async Task MissingAndChangedFilesArePendingAndFailValidation()
    {
        await SyncAllAsync();
        File.Delete(Client("addons/b.pbo"));
        ModTree.Write(_tree.ClientMod, "mod.cpp", 77, 100);
        ModTree.Write(_tree.ClientMod, "addons/a.pbo", 78);

        var analysis = await AnalyzeAsync();

        // Pending files are shown by their unpacked path, so the PBOs appear without the .zip
        // suffix.
        Assert.Equal(
            new[] { "addons/a.pbo", "addons/b.pbo", "mod.cpp" },
            analysis.PendingFiles.Select(file => file.DisplayPath).Order());
        // Of the four manifest entries, only keys/rv.bikey is still up to date.
        Assert.Equal(1, analysis.AlreadyUpToDateCount);
        var validation = await _service.ValidateLocalModAsync(_manifest, _tree.ClientMod);
        Assert.False(validation.Success);
        Assert.Equal(3, validation.FailedFiles.Count);
    }

    [Fact]
    public async Task DownloadedZipWithAnotherHashIsRefused()
    {
        var tasks = (await AnalyzeAsync()).SyncTasks;
        ModTree.CopyDownloads(tasks);
        // Appending a byte changes the zip hash, so unpacking refuses it and no a.pbo is written.
        File.AppendAllText(Client("addons/a.pbo.zip"), "x");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.ProcessDownloadedPboZipTasksAsync(tasks, _tree.ClientMod));

        Assert.Contains("addons/a.pbo.zip", error.Message);
        Assert.False(File.Exists(Client("addons/a.pbo")));
    }

    [Fact]
    public async Task LeftoverZipIsExtractedWhenValidAndDeletedWhenNot()
    {
        Directory.CreateDirectory(Client("addons"));
        File.Copy(Server("addons/a.pbo.zip"), Client("addons/a.pbo.zip"));
        File.WriteAllText(Client("addons/b.pbo.zip"), "kein zip");
        // A .download leftover for mod.cpp is removed as well, as the final listing shows.
        File.WriteAllText(Client("mod.cpp.download"), "halb");

        await _service.RecoverLeftoverPboZipPackagesAsync(_manifest, _tree.ClientMod);

        Assert.Equal(File.ReadAllBytes(Server("addons/a.pbo")), File.ReadAllBytes(Client("addons/a.pbo")));
        Assert.False(File.Exists(Client("addons/b.pbo")));
        // Only the valid zip's PBO remains; both zips and the partial download are gone.
        Assert.Equal(new[] { Client("addons/a.pbo") }, Directory.GetFiles(_tree.ClientMod, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ManifestPathOutsideTheModFolderIsRefused()
    {
        // A relative path that climbs out with .. makes the analysis throw, and the check matches
        // the service's own message wording.
        _manifest.Files.Add(new ManifestFileEntry { Path = "../outside.txt", Hash = "00", Size = 1 });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(AnalyzeAsync);

        Assert.Contains("ausserhalb", error.Message);
    }
}
