using System.IO.Compression;

namespace RalleVex.Core.Services;

/// <summary>
/// A PBO is shipped as "&lt;name&gt;.pbo.zip" holding exactly one entry named after the PBO, with the
/// PBO bytes unchanged. Zips are written as ".tmp" and PBOs as ".extracting" before they are moved
/// into place, so an interrupted run leaves only temp names behind.
/// </summary>
internal static class PboZipService
{
    public static async Task<(string Sha256, long Size)> CreatePboZipAsync(
        string pboPath,
        string zipPath,
        CancellationToken cancellationToken)
    {
        string tempPath = zipPath + ".tmp";
        try
        {
            await FileSystemHelper.DeleteIfExistsAsync(tempPath, cancellationToken);
            await using (FileStream zipStream = File.Create(tempPath))
            using (ZipArchive archive = new(zipStream, ZipArchiveMode.Create))
            {
                ZipArchiveEntry entry = archive.CreateEntry(Path.GetFileName(pboPath), CompressionLevel.Optimal);
                await using Stream entryStream = entry.Open();
                await using FileStream source = File.OpenRead(pboPath);
                await source.CopyToAsync(entryStream, cancellationToken);
            }

            await FileSystemHelper.ReplaceFileAsync(tempPath, zipPath, cancellationToken);
        }
        catch
        {
            await FileSystemHelper.DeleteIfExistsAsync(tempPath, CancellationToken.None);
            throw;
        }

        string hash = await HashService.ComputeSha256Async(zipPath, cancellationToken);
        return (hash, new FileInfo(zipPath).Length);
    }

    public static async Task ExtractPboZipAsync(string zipPath, string pboPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pboPath)!);
        string tempPath = pboPath + ".extracting";

        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
        {
            var files = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
            ZipArchiveEntry entry = (files.Count == 1
                    ? files[0]
                    : files.FirstOrDefault(file => string.Equals(file.Name, Path.GetFileName(pboPath), StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidDataException("PBO-ZIP enthaelt keine passende PBO: " + zipPath);

            await using Stream entryStream = entry.Open();
            await using FileStream target = File.Create(tempPath);
            await entryStream.CopyToAsync(target, cancellationToken);
        }

        await FileSystemHelper.ReplaceFileAsync(tempPath, pboPath, cancellationToken);
    }

    /// <summary>For client mod folders only; in a build folder the zips are the output.</summary>
    public static async Task DeleteLeftoverPboZipFilesAsync(string rootPath, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(rootPath))
            return;

        foreach (string zipPath in Directory.EnumerateFiles(rootPath, "*.pbo.zip", SearchOption.AllDirectories).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            await FileSystemHelper.DeleteIfExistsAsync(zipPath, cancellationToken);
        }
    }
}
