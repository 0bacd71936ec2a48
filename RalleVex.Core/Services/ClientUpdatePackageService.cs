using System.IO.Compression;
using System.Text.Json;
using FluentFTP;
using RalleVex.Core.Models;

namespace RalleVex.Core.Services;

/// <summary>
/// Package list of a client release, stored as "updates/packages.json" under the client root:
/// <c>{"packages":[{"path":"client-1.zip","hash":"&lt;sha256&gt;","size":123}]}</c>. Each path is
/// relative to "updates/"; each zip is unpacked into the install folder.
/// </summary>
internal sealed class ClientUpdatePackageManifest
{
    public List<ManifestFileEntry> Packages { get; set; } = new();
}

/// <summary>
/// Downloads a client release as zip packages instead of file by file, when the server lists them.
/// </summary>
internal static class ClientUpdatePackageService
{
    private const string PackageFolder = "updates";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Null when the server holds no package list or the list is empty.</summary>
    public static async Task<ClientUpdatePackageManifest?> TryDownloadManifestAsync(
        AsyncFtpClient client,
        string remoteRoot,
        CancellationToken cancellationToken)
    {
        string remotePath = $"{remoteRoot}/{PackageFolder}/packages.json";
        if (!await client.FileExists(remotePath, cancellationToken))
            return null;

        byte[] json = await client.DownloadBytes(remotePath, cancellationToken);
        ClientUpdatePackageManifest? manifest = JsonSerializer.Deserialize<ClientUpdatePackageManifest>(json, JsonOptions);
        return manifest is { Packages.Count: > 0 } ? manifest : null;
    }

    /// <summary>
    /// Downloads every package in parallel (ClientUpdateService's file download), checks its size
    /// and SHA-256, then unpacks the packages in list order into the target folder, overwriting
    /// older files. Throws on any failure.
    /// </summary>
    public static async Task DownloadAndExtractPackagesAsync(
        Func<AsyncFtpClient> clientFactory,
        string remoteRoot,
        ClientUpdatePackageManifest manifest,
        string targetDirectory,
        int maxParallel,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ManifestFileEntry> packages = manifest.Packages;
        string tempDirectory = Path.Combine(Path.GetTempPath(), $"lp_update_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDirectory);

        try
        {
            await ClientUpdateService.DownloadFilesParallelAsync(
                clientFactory,
                packages
                    .Select(package => new ClientUpdateService.RemoteClientFile($"{remoteRoot}/{PackageFolder}/{package.Path}", package.Path, package.Size))
                    .ToList(),
                tempDirectory,
                Math.Clamp(maxParallel, 1, packages.Count),
                progress,
                cancellationToken);

            // Every package is checked before any is unpacked.
            foreach (ManifestFileEntry package in packages)
            {
                string localPath = Path.Combine(tempDirectory, package.Path);
                if (!File.Exists(localPath) || new FileInfo(localPath).Length != package.Size)
                    throw new InvalidDataException($"Update-Paket unvollstaendig: {package.Path}");
                string hash = await HashService.ComputeSha256Async(localPath, cancellationToken);
                if (!string.Equals(hash, package.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Update-Paket-Signatur stimmt nicht ueberein: {package.Path}");
            }

            for (int index = 0; index < packages.Count; index++)
            {
                progress?.Report(new SyncProgressReport
                {
                    Phase = "Extract",
                    Message = "Entpacke Update-Paket: " + packages[index].Path,
                    CurrentFile = packages[index].Path,
                    CompletedFiles = index,
                    TotalFiles = packages.Count,
                });

                using ZipArchive archive = ZipFile.OpenRead(Path.Combine(tempDirectory, packages[index].Path));
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    string destinationPath = ManifestService.CombineWithinRoot(targetDirectory, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    entry.ExtractToFile(destinationPath, true);
                }
            }

            progress?.Report(new SyncProgressReport
            {
                Phase = "Extract",
                Message = "Update-Pakete entpackt.",
                CompletedFiles = packages.Count,
                TotalFiles = packages.Count,
            });
        }
        finally
        {
            Directory.Delete(tempDirectory, true);
        }
    }
}
