/*
 * Exercises ManifestService.BuildModPackAsync on a temporary mod tree. Each PBO is packed into a
 * zip beside it and listed under the zip path, with ExtractTo and ExtractHash describing the
 * unpacked file; other files are listed as they are. Repeated builds in the same tree reuse the
 * zips and report new, changed and removed files against the manifest left behind. Sync mode needs
 * such a manifest, and a stopped build saves a partial one that the next build resumes.
 */
using RalleVex.Core.Models;
using RalleVex.Core.Services;

namespace RalleVex.Tests.Core;

public class ModPackBuildTests
{
    private readonly ManifestService _service = new();

    [Fact]
    public async Task BuildPacksPbosReusesZipsAndReportsChanges()
    {
        using var tree = new ModTree();
        var pbo = ModTree.Write(tree.ServerMod, "addons/a.pbo", 1);
        ModTree.Write(tree.ServerMod, "addons/b.pbo", 2);
        ModTree.Write(tree.ServerMod, "mod.cpp", 3, 100);

        var first = await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE");

        var json = await File.ReadAllTextAsync(first.ManifestPath);
        Assert.Contains("\"extractHash\"", json);
        var saved = (await _service.LoadManifestAsync(first.ManifestPath))!;
        Assert.Equal(
            new[] { "addons/a.pbo.zip", "addons/b.pbo.zip", "mod.cpp" },
            saved.Files.Select(entry => entry.Path).Order());
        var zipEntry = saved.Files.Single(entry => entry.Path == "addons/a.pbo.zip");
        Assert.Equal("addons/a.pbo", zipEntry.ExtractTo);
        // ExtractHash is the SHA-256 of the PBO itself, while Hash is that of the zip that clients
        // download.
        Assert.Equal(await HashService.ComputeSha256Async(pbo), zipEntry.ExtractHash);
        Assert.Equal(await HashService.ComputeSha256Async(pbo + ".zip"), zipEntry.Hash);
        Assert.Null(saved.Files.Single(entry => entry.Path == "mod.cpp").ExtractTo);
        Assert.Equal(2, first.PboZipsCreated);
        // On the first build both PBOs are zipped and all three entries are new, since no earlier
        // manifest exists.
        Assert.Equal(3, first.NewFiles.Count);

        var second = await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE");
        // With unchanged inputs both zips are reused and no difference is reported.
        Assert.Equal((0, 2), (second.PboZipsCreated, second.PboZipsReused));
        Assert.Empty(second.NewFiles.Concat(second.ChangedFiles).Concat(second.RemovedFiles));

        // A different third argument rewrites mod.cpp with other content, and deleting b.pbo
        // removes both its manifest entry and its zip.
        ModTree.Write(tree.ServerMod, "mod.cpp", 4, 100);
        File.Delete(Path.Combine(tree.ServerMod, "addons", "b.pbo"));
        var third = await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE");
        Assert.Equal(new[] { "mod.cpp" }, third.ChangedFiles);
        Assert.Equal(new[] { "addons/b.pbo.zip" }, third.RemovedFiles);
        Assert.False(File.Exists(Path.Combine(tree.ServerMod, "addons", "b.pbo.zip")));
    }

    [Fact]
    public async Task SyncModeNeedsAManifestAndRepacksADamagedZip()
    {
        using var tree = new ModTree();
        var pbo = ModTree.Write(tree.ServerMod, "addons/a.pbo", 1);

        // Sync mode before any build finds no manifest and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE", buildMode: ModBuildMode.Sync));

        await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE");
        // Damaged in place: same size, written after the PBO.
        var zipBytes = File.ReadAllBytes(pbo + ".zip");
        // Flipping the bits of the last byte keeps the length, so the repack asserted below has to
        // come from the content.
        zipBytes[^1] ^= 0xFF;
        File.WriteAllBytes(pbo + ".zip", zipBytes);
        var damagedHash = await HashService.ComputeSha256Async(pbo + ".zip");
        var synced = await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE", buildMode: ModBuildMode.Sync);

        Assert.Equal(1, synced.PboZipsCreated);
        var zipHash = await HashService.ComputeSha256Async(pbo + ".zip");
        Assert.NotEqual(damagedHash, zipHash);
        // The manifest records the hash of the rewritten zip, not of the damaged one.
        Assert.Equal(zipHash, synced.Manifest.Files[0].Hash);
    }

    [Fact]
    public async Task StoppedBuildSavesAPartialManifestThatTheNextBuildResumes()
    {
        using var tree = new ModTree();
        // Twelve PBOs plus mod.cpp make the 13 files that the resumed build reports.
        for (var index = 0; index < 12; index++)
            ModTree.Write(tree.ServerMod, $"addons/p{index:00}.pbo", index);
        ModTree.Write(tree.ServerMod, "mod.cpp", 99, 100);
        var session = new BuildSessionControl();
        // The first PBO's hash report stops the build: that PBO finishes, no other one starts.
        var stopOnHash = new InlineProgress<BuildProgressReport>(report =>
        {
            if (report.Phase == "Hash")
                session.RequestStop();
        });

        var paused = await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE", stopOnHash, default, session);

        Assert.True(paused.WasPaused);
        // The stop lands after at least one PBO and before all twelve, and only zip entries are
        // saved, so mod.cpp is not listed yet.
        Assert.InRange(paused.Manifest.Files.Count, 1, 11);
        Assert.All(paused.Manifest.Files, entry => Assert.True(entry.IsPboZipEntry));

        var resumed = await _service.BuildModPackAsync(tree.ChannelRoot, ModTree.Mod, "LIVE");
        Assert.False(resumed.WasPaused);
        // Every PBO kept in the partial manifest is reused and the rest are created, together
        // making twelve.
        Assert.Equal(paused.Manifest.Files.Count, resumed.PboZipsReused);
        Assert.Equal(12, resumed.PboZipsCreated + resumed.PboZipsReused);
        Assert.Equal(13, resumed.TotalFiles);
    }
}
