/*
 * Decides which files of a remote mod manifest the local mod folder still needs, recovers and
 * extracts downloaded .pbo.zip packages, validates the result and deletes local files the manifest
 * does not list. AnalyzeFilesToSyncAsync checks each manifest entry that is not a legacy .pbo in
 * parallel with IsLocalEntryUpToDateAsync and turns the stale ones into FileSyncTask items. After
 * the downloads, ProcessDownloadedPboZipTasksAsync checks each zip's hash and extracts it, and
 * ValidateLocalModAsync removes orphans and then re-checks every entry the same way.
 * RecoverLeftoverPboZipPackagesAsync handles temp files and zips left by an interrupted run, and
 * the path helpers at the end keep combined paths inside the mod root.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalleVex.Core.Models;

namespace RalleVex.Core.Services;

public sealed partial class ManifestService
{
    /// <summary>
    /// Blocking wrapper that waits synchronously on the async version, so the calling thread is
    /// held until every entry has been checked.
    /// </summary>
    public IReadOnlyList<FileSyncTask> GetFilesToSync(ModManifest remoteManifest, string localModRoot, string remoteModBasePath)
        => GetFilesToSyncAsync(remoteManifest, localModRoot, remoteModBasePath).GetAwaiter().GetResult();

    /// <summary>
    /// Returns only the task list of AnalyzeFilesToSyncAsync, with an empty mod folder name, no
    /// progress reporting and up to 10 parallel checks.
    /// </summary>
    public async Task<IReadOnlyList<FileSyncTask>> GetFilesToSyncAsync(
        ModManifest remoteManifest,
        string localModRoot,
        string remoteModBasePath,
        CancellationToken cancellationToken = default)
        => (await AnalyzeFilesToSyncAsync(remoteManifest, string.Empty, localModRoot, remoteModBasePath, null, cancellationToken, 10)).SyncTasks;

    /// <summary>
    /// Returns the downloads to make, a matching display list and two counts. CheckedTotal is the
    /// number of entries left after legacy .pbo entries are filtered out, not the raw manifest
    /// size. Both lists are filled in the order the checks finish, so their order can differ from
    /// the manifest's.
    /// </summary>
    public async Task<(
        IReadOnlyList<FileSyncTask> SyncTasks,
        IReadOnlyList<SyncPendingFile> PendingFiles,
        int AlreadyUpToDateCount,
        int CheckedTotal)> AnalyzeFilesToSyncAsync(
        ModManifest remoteManifest,
        string modFolder,
        string localModRoot,
        string remoteModBasePath,
        IProgress<SyncCheckProgressReport>? progress,
        CancellationToken cancellationToken = default,
        int maxParallelChecks = 10)
    {
        var syncTasks = new List<FileSyncTask>();
        var pendingFiles = new List<SyncPendingFile>();
        // Legacy plain .pbo entries are dropped here and in every other loop over the manifest, so
        // counts and progress totals refer to this filtered list.
        var entries = remoteManifest.Files.Where(entry => !ShouldSkipManifestEntry(entry)).ToList();
        var upToDateCount = 0;
        var checkedEntries = 0;
        var stateLock = new object();

        // Keeps the degree of parallelism between 1 and 10: for example 0 becomes 1 and 32 becomes
        // 10.
        maxParallelChecks = Math.Clamp(maxParallelChecks, 1, 10);

        await Parallel.ForEachAsync(
            entries,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = maxParallelChecks,
                CancellationToken = cancellationToken,
            },
            async (entry, ct) =>
            {
                // For a .pbo.zip entry the user sees the PBO it unpacks to, not the zip name.
                var displayPath = FtpPathNormalizer.ToLocalPath(entry.IsPboZipEntry ? entry.ResolveExtractTo() : entry.Path);
                var displayName = string.IsNullOrWhiteSpace(modFolder) ? displayPath : modFolder + "/" + displayPath;
                // The hash check runs outside the lock, so up to maxParallelChecks files can be
                // hashed at the same time.
                var upToDate = await IsLocalEntryUpToDateAsync(entry, localModRoot, ct);
                ManifestFileEntry? progressEntry = null;
                string? progressName = null;
                (int Checked, int UpToDate, int Pending) progressCounts = default;

                // The lists and counters are shared across parallel checks, so all changes happen
                // under one lock. The progress report is sent outside the lock, with the counts
                // taken inside it.
                lock (stateLock)
                {
                    checkedEntries++;
                    if (upToDate)
                    {
                        upToDateCount++;
                    }
                    else
                    {
                        var localRelativePath = FtpPathNormalizer.ToLocalPath(entry.Path);
                        var localPath = CombineWithinRoot(localModRoot, localRelativePath);
                        // The task targets the manifest path itself, so for a zip entry LocalPath
                        // is where the .pbo.zip is downloaded, while ExtractTo carries the PBO
                        // path used later by ProcessDownloadedPboZipTasksAsync. CombineWithinRoot
                        // throws if the entry path escapes the mod root, which aborts the whole
                        // analysis. RemotePath joins with '/' and turns backslashes into '/': base
                        // "mods/x" and path "addons\a.pbo.zip" give "mods/x/addons/a.pbo.zip".
                        syncTasks.Add(new FileSyncTask
                        {
                            RelativePath = localRelativePath,
                            LocalPath = localPath,
                            RemotePath = (remoteModBasePath + "/" + entry.Path).Replace('\\', '/'),
                            Size = entry.Size,
                            ExtractTo = entry.IsPboZipEntry ? FtpPathNormalizer.ToLocalPath(entry.ResolveExtractTo()) : null,
                            ExpectedHash = entry.Hash,
                        });
                        pendingFiles.Add(new SyncPendingFile
                        {
                            ModFolder = modFolder,
                            DisplayPath = displayPath,
                            Size = entry.Size,
                            IsPbo = entry.IsPboZipEntry,
                        });
                    }

                    // Throttles progress to every 16th finished check plus the last one. With 40
                    // entries, reports go out after 16, 32 and 40.
                    if (checkedEntries == entries.Count || checkedEntries % 16 == 0)
                    {
                        progressEntry = entry;
                        progressName = displayName;
                        progressCounts = (checkedEntries, upToDateCount, pendingFiles.Count);
                    }
                }

                // Both values are set together, so this is true only for a check that reached a
                // reporting point.
                if (progressEntry is not null && progressName is not null)
                {
                    progress?.Report(new SyncCheckProgressReport
                    {
                        Phase = progressEntry.IsPboZipEntry ? "PBO" : "Datei",
                        Message = progressEntry.IsPboZipEntry ? "PBO-Signatur wird gegen Manifest geprueft..." : "Datei-Signatur wird gegen Manifest geprueft...",
                        CurrentFile = progressName,
                        TotalEntries = entries.Count,
                        CheckedEntries = progressCounts.Checked,
                        UpToDateCount = progressCounts.UpToDate,
                        PendingCount = progressCounts.Pending,
                    });
                }
            });

        // The summary report is sent once the parallel loop completes, even with zero entries, so
        // a listener always gets final totals.
        progress?.Report(new SyncCheckProgressReport
        {
            Phase = "Done",
            Message = "Manifest-Pruefung abgeschlossen.",
            TotalEntries = entries.Count,
            CheckedEntries = checkedEntries,
            UpToDateCount = upToDateCount,
            PendingCount = pendingFiles.Count,
        });

        return (syncTasks, pendingFiles, upToDateCount, entries.Count);
    }

    /// <summary>
    /// Runs the file-system scan on a thread-pool thread. A token that is already cancelled cancels
    /// the task without scanning.
    /// </summary>
    public Task<IReadOnlyList<string>> FindOrphanLocalFilesAsync(
        ModManifest remoteManifest,
        string localModRoot,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<string>>(() => FindOrphanLocalFiles(remoteManifest, localModRoot, cancellationToken), cancellationToken);

    public async Task<int> DeleteOrphanLocalFilesAsync(
        ModManifest remoteManifest,
        string localModRoot,
        CancellationToken cancellationToken = default)
    {
        var deleted = 0;
        // The scan runs synchronously on the caller's thread before the first await.
        var relativePaths = FindOrphanLocalFiles(remoteManifest, localModRoot, cancellationToken);
        foreach (var relativePath in relativePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localPath = Path.Combine(localModRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            await FileSystemHelper.DeleteIfExistsAsync(localPath, cancellationToken);
            // Counts every orphan path handed to the delete helper, whether or not the file still
            // existed at that moment.
            deleted++;
        }

        return deleted;
    }

    /// <summary>
    /// Removes orphans and leftover zips first, so unlisted files cannot linger. It then re-checks
    /// every filtered entry and reports Success only when none failed. FailedFiles holds display
    /// paths, which for zip entries are the extracted PBO paths.
    /// </summary>
    public async Task<ManifestValidationResult> ValidateLocalModAsync(
        ModManifest remoteManifest,
        string localModRoot,
        IProgress<SyncProgressReport>? progress = null,
        CancellationToken cancellationToken = default,
        int maxParallelChecks = 10)
    {
        progress?.Report(new SyncProgressReport
        {
            Phase = "Cleanup",
            Message = "Verwaiste lokale Dateien werden entfernt...",
            CurrentFile = localModRoot,
        });
        await DeleteOrphanLocalFilesAsync(remoteManifest, localModRoot, cancellationToken);
        await PboZipService.DeleteLeftoverPboZipFilesAsync(localModRoot, cancellationToken);

        var entries = remoteManifest.Files.Where(entry => !ShouldSkipManifestEntry(entry)).ToList();
        var failedFiles = new List<string>();
        var validatedCount = 0;
        var stateLock = new object();

        maxParallelChecks = Math.Clamp(maxParallelChecks, 1, 10);

        await Parallel.ForEachAsync(
            entries,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = maxParallelChecks,
                CancellationToken = cancellationToken,
            },
            async (entry, ct) =>
            {
                var displayPath = FtpPathNormalizer.ToLocalPath(entry.IsPboZipEntry ? entry.ResolveExtractTo() : entry.Path);
                // A missing file, a size mismatch, or a hash that still fails after three attempts
                // all count as failed.
                if (!await IsLocalEntryUpToDateAsync(entry, localModRoot, ct))
                {
                    lock (stateLock)
                        failedFiles.Add(displayPath);
                }

                int current;
                ManifestFileEntry? progressSample = null;
                lock (stateLock)
                {
                    // The counter is incremented under the lock, so each value from 1 to
                    // entries.Count is seen exactly once. This keeps the 16-step throttle from
                    // skipping or doubling the final report.
                    current = ++validatedCount;
                    if (current == entries.Count || current % 16 == 0)
                        progressSample = entry;
                }

                if (progressSample is not null)
                {
                    progress?.Report(new SyncProgressReport
                    {
                        Phase = "Validate",
                        Message = "Signaturen werden gegen Server-Manifest geprueft...",
                        CurrentFile = displayPath,
                        CompletedFiles = current,
                        TotalFiles = entries.Count,
                    });
                }
            });

        await PboZipService.DeleteLeftoverPboZipFilesAsync(localModRoot, cancellationToken);

        return new ManifestValidationResult
        {
            Success = failedFiles.Count == 0,
            FailedFiles = failedFiles,
        };
    }

    /// <summary>
    /// Verarbeitet .pbo.zip-Dateien, die durch einen unterbrochenen Sync übrig geblieben sind.
    /// </summary>
    public async Task RecoverLeftoverPboZipPackagesAsync(
        ModManifest remoteManifest,
        string localModRoot,
        IProgress<SyncCheckProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // With no mod root there is nothing to recover, and the method returns before any progress
        // is reported.
        if (!Directory.Exists(localModRoot))
            return;

        progress?.Report(new SyncCheckProgressReport
        {
            Phase = "Recovery",
            Message = "Unvollstaendige Downloads und Rest-ZIPs werden geprueft...",
            CurrentFile = localModRoot,
        });

        // Deletes temp files from an interrupted download or extraction before any zip is looked
        // at.
        await CleanupIncompleteSyncTempFilesAsync(localModRoot, cancellationToken);

        // Maps each zip entry's local path to its manifest entry, case-insensitively. If two
        // entries differ only in case, the first one wins instead of ToDictionary throwing.
        var zipEntriesByRelativePath = remoteManifest.Files
            .Where(entry => !ShouldSkipManifestEntry(entry) && entry.IsPboZipEntry)
            .GroupBy(entry => FtpPathNormalizer.ToLocalPath(entry.Path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var leftoverZips = Directory.EnumerateFiles(localModRoot, "*.pbo.zip", SearchOption.AllDirectories).ToList();
        // With no leftover zips the method returns here, so neither the final cleanup nor the
        // closing report runs.
        if (leftoverZips.Count == 0)
            return;

        var index = 0;
        foreach (var zipPath in leftoverZips)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            var relativeZipPath = ToRelativePath(localModRoot, zipPath);
            progress?.Report(new SyncCheckProgressReport
            {
                Phase = "Recovery",
                Message = $"Rest-ZIP wird verarbeitet ({index}/{leftoverZips.Count}): {relativeZipPath}",
                CurrentFile = relativeZipPath,
                TotalEntries = leftoverZips.Count,
                CheckedEntries = index - 1,
            });

            // A zip the manifest does not list cannot be verified, so it is deleted.
            if (!zipEntriesByRelativePath.TryGetValue(relativeZipPath, out var entry))
            {
                await FileSystemHelper.DeleteIfExistsAsync(zipPath, cancellationToken);
                continue;
            }

            // Only a zip whose hash matches the manifest is extracted. An unreadable file (null or
            // blank hash) or a mismatch, such as a partly downloaded zip, is deleted.
            var storedHash = await HashService.TryComputeSha256Async(zipPath, cancellationToken);
            if (string.IsNullOrWhiteSpace(storedHash)
                || !string.Equals(storedHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                await FileSystemHelper.DeleteIfExistsAsync(zipPath, cancellationToken);
                continue;
            }

            var extractTo = FtpPathNormalizer.ToLocalPath(entry.ResolveExtractTo());
            // CombineWithinRoot throws if the extraction target lies outside the mod root. That
            // happens outside the try block and ends the recovery.
            var pboPath = CombineWithinRoot(localModRoot, extractTo);
            progress?.Report(new SyncCheckProgressReport
            {
                Phase = "Recovery",
                Message = "Gueltige Rest-ZIP wird entpackt: " + extractTo,
                CurrentFile = extractTo,
                TotalEntries = leftoverZips.Count,
                CheckedEntries = index - 1,
            });

            try
            {
                await PboZipService.ExtractPboZipAsync(zipPath, pboPath, cancellationToken);
            }
            catch
            {
                // Ungueltige Rest-ZIP: ZIP und Temp-Datei werden entfernt.
                await FileSystemHelper.DeleteIfExistsAsync(zipPath, cancellationToken);
                await FileSystemHelper.DeleteIfExistsAsync(pboPath + ".extracting", cancellationToken);
            }
        }

        await PboZipService.DeleteLeftoverPboZipFilesAsync(localModRoot, cancellationToken);
        progress?.Report(new SyncCheckProgressReport
        {
            Phase = "Recovery",
            Message = "Rest-ZIP-Vorstep abgeschlossen. Manifest-Pruefung startet...",
            CurrentFile = localModRoot,
            TotalEntries = leftoverZips.Count,
            CheckedEntries = leftoverZips.Count,
        });
    }

    
    /// <summary>
    /// Deletes in-progress files anywhere under the root by suffix (.download, .extracting and
    /// .pbo.zip.tmp), compared case-insensitively.
    /// </summary>
    private static async Task CleanupIncompleteSyncTempFilesAsync(string localModRoot, CancellationToken cancellationToken)
    {
        foreach (var filePath in Directory.EnumerateFiles(localModRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (filePath.EndsWith(".download", StringComparison.OrdinalIgnoreCase)
                || filePath.EndsWith(".extracting", StringComparison.OrdinalIgnoreCase)
                || filePath.EndsWith(".pbo.zip.tmp", StringComparison.OrdinalIgnoreCase))
            {
                await FileSystemHelper.DeleteIfExistsAsync(filePath, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Expects the downloads to be finished. For each task flagged IsPboZip it hashes the zip at
    /// LocalPath, compares it with ExpectedHash and extracts it to ExtractTo inside the mod root.
    /// The first unreadable or mismatching zip throws and stops the loop, so later tasks stay
    /// unextracted and the closing cleanup does not run.
    /// </summary>
    public async Task ProcessDownloadedPboZipTasksAsync(
        IEnumerable<FileSyncTask> tasks,
        string localModRoot,
        IProgress<SyncProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var pboTasks = tasks.Where(task => task.IsPboZip).ToList();
        var index = 0;
        foreach (var task in pboTasks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            progress?.Report(new SyncProgressReport
            {
                Phase = "Extract",
                Message = "ZIP-Signatur wird geprueft: " + task.ExtractTo,
                CurrentFile = task.ExtractTo,
                CompletedFiles = index - 1,
                TotalFiles = pboTasks.Count,
            });

            var actualZipHash = await HashService.TryComputeSha256Async(task.LocalPath, cancellationToken);
            if (string.IsNullOrWhiteSpace(actualZipHash))
                throw new InvalidOperationException("Heruntergeladene ZIP-Datei konnte nicht gelesen werden: " + task.RelativePath);
            // A blank ExpectedHash skips the comparison, so such a zip is extracted after only the
            // readability check.
            if (!string.IsNullOrWhiteSpace(task.ExpectedHash)
                && !string.Equals(actualZipHash, task.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("ZIP-Signatur stimmt nicht ueberein: " + task.RelativePath);

            progress?.Report(new SyncProgressReport
            {
                Phase = "Extract",
                Message = "Entpacke PBO: " + task.ExtractTo,
                CurrentFile = task.ExtractTo,
                CompletedFiles = index - 1,
                TotalFiles = pboTasks.Count,
            });

            // The null-forgiving operator relies on ExtractTo being set for every task this loop
            // accepts; AnalyzeFilesToSyncAsync sets it for zip entries.
            var extractPath = CombineWithinRoot(localModRoot, task.ExtractTo!);
            await PboZipService.ExtractPboZipAsync(task.LocalPath, extractPath, cancellationToken);
            // CompletedFiles moves from index - 1 to index only after extraction, so the count
            // never includes a PBO that is still being unpacked.
            progress?.Report(new SyncProgressReport
            {
                Phase = "Extract",
                Message = "PBO bereit: " + task.ExtractTo,
                CurrentFile = task.ExtractTo,
                CompletedFiles = index,
                TotalFiles = pboTasks.Count,
            });
        }

        if (pboTasks.Count > 0)
        {
            progress?.Report(new SyncProgressReport
            {
                Phase = "Validate",
                Message = "Entpacken abgeschlossen. Validierung startet...",
                CompletedFiles = 0,
                TotalFiles = pboTasks.Count,
            });
        }

        await PboZipService.DeleteLeftoverPboZipFilesAsync(localModRoot, cancellationToken);
    }

    /// <summary>
    /// Used by the manifest build to leave out the manifest file itself and generated .pbo.zip
    /// files, so neither appears as a plain file entry.
    /// </summary>
    private static bool ShouldSkipSourceFile(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        return string.Equals(fileName, "manifest.json", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".pbo.zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Server-Manifest kann noch alte <c>.pbo</c>-Einträge enthalten. Seit
    /// <c>.pbo</c> nur noch per <c>.pbo.zip</c> verteilt werden, sind diese
    /// als <c>FileCheck</c>- oder Orphan-Kandidaten zu ignorieren.
    /// </summary>
    private static bool ShouldSkipManifestEntry(ManifestFileEntry entry)
    {
        // For example "addons/a.pbo" is skipped, while "addons/a.pbo.zip" and "readme.txt" are
        // kept.
        if (entry.Path.EndsWith(".pbo", StringComparison.OrdinalIgnoreCase)
            && !entry.Path.EndsWith(".pbo.zip", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A zip entry is judged by the extracted PBO at its ExtractTo path, compared with
    /// ResolveContentHash. Any other entry must first match the manifest size, which avoids hashing
    /// a file whose length already differs. A missing file is never up to date.
    /// </summary>
    private static async Task<bool> IsLocalEntryUpToDateAsync(
        ManifestFileEntry entry,
        string localModRoot,
        CancellationToken cancellationToken)
    {
        var relativePath = FtpPathNormalizer.ToLocalPath(entry.IsPboZipEntry ? entry.ResolveExtractTo() : entry.Path);
        var localPath = Path.Combine(localModRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(localPath))
            return false;

        var fileInfo = new FileInfo(localPath);
        if (entry.IsPboZipEntry)
        {
            // PBO validation only compares extracted content hashes.
            // Do not trust file size/timestamps.
            var actualContentHash = await TryComputeHashWithRetryAsync(localPath, cancellationToken, maxAttempts: 3);
            return actualContentHash is not null
                && string.Equals(actualContentHash, entry.ResolveContentHash(), StringComparison.OrdinalIgnoreCase);
        }
        if (fileInfo.Length != entry.Size)
            return false;

        var computed = await TryComputeHashWithRetryAsync(localPath, cancellationToken, maxAttempts: 3);
        return computed is not null
            && string.Equals(computed, entry.Hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retries only when the hash comes back null. With the default three attempts it waits 250 ms
    /// after the first failure and 500 ms after the second, then returns null. Cancellation during
    /// a wait throws.
    /// </summary>
    private static async Task<string?> TryComputeHashWithRetryAsync(
        string localPath,
        CancellationToken cancellationToken,
        int maxAttempts = 3)
    {
        var attempt = 1;
        while (attempt <= maxAttempts)
        {
            var hash = await HashService.TryComputeSha256CachedAsync(localPath, cancellationToken);
            if (hash is not null)
                return hash;

            if (attempt < maxAttempts)
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken);

            attempt++;
        }

        return null;
    }

    /// <summary>
    /// Example on Windows: root C:\m and file C:\m\addons\a.pbo give "addons/a.pbo".
    /// </summary>
    private static string ToRelativePath(string rootPath, string filePath) =>
        Path.GetRelativePath(rootPath, filePath).Replace('\\', '/');

    /// <summary>
    /// Combines a manifest-relative path with the root and rejects any result whose full path does
    /// not start with the root's full path plus a separator, compared case-insensitively. For root
    /// C:\mods\a, "addons/x.pbo" passes, while "../b/x.pbo" resolves to C:\mods\b\x.pbo and throws.
    /// An empty relative path resolves to the root itself and also throws. The trailing separator
    /// stops a sibling such as C:\mods\ab from passing. The combined path is returned, not the full
    /// path.
    /// </summary>
    internal static string CombineWithinRoot(string rootPath, string relativePath)
    {
        var combined = Path.Combine(rootPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        // An empty root is treated as the current directory.
        var fullRoot = Path.GetFullPath(string.IsNullOrEmpty(rootPath) ? "." : rootPath);
        var rootPrefix = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pfad liegt ausserhalb des Mod-Ordners: " + relativePath);
        return combined;
    }

    /// <summary>
    /// Lists local files, as '/'-separated relative paths, that no filtered manifest entry expects;
    /// zip entries are expected at their extracted PBO path. manifest.json and any .pbo.zip are
    /// never reported, but every other unlisted file is, including leftover temp files. A missing
    /// root yields an empty list.
    /// </summary>
    private static List<string> FindOrphanLocalFiles(
        ModManifest remoteManifest,
        string localModRoot,
        CancellationToken cancellationToken)
    {
        var expectedRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in remoteManifest.Files)
        {
            if (ShouldSkipManifestEntry(entry))
                continue;
            var path = entry.IsPboZipEntry ? entry.ResolveExtractTo() : entry.Path;
            expectedRelativePaths.Add(FtpPathNormalizer.ToLocalPath(path));
        }

        var orphans = new List<string>();
        if (!Directory.Exists(localModRoot))
            return orphans;

        foreach (var filePath in Directory.EnumerateFiles(localModRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(filePath);

            if (string.Equals(fileName, "manifest.json", StringComparison.OrdinalIgnoreCase))
                continue;

            if (fileName.EndsWith(".pbo.zip", StringComparison.OrdinalIgnoreCase))
                continue;

            var relative = ToRelativePath(localModRoot, filePath);
            if (!expectedRelativePaths.Contains(relative))
                orphans.Add(relative);
        }

        return orphans;
    }

    /// <summary>
    /// Deletes every .pbo.zip under the root whose '/'-separated relative path is not in the given
    /// set. The manifest build passes the zips it recorded, so the zip of a removed PBO goes away.
    /// Deletion is synchronous and ignores cancellation.
    /// </summary>
    private static void RemoveOrphanPboZipFiles(string modRootPath, IReadOnlySet<string> validRelativeZipPaths)
    {
        foreach (var zipFilePath in Directory.EnumerateFiles(modRootPath, "*.pbo.zip", SearchOption.AllDirectories))
        {
            var relativeZipPath = ToRelativePath(modRootPath, zipFilePath);
            if (!validRelativeZipPaths.Contains(relativeZipPath))
                File.Delete(zipFilePath);
        }
    }
}
