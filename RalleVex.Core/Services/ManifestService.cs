/*
 * Builds the manifest for a mod folder and saves it as manifest.json beside the files. Each .pbo
 * is hashed and packed into a neighbouring .pbo.zip (or its existing zip is reused), and every
 * other file is hashed. BuildModPackAsync loads the previous manifest, calls BuildManifestAsync,
 * saves the outcome and diffs it against the previous one. Inside BuildManifestAsync, PBOs pass
 * through an optional fast pre-pass and then a queue drained by ten worker loops, whose real
 * concurrency is capped by a memory-based limit. A session object can pause or stop the run, in
 * which case a partial manifest merged with the previous one is returned and saved.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using RalleVex.Core.Models;

namespace RalleVex.Core.Services;
public sealed partial class ManifestService
{
    /// <summary>
    /// Shared by save and load, so property names are written and read in camelCase; indentation
    /// only affects the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Re-read on every attempt to acquire a worker, so pack concurrency follows what the memory
    /// monitor recommends at that moment; 10 matches the number of worker loops and status slots.
    /// </summary>
    internal static int GetEffectiveParallelPackWorkers() =>
        SystemMemoryMonitor.GetRecommendedWorkerCount(10);

    /// <summary>
    /// Returns the new manifest plus how many PBO zips were packed and how many were reused.
    /// Outside Sync mode, a zip is reused when its recorded PBO hash and its own hash still match.
    /// In Sync mode the fast pre-pass is skipped, and each listed zip is re-hashed before it is
    /// reused.
    /// </summary>
    public async Task<(ModManifest Manifest, int PboZipsCreated, int PboZipsReused)> BuildManifestAsync(
        string modRootPath,
        string modFolderName,
        string channel,
        ModManifest? previousManifest = null,
        IProgress<BuildProgressReport>? progress = null,
        CancellationToken cancellationToken = default,
        BuildSessionControl? session = null,
        ModBuildMode buildMode = ModBuildMode.Full)
    {
        if (!Directory.Exists(modRootPath))
            throw new DirectoryNotFoundException($"Mod-Ordner nicht gefunden: {modRootPath}");

        var startedAt = DateTime.UtcNow;
        // An absent or empty previous manifest marks an initial build. In this method that only
        // changes message texts and the IsInitialBuild flag.
        var isInitialBuild = previousManifest is null || previousManifest.Files.Count == 0;
        // Keyed by manifest path, case-insensitively. A previous manifest with two paths that
        // differ only in case makes ToDictionary throw.
        var previousEntries = previousManifest?.Files
            .ToDictionary(entry => entry.Path, entry => entry, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, ManifestFileEntry>(StringComparer.OrdinalIgnoreCase);

        Report(
            progress,
            startedAt,
            new BuildProgressReport
            {
                Phase = "Scan",
                Message = isInitialBuild
                    ? "Manifest wird initial aufgebaut. Dateien werden gescannt..."
                    : "Bestehendes Manifest gefunden. Dateien werden geprueft...",
                IsInitialBuild = isInitialBuild,
            });

        // Scans on a thread-pool thread and sorts the paths case-insensitively, so the order of
        // manifest entries does not depend on the file system's enumeration order.
        var files = await Task.Run(() =>
            Directory.EnumerateFiles(modRootPath, "*", SearchOption.AllDirectories)
                .Where(path => !ShouldSkipSourceFile(path))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList(), cancellationToken);

        // .pbo files go through the packing pipeline and everything else is hashed directly. A
        // .pbo.zip never reaches this split because ShouldSkipSourceFile removed it.
        var pboFiles = files.Where(path => path.EndsWith(".pbo", StringComparison.OrdinalIgnoreCase)).ToList();
        var otherFiles = files.Where(path => !path.EndsWith(".pbo", StringComparison.OrdinalIgnoreCase)).ToList();
        var totalFiles = pboFiles.Count + otherFiles.Count;

        Report(
            progress,
            startedAt,
            new BuildProgressReport
            {
                Phase = "Scan",
                Message = isInitialBuild
                    ? $"{totalFiles} Datei(en) gefunden. Manifest wird initial aufgebaut..."
                    : $"{totalFiles} Datei(en) gefunden. Bestehendes Manifest wird geprueft...",
                TotalFiles = totalFiles,
                ProcessedFiles = 0,
                PboFilesTotal = pboFiles.Count,
                PboFilesReused = 0,
                OtherFilesTotal = otherFiles.Count,
                IsInitialBuild = isInitialBuild,
            });

        var manifest = new ModManifest
        {
            GeneratedUtc = DateTime.UtcNow,
            ModFolder = modFolderName,
            Channel = channel,
        };

        var pboZipPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processedFiles = 0;
        var pboPacked = 0;
        var pboReused = 0;
        // One status text per worker slot, 0 to 9. Each worker writes only its own slot, and every
        // progress report carries the whole array.
        var workerStatuses = Enumerable.Repeat("Bereit", 10).ToArray();
        // Results are stored at the PBO's sorted index, so the manifest keeps the sorted order
        // however the workers finish. A slot left null means that PBO was not processed.
        var pboEntries = new ManifestFileEntry[pboFiles.Count];
        var pboQueue = new Queue<(int Index, string FilePath)>();
        for (var index = 0; index < pboFiles.Count; index++)
            pboQueue.Enqueue((index, pboFiles[index]));
        // PackPboZipAsync waits on this limiter around each zip creation, separately from the
        // worker limit below.
        var packLimiter = new ParallelPackLimiter(4);
        // Updated from GetEffectiveParallelPackWorkers on every acquire attempt; the initial 1 is
        // only what reports show before the first attempt.
        var activeWorkerLimit = 1;
        var activeWorkers = 0;
        var workerLock = new object();

        // Fast pre-pass used only when a previous manifest exists and the mode is not Sync, which
        // re-hashes every zip. PBOs whose zip is still valid are taken over without hashing the
        // PBO, and the queue is rebuilt with only the PBOs that still need work.
        if (buildMode != ModBuildMode.Sync && previousManifest?.Files.Count > 0)
        {
            var pendingItems = pboQueue.ToArray();
            pboQueue.Clear();
            var skippedFromManifest = 0;
            var scannedPbos = 0;

            await Parallel.ForEachAsync(
                pendingItems,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = 10,
                    CancellationToken = cancellationToken,
                },
                async (item, ct) =>
                {
                    // When a stop is requested during the scan, the PBO goes back into the queue
                    // unchecked rather than being lost from it.
                    if (session is not null && session.StopRequested)
                    {
                        lock (pboQueue)
                            pboQueue.Enqueue(item);
                        return;
                    }

                    var relativePboPath = ToRelativePath(modRootPath, item.FilePath);
                    // On success, TrySkipCompletedPboAsync fills pboEntries and pboZipPaths
                    // itself; otherwise the PBO is re-queued for full processing.
                    if (await TrySkipCompletedPboAsync(
                            modRootPath, item.Index, item.FilePath,
                            previousEntries, pboEntries, pboZipPaths, ct))
                    {
                        Interlocked.Increment(ref skippedFromManifest);
                        Interlocked.Increment(ref processedFiles);
                        Interlocked.Increment(ref pboReused);
                    }
                    else
                    {
                        lock (pboQueue)
                            pboQueue.Enqueue(item);
                    }

                    var scanned = Interlocked.Increment(ref scannedPbos);
                    // Reports after the first, every fifth and the last scanned PBO. With 12 PBOs
                    // that is after 1, 5, 10 and 12.
                    if (scanned == pendingItems.Length || scanned == 1 || scanned % 5 == 0)
                    {
                        int stillQueued;
                        lock (pboQueue)
                            stillQueued = pboQueue.Count;

                        ReportPboProgress(
                            new BuildProgressReport
                            {
                                Phase = "Scan",
                                Message = $"PBO-Pruefung: {scanned}/{pendingItems.Length} | {Volatile.Read(ref skippedFromManifest)} uebersprungen, {stillQueued} offen",
                                CurrentFile = relativePboPath,
                                ProcessedFiles = scanned,
                                TotalFiles = totalFiles,
                                PboFilesTotal = pboFiles.Count,
                                PboFilesReused = Volatile.Read(ref pboReused),
                                OtherFilesTotal = otherFiles.Count,
                                IsInitialBuild = isInitialBuild,
                            });
                    }
                });

            ReportPboProgress(
                new BuildProgressReport
                {
                    Phase = "Scan",
                    Message = $"PBO-Pruefung abgeschlossen: {skippedFromManifest} uebersprungen, {pboQueue.Count} offen.",
                    ProcessedFiles = processedFiles,
                    TotalFiles = totalFiles,
                    PboFilesTotal = pboFiles.Count,
                    PboFilesReused = pboReused,
                    OtherFilesTotal = otherFiles.Count,
                    IsInitialBuild = isInitialBuild,
                });
        }

        // Polls every 250 ms until the current limit leaves room, then reserves a slot under the
        // lock. It returns false on a stop request or when cancellation is seen at the loop check;
        // cancellation during the delay throws from Task.Delay instead.
        async Task<bool> TryAcquireBuildWorkerAsync()
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (session is not null && session.StopRequested)
                    return false;

                lock (workerLock)
                {
                    activeWorkerLimit = GetEffectiveParallelPackWorkers();
                    if (activeWorkers < activeWorkerLimit)
                    {
                        activeWorkers++;
                        return true;
                    }
                }

                await Task.Delay(250, cancellationToken);
            }

            return false;
        }

        // Never lets the count drop below zero.
        void ReleaseBuildWorker()
        {
            lock (workerLock)
                activeWorkers = Math.Max(0, activeWorkers - 1);
        }

        int WorkerLimit()
        {
            lock (workerLock)
                return activeWorkerLimit;
        }

        void ReportPboProgress(BuildProgressReport report)
        {
            Report(progress, startedAt, report, workerStatuses, WorkerLimit());
        }

        // Handles one PBO: waits for memory headroom, hashes the PBO, then reuses or repacks its
        // zip depending on the mode. It stores the entry at the PBO's index and records the zip
        // path so the final cleanup keeps it.
        async Task ProcessPboAsync(int index, string filePath, int workerSlot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SystemMemoryMonitor.WaitForMemoryHeadroomAsync(
                cancellationToken,
                message =>
                {
                    workerStatuses[workerSlot] = "Warte: RAM";
                    ReportPboProgress(new BuildProgressReport
                    {
                        Phase = "RAM",
                        Message = message,
                        TotalFiles = totalFiles,
                        ProcessedFiles = Volatile.Read(ref processedFiles),
                        PboFilesTotal = pboFiles.Count,
                        PboFilesPacked = Volatile.Read(ref pboPacked),
                        PboFilesReused = Volatile.Read(ref pboReused),
                        OtherFilesTotal = otherFiles.Count,
                        IsInitialBuild = isInitialBuild,
                    });
                });
            var relativePboPath = ToRelativePath(modRootPath, filePath);
            // The zip sits beside its PBO with .zip appended, e.g. addons/a.pbo packs to
            // addons/a.pbo.zip, and that relative path is also the key looked up in
            // previousEntries.
            var relativeZipPath = relativePboPath + ".zip";
            var zipPath = filePath + ".zip";
            var hashMessage = isInitialBuild
                ? "PBO-Signaturen werden initial berechnet..."
                : "PBO-Signaturen werden geprueft...";

            string pboHash;
            string zipHash;
            long zipSize;

            workerStatuses[workerSlot] = $"Hash: {relativePboPath}";
            ReportPboProgress(new BuildProgressReport
            {
                Phase = "Hash",
                Message = hashMessage,
                CurrentFile = relativePboPath,
                TotalFiles = totalFiles,
                ProcessedFiles = Volatile.Read(ref processedFiles),
                PboFilesTotal = pboFiles.Count,
                PboFilesPacked = Volatile.Read(ref pboPacked),
                PboFilesReused = Volatile.Read(ref pboReused),
                OtherFilesTotal = otherFiles.Count,
                IsInitialBuild = isInitialBuild,
            });

            pboHash = await HashService.ComputeSha256Async(filePath, cancellationToken);
            previousEntries.TryGetValue(relativeZipPath, out var previousZipEntry);

            // Sync mode reuses a zip only when the recorded PBO hash equals the current one, the
            // zip exists, and a fresh hash of the zip equals the recorded zip hash. In every other
            // case the zip is deleted and packed again.
            if (buildMode == ModBuildMode.Sync)
            {
                if (previousZipEntry is not null
                    && string.Equals(previousZipEntry.ExtractHash, pboHash, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(zipPath))
                {
                    if (string.Equals(
                            await HashService.TryComputeSha256Async(zipPath, cancellationToken),
                            previousZipEntry.Hash,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        zipHash = previousZipEntry.Hash;
                        zipSize = previousZipEntry.Size;
                        Interlocked.Increment(ref pboReused);
                        workerStatuses[workerSlot] = $"Sync OK: {relativeZipPath}";
                    }
                    else
                    {
                        // The zip exists but its content no longer matches the record, so it is
                        // removed before repacking.
                        File.Delete(zipPath);

                        (zipHash, zipSize) = await PackPboZipAsync(filePath, zipPath, packLimiter, cancellationToken);
                        Interlocked.Increment(ref pboPacked);
                        workerStatuses[workerSlot] = $"Sync ZIP: {relativePboPath}";
                    }
                }
                else
                {
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);

                    (zipHash, zipSize) = await PackPboZipAsync(filePath, zipPath, packLimiter, cancellationToken);
                    Interlocked.Increment(ref pboPacked);
                    // NEU means no previous entry existed for this zip. UPDATE means an entry
                    // existed, but the PBO hash differed or the zip file was missing.
                    workerStatuses[workerSlot] = previousZipEntry is null
                        ? $"Sync NEU: {relativePboPath}"
                        : $"Sync UPDATE: {relativePboPath}";
                }
            }
            else
            {
                // Outside Sync mode the same conditions are checked by
                // TryReuseExistingPboZipAsync, which also compares the file size before hashing.
                if (await TryReuseExistingPboZipAsync(zipPath, pboHash, previousZipEntry, cancellationToken))
                {
                    zipHash = previousZipEntry!.Hash;
                    // The size is read from disk; TryReuseExistingPboZipAsync has just confirmed
                    // it equals the recorded size.
                    zipSize = new FileInfo(zipPath).Length;
                    Interlocked.Increment(ref pboReused);
                    workerStatuses[workerSlot] = $"Reuse: {relativeZipPath}";
                }
                else
                {
                    workerStatuses[workerSlot] = $"Pack: {relativePboPath}";
                    ReportPboProgress(new BuildProgressReport
                    {
                        Phase = "Pack",
                        Message = $"PBO wird neu gepackt: {relativePboPath}",
                        CurrentFile = relativePboPath,
                        TotalFiles = totalFiles,
                        ProcessedFiles = Volatile.Read(ref processedFiles),
                        PboFilesTotal = pboFiles.Count,
                        PboFilesPacked = Volatile.Read(ref pboPacked),
                        PboFilesReused = Volatile.Read(ref pboReused),
                        OtherFilesTotal = otherFiles.Count,
                        IsInitialBuild = isInitialBuild,
                    });
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);

                    (zipHash, zipSize) = await PackPboZipAsync(filePath, zipPath, packLimiter, cancellationToken);
                    Interlocked.Increment(ref pboPacked);
                }
            }

            // pboZipPaths is shared by all workers and by the pre-pass, hence the lock.
            lock (pboZipPaths)
                pboZipPaths.Add(relativeZipPath);

            // Only the worker that dequeued this item writes its slot, so the array needs no lock.
            pboEntries[index] = new ManifestFileEntry
            {
                Path = relativeZipPath,
                Hash = zipHash,
                Size = zipSize,
                ExtractTo = relativePboPath,
                ExtractHash = pboHash,
            };

            Interlocked.Increment(ref processedFiles);
            workerStatuses[workerSlot] = "Bereit";
            ReportPboProgress(new BuildProgressReport
            {
                Phase = "PBO",
                Message = $"PBO verarbeitet: {relativePboPath}",
                CurrentFile = relativePboPath,
                TotalFiles = totalFiles,
                ProcessedFiles = Volatile.Read(ref processedFiles),
                PboFilesTotal = pboFiles.Count,
                PboFilesPacked = Volatile.Read(ref pboPacked),
                PboFilesReused = Volatile.Read(ref pboReused),
                OtherFilesTotal = otherFiles.Count,
                IsInitialBuild = isInitialBuild,
            });
        }

        // Waits while the session is paused and stops taking work when the session refuses it or
        // the queue is empty. Otherwise it dequeues one PBO and processes it under a reserved
        // worker slot.
        async Task PboWorkerAsync(int workerSlot)
        {
            while (true)
            {
                if (session is not null)
                {
                    await session.WaitUntilRunningAsync(cancellationToken);
                    if (!session.ShouldAcceptNewWork())
                        break;
                }

                (int Index, string FilePath) item;
                lock (pboQueue)
                {
                    if (pboQueue.Count == 0)
                        break;
                    item = pboQueue.Dequeue();
                }

                // If no worker slot can be reserved, the item is put back in the queue instead of
                // being dropped, and this worker ends.
                if (!await TryAcquireBuildWorkerAsync())
                {
                    lock (pboQueue)
                        pboQueue.Enqueue(item);
                    return;
                }

                // EnterOperation and ExitOperation bracket the processing in try/finally, and the
                // worker slot is released even if ProcessPboAsync throws.
                session?.EnterOperation();
                try
                {
                    await ProcessPboAsync(item.Index, item.FilePath, workerSlot);
                }
                finally
                {
                    session?.ExitOperation();
                    ReleaseBuildWorker();
                }
            }
        }

        // Starts ten worker loops, one per status slot. How many process PBOs at once is set by
        // activeWorkerLimit, not by this count.
        await Task.WhenAll(Enumerable.Range(0, 10).Select(PboWorkerAsync));
        session?.FinalizeStopState();
        // On a stop or pause, the non-PBO files are not hashed and no zip is deleted. The partial
        // manifest keeps previous entries for everything not processed in this run.
        if (session is not null && session.IsStopPendingOrPaused)
        {
            var partialManifest = MergePartialManifest(manifest, pboEntries, previousManifest);
            return (partialManifest, pboPacked, pboReused);
        }


        // Null slots belong to PBOs that were never processed and are skipped.
        foreach (var entry in pboEntries)
        {
            if (entry is not null)
                manifest.Files.Add(entry);
        }

        // From here on, only this single-threaded loop advances the counter, starting at the PBO
        // total.
        processedFiles = pboFiles.Count;

        foreach (var filePath in otherFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SystemMemoryMonitor.WaitForMemoryHeadroomAsync(cancellationToken, null);

            var relativePath = ToRelativePath(modRootPath, filePath);

            processedFiles++;
            ReportPboProgress(
                new BuildProgressReport
                {
                    Phase = "Hash",
                    Message = "Datei-Signaturen werden berechnet...",
                    CurrentFile = relativePath,
                    TotalFiles = totalFiles,
                    ProcessedFiles = processedFiles,
                    PboFilesTotal = pboFiles.Count,
                    PboFilesPacked = pboPacked,
                    PboFilesReused = pboReused,
                    OtherFilesTotal = otherFiles.Count,
                    IsInitialBuild = isInitialBuild,
                });

            var fileInfo = new FileInfo(filePath);
            // A previous hash is reused only when the size matches and a fresh hash of the file
            // confirms it. Otherwise the file is hashed again and its current size is stored.
            if (previousEntries.TryGetValue(relativePath, out var previousFileEntry)
                && fileInfo.Length == previousFileEntry.Size
                && string.Equals(
                    await HashService.TryComputeSha256Async(filePath, cancellationToken),
                    previousFileEntry.Hash,
                    StringComparison.OrdinalIgnoreCase))
            {
                manifest.Files.Add(new ManifestFileEntry
                {
                    Path = relativePath,
                    Hash = previousFileEntry.Hash,
                    Size = previousFileEntry.Size,
                });
            }
            else
            {
                manifest.Files.Add(new ManifestFileEntry
                {
                    Path = relativePath,
                    Hash = await HashService.ComputeSha256Async(filePath, cancellationToken),
                    Size = fileInfo.Length,
                });
            }

            await Task.Yield();
        }

        ReportPboProgress(
            new BuildProgressReport
            {
                Phase = "Cleanup",
                Message = "Verwaiste PBO-ZIP-Dateien werden entfernt...",
                TotalFiles = totalFiles,
                ProcessedFiles = processedFiles,
                PboFilesTotal = pboFiles.Count,
                PboFilesPacked = pboPacked,
                PboFilesReused = pboReused,
                OtherFilesTotal = otherFiles.Count,
                IsInitialBuild = isInitialBuild,
            });

        // Deletes every .pbo.zip under the root that this build did not record, such as the zip of
        // a PBO that was removed.
        RemoveOrphanPboZipFiles(modRootPath, pboZipPaths);

        return (manifest, pboPacked, pboReused);
    }

    /// <summary>
    /// Writes the JSON to manifestPath + ".tmp" and only then replaces or moves it onto
    /// manifestPath, so the existing manifest is untouched until the new one is fully written. A
    /// stale temp file from an earlier attempt is deleted first.
    /// </summary>
    public async Task SaveManifestAsync(ModManifest manifest, string manifestPath, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);

        var tempPath = manifestPath + ".tmp";
        if (File.Exists(tempPath))
            File.Delete(tempPath);

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, manifest, JsonOptions, cancellationToken);
        }

        // File.Replace needs the destination to exist, hence the Move for a first save; the null
        // argument means no backup copy is kept.
        if (File.Exists(manifestPath))
            File.Replace(tempPath, manifestPath, null);
        else
            File.Move(tempPath, manifestPath);
    }

    /// <summary>
    /// Returns null when the file does not exist; malformed JSON throws from the deserializer.
    /// </summary>
    public async Task<ModManifest?> LoadManifestAsync(string manifestPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(manifestPath))
            return null;

        await using var stream = File.OpenRead(manifestPath);
        return await JsonSerializer.DeserializeAsync<ModManifest>(stream, JsonOptions, cancellationToken);
    }

    public async Task<BuildResult> BuildModPackAsync(
        string channelRootPath,
        string modFolderName,
        string channelName,
        IProgress<BuildProgressReport>? progress = null,
        CancellationToken cancellationToken = default,
        BuildSessionControl? session = null,
        ModBuildMode buildMode = ModBuildMode.Full)
    {
        // The manifest lives inside the mod folder it describes; BuildManifestAsync leaves it out
        // of the scan through ShouldSkipSourceFile.
        var modRootPath = Path.Combine(channelRootPath, modFolderName);
        var manifestPath = Path.Combine(modRootPath, "manifest.json");
        var previousManifest = await LoadManifestAsync(manifestPath, cancellationToken);
        // Sync mode needs recorded hashes to compare against, so it refuses to run without a
        // non-empty previous manifest.
        if (buildMode == ModBuildMode.Sync
            && (previousManifest is null || previousManifest.Files.Count == 0))
            throw new InvalidOperationException(
                $"Synchronisieren fuer {modFolderName} nicht moeglich: kein Manifest unter {manifestPath}");

        var isInitialBuild = previousManifest is null || previousManifest.Files.Count == 0;
        var startedAt = DateTime.UtcNow;

        Report(
            progress,
            startedAt,
            new BuildProgressReport
            {
                Phase = "Start",
                Message = buildMode == ModBuildMode.Sync
                    ? $"Synchronisation fuer {modFolderName} ({channelName}) gestartet."
                    : (isInitialBuild
                        ? $"Initialer Build fuer {modFolderName} ({channelName}) gestartet."
                        : $"Inkrementeller Build fuer {modFolderName} ({channelName}) gestartet."),
                IsInitialBuild = isInitialBuild,
            });

        var (manifest, pboZipsCreated, pboZipsReused) = await BuildManifestAsync(
            modRootPath,
            modFolderName,
            channelName,
            previousManifest,
            progress,
            cancellationToken,
            session,
            buildMode);

        // The manifest is saved below whether or not the build paused, so a paused build still
        // writes its merged partial manifest.
        var buildPaused = session is not null && session.IsStopPendingOrPaused;

        Report(
            progress,
            startedAt,
            new BuildProgressReport
            {
                Phase = buildPaused ? "Pause" : "Manifest",
                Message = buildPaused
                    ? $"Build pausiert – Manifest gespeichert ({manifest.Files.Count} Eintraege): {manifestPath}"
                    : $"Manifest wird gespeichert ({manifest.Files.Count} Eintraege): {manifestPath}",
                TotalFiles = manifest.Files.Count,
                ProcessedFiles = manifest.Files.Count,
                IsInitialBuild = isInitialBuild,
            });

        await SaveManifestAsync(manifest, manifestPath, cancellationToken);

        // Absolute paths of all zip entries in the saved manifest, including reused ones.
        var pboZipPaths = manifest.Files
            .Where(entry => entry.IsPboZipEntry)
            .Select(entry => Path.Combine(modRootPath, entry.Path.Replace('/', Path.DirectorySeparatorChar)))
            .ToList();

        var changedFiles = new List<string>();
        var newFiles = new List<string>();
        var removedFiles = new List<string>();

        // Diffs by path and hash. For previous {a:1, b:2} and current {a:1, b:3, c:4}, NewFiles is
        // [c], ChangedFiles is [b] and RemovedFiles is empty. Both dictionaries throw if a
        // manifest holds two paths that differ only in case.
        var previousEntriesForResult = previousManifest?.Files
            .ToDictionary(f => f.Path, f => f.Hash, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var currentEntries = manifest.Files
            .ToDictionary(f => f.Path, f => f.Hash, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in manifest.Files)
        {
            if (!previousEntriesForResult.TryGetValue(entry.Path, out var previousHash))
                newFiles.Add(entry.Path);
            else if (!string.Equals(previousHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
                changedFiles.Add(entry.Path);
        }

        foreach (var path in previousEntriesForResult.Keys)
        {
            if (!currentEntries.ContainsKey(path))
                removedFiles.Add(path);
        }

        Report(
            progress,
            startedAt,
            new BuildProgressReport
            {
                Phase = buildPaused ? "Pause" : "Done",
                Message = buildPaused
                    ? $"Build fuer {modFolderName} pausiert. Fortsetzen oder Synchronisieren moeglich."
                    : buildMode == ModBuildMode.Sync
                        ? $"Synchronisation fuer {modFolderName} abgeschlossen."
                        : (isInitialBuild
                            ? $"Initialer Build fuer {modFolderName} abgeschlossen."
                            : $"Build fuer {modFolderName} abgeschlossen."),
                TotalFiles = manifest.Files.Count,
                ProcessedFiles = manifest.Files.Count,
                IsInitialBuild = isInitialBuild,
            });

        return new BuildResult
        {
            Manifest = manifest,
            ManifestPath = manifestPath,
            PboZipPaths = pboZipPaths,
            ChangedFiles = changedFiles,
            NewFiles = newFiles,
            RemovedFiles = removedFiles,
            TotalFiles = manifest.Files.Count,
            PboZipsCreated = pboZipsCreated,
            PboZipsReused = pboZipsReused,
            WasInitialBuild = isInitialBuild,
            WasPaused = buildPaused,
            BuildMode = buildMode,
        };
    }
    /// <summary>
    /// Waits for memory headroom first and then for a limiter slot, and releases the slot in
    /// finally so a failed pack does not keep it.
    /// </summary>
    private static async Task<(string Sha256, long Size)> PackPboZipAsync(
        string pboPath,
        string zipPath,
        ParallelPackLimiter packLimiter,
        CancellationToken cancellationToken)
    {
        await SystemMemoryMonitor.WaitForMemoryHeadroomAsync(cancellationToken, null);
        await packLimiter.WaitAsync(cancellationToken);
        try
        {
            return await PboZipService.CreatePboZipAsync(pboPath, zipPath, cancellationToken);
        }
        finally
        {
            packLimiter.Release();
        }
    }
    /// <summary>
    /// Fast check used by the pre-pass. It accepts the previous zip entry without hashing the PBO
    /// when the zip is listed and present, has the recorded size, is not older than its PBO, and
    /// the record carries both hashes. For example, a PBO edited after its zip was written has a
    /// later write time and is sent back to full processing.
    /// </summary>
    private static async Task<bool> TrySkipCompletedPboAsync(
    string modRootPath,
    int index,
    string filePath,
    IReadOnlyDictionary<string, ManifestFileEntry> previousEntries,
    ManifestFileEntry[] pboEntries,
    HashSet<string> pboZipPaths,
    CancellationToken cancellationToken)
    {
        var relativePboPath = ToRelativePath(modRootPath, filePath);
        var relativeZipPath = relativePboPath + ".zip";
        var zipPath = filePath + ".zip";

        if (!previousEntries.TryGetValue(relativeZipPath, out var previousZipEntry)
            || !File.Exists(zipPath))
        {
            return false;
        }

        var pboInfo = new FileInfo(filePath);
        var zipInfo = new FileInfo(zipPath);
        if (zipInfo.Length != previousZipEntry.Size)
            return false;
        if (pboInfo.LastWriteTimeUtc > zipInfo.LastWriteTimeUtc)
            return false;

        if (!string.IsNullOrWhiteSpace(previousZipEntry.ExtractHash)
            && !string.IsNullOrWhiteSpace(previousZipEntry.Hash))
        {
            pboEntries[index] = new ManifestFileEntry
            {
                Path = relativeZipPath,
                Hash = previousZipEntry.Hash,
                Size = previousZipEntry.Size,
                ExtractTo = relativePboPath,
                ExtractHash = previousZipEntry.ExtractHash,
            };

            lock (pboZipPaths)
                pboZipPaths.Add(relativeZipPath);

            return true;
        }

        var storedZipHash = await HashService.TryComputeSha256Async(zipPath, cancellationToken);
        if (storedZipHash is null
            || !string.Equals(storedZipHash, previousZipEntry.Hash, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(previousZipEntry.ExtractHash))
            return false;

        pboEntries[index] = new ManifestFileEntry
        {
            Path = relativeZipPath,
            Hash = previousZipEntry.Hash,
            Size = previousZipEntry.Size,
            ExtractTo = relativePboPath,
            ExtractHash = previousZipEntry.ExtractHash,
        };

        lock (pboZipPaths)
            pboZipPaths.Add(relativeZipPath);

        return true;
    }

    /// <summary>
    /// Builds the manifest saved when a build stops early. Entries produced in this run come first,
    /// then previous zip entries that were not rebuilt, then previous non-zip entries whose paths
    /// are not present yet. The non-PBO files were not re-scanned in this case, so their old
    /// entries are kept as they were.
    /// </summary>
    private static ModManifest MergePartialManifest(
        ModManifest shell,
        ManifestFileEntry?[] pboEntries,
        ModManifest? previousManifest)
    {
        var manifest = new ModManifest
        {
            GeneratedUtc = DateTime.UtcNow,
            ModFolder = shell.ModFolder,
            Channel = shell.Channel,
            Version = shell.Version,
        };

        var already = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in pboEntries)
        {
            if (entry is null)
                continue;
            manifest.Files.Add(entry);
            already.Add(entry.Path);
        }

        if (previousManifest is not null)
        {
            foreach (var entry in previousManifest.Files)
            {
                if (entry.IsPboZipEntry)
                {
                    if (!already.Contains(entry.Path))
                        manifest.Files.Add(entry);
                    continue;
                }

                // A linear scan over the entries gathered so far, compared case-insensitively.
                if (manifest.Files.Any(f => f.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))
                    continue;
                manifest.Files.Add(entry);
            }
        }

        return manifest;
    }

    /// <summary>
    /// The cheap checks run first, so the zip is hashed only when it exists, has the recorded size
    /// and was built from a PBO with the current hash. An unreadable zip whose hash comes back null
    /// counts as a mismatch whenever a hash is recorded.
    /// </summary>
    private static async Task<bool> TryReuseExistingPboZipAsync(
        string zipPath,
        string pboHash,
        ManifestFileEntry? previousZipEntry,
        CancellationToken cancellationToken)
    {
        if (previousZipEntry is null || !File.Exists(zipPath))
            return false;

        var zipInfo = new FileInfo(zipPath);
        if (zipInfo.Length != previousZipEntry.Size)
            return false;

        if (!string.Equals(previousZipEntry.ExtractHash, pboHash, StringComparison.OrdinalIgnoreCase))
            return false;

        var storedZipHash = await HashService.TryComputeSha256Async(zipPath, cancellationToken);
        return string.Equals(storedZipHash, previousZipEntry.Hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends a fresh copy of the report with the time elapsed since startedAt, the worker statuses
    /// (empty when none are given), the worker limit and the current memory readings from
    /// SystemMemoryMonitor. Reports sent outside the worker phase use the default limit of 10.
    /// </summary>
    private static void Report(
        IProgress<BuildProgressReport>? progress,
        DateTime startedAt,
        BuildProgressReport report,
        IReadOnlyList<string>? workerStatuses = null,
        int activeWorkerLimit = 10)
    {
        progress?.Report(new BuildProgressReport
        {
            Phase = report.Phase,
            Message = report.Message,
            CurrentFile = report.CurrentFile,
            TotalFiles = report.TotalFiles,
            ProcessedFiles = report.ProcessedFiles,
            PboFilesTotal = report.PboFilesTotal,
            PboFilesPacked = report.PboFilesPacked,
            PboFilesReused = report.PboFilesReused,
            OtherFilesTotal = report.OtherFilesTotal,
            IsInitialBuild = report.IsInitialBuild,
            Elapsed = DateTime.UtcNow - startedAt,
            WorkerStatuses = workerStatuses ?? Array.Empty<string>(),
            ActiveWorkerLimit = activeWorkerLimit,
            MemoryLoadPercent = SystemMemoryMonitor.GetSystemMemoryLoadPercent(),
            MemoryUsedGigabytes = SystemMemoryMonitor.GetProcessWorkingSetGigabytes(),
            MemoryTotalGigabytes = SystemMemoryMonitor.GetSystemUsedPhysicalGigabytes(),
            MemoryLimitGigabytes = SystemMemoryMonitor.GetTotalPhysicalBytes() / SystemMemoryMonitor.BytesPerGigabyte,
        });
    }
}
