/*
 * Checks and updates the server mods in two stages. AnalyzeAsync fetches each mod folder's
 * manifest from the LIVE or DEV path, compares it with the local folder and collects download
 * tasks and orphan files. DownloadAsync then downloads those tasks, processes zip packages and
 * validates every folder against its manifest. AnalyzeAndDownloadAsync and SyncAsync run the two
 * stages back to back. Both stages first call EnsureCanSync. The analysis result is the only state
 * handed from one stage to the next, carrying the manifests, local roots and tasks that
 * DownloadAsync relies on.
 */
using System.IO;
using RalleVex.Core.Models;
using RalleVex.Core.Services;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Verbindet FTP-Manifest-Sync aus RalleVex.Core mit Arma-3-Launcher-Einstellungen und Prozess-Check.
/// </summary>
public sealed class ModSyncOrchestrator
{
    /// <summary>
    /// Every manifest download and file sync goes to this one host; only the channel path differs
    /// between LIVE and DEV.
    /// </summary>
    internal const string ExpectedFtpHost = "sync.gameserver.example";

    private readonly Arma3Service _arma3Service;
    /// <summary>
    /// Both services are created once per orchestrator and shared by all parallel mod-folder
    /// workers in AnalyzeAsync.
    /// </summary>
    private readonly ManifestService _manifestService = new();
    private readonly FtpSyncService _ftpSyncService = new();

    public ModSyncOrchestrator(Arma3Service arma3Service)
    {
        _arma3Service = arma3Service;
    }

    /// <summary>Prüft Manifest und markiert veraltete oder fehlende Mod-Dateien ohne Download.</summary>
    public async Task<SyncAnalysisResult> AnalyzeAsync(
        LauncherSettings settings,
        IProgress<SyncCheckProgressReport>? progress,
        CancellationToken cancellationToken = default)
    {
        EnsureCanSync(settings);

        // For example, with UseDevChannel set and folder @RalleVex_ArmA3, the manifest is read
        // from /DEV/@RalleVex_ArmA3/manifest.json.
        var ftpPath = settings.UseDevChannel ? "/DEV" : "/LIVE";
        // These names must stay equal to those LaunchParametersBuilder puts into the -mod
        // argument.
        var modFolders = GetModFolders(settings);
        // Limits per-mod checking to 1–10 workers regardless of the stored setting.
        var maxWorkers = Math.Clamp(settings.MaxParallelChecks, 1, 10);
        var allTasks = new List<FileSyncTask>();
        var allPending = new List<SyncPendingFile>();
        var allOrphans = new List<SyncPendingFile>();
        var remoteManifests = new List<(string ModFolder, ModManifest Manifest)>();
        var tasksByMod = new List<(string ModFolder, string LocalModRoot, IReadOnlyList<FileSyncTask> Tasks)>();
        var totalEntries = 0;
        var upToDateCount = 0;
        // Guards every list and counter declared above, because mod-folder workers add to them
        // from parallel callbacks.
        var stateLock = new object();

        // Workers are capped at the folder count, so one folder gets one worker even when
        // maxWorkers is 10. maxWorkers is also passed to the per-file analysis, so checks are
        // parallel at both levels.
        await Parallel.ForEachAsync(modFolders, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Min(maxWorkers, modFolders.Count),
            CancellationToken = cancellationToken
        }, async (modFolder, ct) =>
        {
            progress?.Report(new SyncCheckProgressReport
            {
                Phase = "Manifest",
                Message = "Manifest wird vom Server geladen: " + modFolder,
                CurrentFile = ftpPath + "/" + modFolder + "/manifest.json"
            });
            var remoteManifest = await _ftpSyncService.DownloadManifestAsync(ExpectedFtpHost, ftpPath, modFolder, ct);
            var localModRoot = Path.Combine(settings.ModsDirectory, modFolder);
            // Backslashes are turned into '/' so the remote base uses FTP-style separators.
            var remoteModBase = (ftpPath + "/" + modFolder).Replace('\\', '/');

            // Leftover packages from an earlier interrupted sync are recovered before analysis, so
            // they aren't counted as missing files.
            await _manifestService.RecoverLeftoverPboZipPackagesAsync(remoteManifest, localModRoot, progress, ct);

            var analyzeTask = _manifestService.AnalyzeFilesToSyncAsync(
                remoteManifest,
                modFolder,
                localModRoot,
                remoteModBase,
                progress,
                ct,
                maxWorkers);
            var orphanTask = _manifestService.FindOrphanLocalFilesAsync(remoteManifest, localModRoot, ct);
            // Download analysis and orphan search read the same folder independently, so they run
            // concurrently.
            await Task.WhenAll(analyzeTask, orphanTask);

            // Both tasks have already completed, so awaiting them again only reads their results.
            var (tasks, pending, upToDate, entries) = await analyzeTask;
            var orphans = await orphanTask;
            // Mod folders finish in any order; the shared lists are only changed under this lock.
            lock (stateLock)
            {
                allTasks.AddRange(tasks);
                allPending.AddRange(pending);
                allOrphans.AddRange(orphans.Select(path => new SyncPendingFile
                {
                    ModFolder = modFolder,
                    DisplayPath = path,
                    IsOrphan = true
                }));
                totalEntries += entries;
                upToDateCount += upToDate;
                remoteManifests.Add((modFolder, remoteManifest));
                // Pairs each folder's tasks with its local root; DownloadAsync uses this for zip
                // processing and to find roots during validation.
                tasksByMod.Add((modFolder, localModRoot, tasks));
            }
        });

        // Counts as up to date only when there is nothing to download and no orphan. PendingBytes
        // sums task sizes: two tasks of 100 and 250 bytes give 350.
        return new SyncAnalysisResult
        {
            AlreadyUpToDate = allTasks.Count == 0 && allOrphans.Count == 0,
            TotalEntries = totalEntries,
            UpToDateCount = upToDateCount,
            PendingCount = allTasks.Count,
            OrphanCount = allOrphans.Count,
            PendingBytes = allTasks.Sum(task => task.Size),
            PendingFiles = allPending,
            OrphanFiles = allOrphans,
            DownloadTasks = allTasks,
            RemoteManifests = remoteManifests,
            TasksByMod = tasksByMod
        };
    }

    /// <summary>Lädt Dateien aus der Analyse nach und startet die Validierung.</summary>
    public async Task<ModSyncResult> DownloadAsync(
        LauncherSettings settings,
        SyncAnalysisResult analysis,
        IProgress<SyncProgressReport>? progress,
        SyncSessionControl? session = null,
        CancellationToken cancellationToken = default)
    {
        EnsureCanSync(settings);
        var completedTasks = new List<FileSyncTask>();
        // Computed from the analysis before downloading, so orphans alone still lead to validation
        // even with no files to download.
        var needsSync = analysis.PendingCount > 0 || analysis.OrphanCount > 0;

        if (analysis.PendingCount > 0)
        {
            // The download worker count is clamped like the check workers: a stored 0 becomes 1
            // and 25 becomes 10. The session is passed through so a user stop can end the download
            // early.
            var downloaded = await _ftpSyncService.SyncFilesAsync(
                ExpectedFtpHost,
                analysis.DownloadTasks.ToList(),
                Math.Clamp(settings.MaxParallelDownloads, 1, 10),
                progress,
                session,
                cancellationToken);
            completedTasks.AddRange(downloaded);

            // Matches by local path, ignoring case, so the same relative path in two mod folders
            // is only marked done where it was downloaded.
            var completedSet = completedTasks.Select(task => task.LocalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (modFolder, localRoot, tasks) in analysis.TasksByMod)
            {
                var done = tasks.Where(task => completedSet.Contains(task.LocalPath)).ToList();
                if (done.Count > 0)
                {
                    // Downloaded zip packages are processed per mod folder before validation,
                    // since validation checks against the manifest.
                    await _manifestService.ProcessDownloadedPboZipTasksAsync(
                        done,
                        localRoot,
                        progress,
                        cancellationToken);
                }
            }
        }

        // After a user stop validation is skipped, because partial downloads would fail it.
        var wasStopped = session?.StopRequested == true;

        // With no pending files and no orphans, validation and the Done report are both skipped.
        if (!wasStopped && needsSync)
        {
            foreach (var (modFolder, remoteManifest) in analysis.RemoteManifests)
            {
                // Throws if a manifest has no matching TasksByMod entry; analysis always adds both
                // together.
                var localModRoot = analysis.TasksByMod.First(entry => entry.ModFolder == modFolder).LocalModRoot;
                progress?.Report(new SyncProgressReport
                {
                    Phase = "Validate",
                    Message = "Validierung: " + modFolder,
                    CurrentFile = modFolder
                });
                // Validation uses MaxParallelChecks with the same 1–10 clamp as the analysis.
                var validation = await _manifestService.ValidateLocalModAsync(
                    remoteManifest,
                    localModRoot,
                    progress,
                    cancellationToken,
                    Math.Clamp(settings.MaxParallelChecks, 1, 10));
                // The first failing folder throws, so later folders are not validated in that run.
                if (!validation.Success)
                {
                    // Only the first five failures are listed to keep the message short.
                    var failedList = string.Join(", ", validation.FailedFiles.Take(5));
                    throw new InvalidOperationException(
                        "Validierung fehlgeschlagen. Diese Dateien stimmen nicht mit dem Server ueberein: " + failedList);
                }
            }

            // Reports 1 of 1 so the progress display shows completion.
            progress?.Report(new SyncProgressReport
            {
                Phase = "Done",
                Message = "Alle Daten validiert, bereit zum Spielen.",
                CompletedFiles = 1,
                TotalFiles = 1
            });
        }

        // ValidationPassed is true whenever the user did not stop, including when no validation
        // ran because nothing needed syncing. AlreadyUpToDate also requires that nothing was
        // downloaded in this call.
        return new ModSyncResult
        {
            FilesDownloaded = completedTasks.Count,
            AlreadyUpToDate = analysis.AlreadyUpToDate && completedTasks.Count == 0,
            TotalBytes = completedTasks.Sum(task => task.Size),
            ValidationPassed = !wasStopped,
            WasStopped = wasStopped,
            StatusMessage = wasStopped
                ? $"Download gestoppt. {completedTasks.Count} Datei(en) heruntergeladen und verarbeitet."
                : "Alle Daten validiert, bereit zum Spielen."
        };
    }

    /// <summary>Prüft Manifest und lädt Mods aus LIVE oder DEV (Dev-Toggle).</summary>
    public Task<ModSyncResult> SyncAsync(
        LauncherSettings settings,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken = default)
    {
        // No check-progress reporter and no session are passed, so analysis progress is not
        // reported and the download cannot be stopped through a session.
        return AnalyzeAndDownloadAsync(settings, progress, null, cancellationToken);
    }

    public async Task<ModSyncResult> AnalyzeAndDownloadAsync(
        LauncherSettings settings,
        IProgress<SyncProgressReport>? downloadProgress,
        IProgress<SyncCheckProgressReport>? checkProgress,
        CancellationToken cancellationToken = default)
    {
        var analysis = await AnalyzeAsync(settings, checkProgress, cancellationToken);
        // The analysis is passed straight through, so the download works on exactly the folders,
        // roots and manifests just checked.
        return await DownloadAsync(settings, analysis, downloadProgress, null, cancellationToken);
    }

    private void EnsureCanSync(LauncherSettings settings)
    {
        // Runs first in both stages, so no manifest is fetched and no local file is written while
        // the game is running.
        if (_arma3Service.IsArma3Running())
        {
            throw new InvalidOperationException("Arma 3 laeuft bereits. Bitte beende das Spiel, bevor Mods synchronisiert werden.");
        }

        // A blank mod folder is rejected here because every local path is built by combining it
        // with a mod folder name.
        if (string.IsNullOrWhiteSpace(settings.ModsDirectory))
        {
            throw new InvalidOperationException("Mod-Ordner ist nicht konfiguriert.");
        }
    }

    /// <summary>
    /// The main mod always comes first and the optional mod second, which sets the order of
    /// manifest downloads and of validation.
    /// </summary>
    private static List<string> GetModFolders(LauncherSettings settings)
    {
        var folders = new List<string> { "@RalleVex_ArmA3" };
        if (settings.IncludeOptionalMod)
        {
            folders.Add("@RalleVex_Optional");
        }

        return folders;
    }
}

/// <summary>
/// Outcome of DownloadAsync. WasStopped and ValidationPassed are always opposite, and TotalBytes
/// sums the sizes of the downloaded tasks.
/// </summary>
public sealed class ModSyncResult
{
    public bool AlreadyUpToDate { get; init; }
    public int FilesDownloaded { get; init; }
    public long TotalBytes { get; init; }
    public bool ValidationPassed { get; init; }
    public bool WasStopped { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
}
