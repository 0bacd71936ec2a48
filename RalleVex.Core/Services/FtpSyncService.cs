/*
 * Downloads a mod manifest and a list of files from an FTP server. DownloadManifestAsync fetches
 * manifest.json into a temp file, parses it through ManifestService and retries up to three times.
 * SyncFilesAsync starts a fixed number of worker tasks that pull from a shared queue. Each worker
 * downloads to a ".download" file, then moves it into place. Queue, counters, slots and the speed
 * window are shared under one lock object. Progress goes through SyncProgressReporter, and an
 * optional SyncSessionControl can stop new downloads and be waited on until idle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using RalleVex.Core.Models;

namespace RalleVex.Core.Services;

public sealed class FtpSyncService
{
    private readonly ManifestService _manifestService = new();

    public async Task<ModManifest> DownloadManifestAsync(
        string ftpHost,
        string ftpBasePath,
        string modFolderName,
        CancellationToken cancellationToken = default)
    {
        Exception? lastError = null;

        for (int attempt = 1; attempt <= 3; attempt++)
        {
            // Every attempt uses its own uniquely named temp file, and the finally block removes
            // it whether the attempt succeeds, fails or is cancelled.
            string tempFile = Path.Combine(Path.GetTempPath(), $"lp_manifest_{Guid.NewGuid():N}.json");
            try
            {
                string remoteManifest = $"{ftpBasePath}/{modFolderName}/manifest.json"
                    .Replace('\\', '/');

                await DownloadFileAsync(ftpHost, remoteManifest, tempFile, null, cancellationToken);
                ModManifest? manifest = await _manifestService.LoadManifestAsync(tempFile, cancellationToken);
                if (manifest is null)
                {
                    throw new InvalidOperationException("Manifest konnte nicht gelesen werden.");
                }

                return manifest;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
                if (attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancellationToken);
                }
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        // After three failed attempts, the error from the last attempt is rethrown.
        throw lastError ?? new InvalidOperationException("Manifest konnte nicht geladen werden.");
    }

    public async Task<IReadOnlyList<FileSyncTask>> SyncFilesAsync(
        string ftpHost,
        IReadOnlyList<FileSyncTask> files,
        int maxParallelDownloads,
        IProgress<SyncProgressReport>? progress,
        SyncSessionControl? session = null,
        CancellationToken cancellationToken = default)
    {
        if (files.Count == 0)
        {
            // An empty list returns at once, without any progress report.
            return Array.Empty<FileSyncTask>();
        }

        maxParallelDownloads = Math.Max(1, maxParallelDownloads);
        // Totals come from the sizes listed in the task list. downloadedBytes grows by a whole
        // file's listed size only when that file finishes. Bytes of files still in progress live
        // in the worker slots.
        long totalBytes = files.Sum(f => f.Size);
        long downloadedBytes = 0;
        int completedFiles = 0;
        Queue<(DateTime Timestamp, long Bytes)> speedWindow = new();
        DownloadProgressTracker speedTracker = new();
        object lockObj = new();
        List<FileSyncTask> completed = new();
        Queue<FileSyncTask> queue = new(files);
        DownloadWorkerSlotState[] workerSlots = Enumerable.Range(0, maxParallelDownloads)
            .Select(index => new DownloadWorkerSlotState(index))
            .ToArray();

        using SemaphoreSlim semaphore = new(maxParallelDownloads, maxParallelDownloads);

        // This local function reads the captured counters at the moment it is called, so each
        // report reflects the current shared state.
        void ReportProgress(
            string phase,
            string message,
            string? currentFile = null)
        {
            SyncProgressReporter.Report(
                progress,
                lockObj,
                workerSlots,
                phase,
                message,
                totalBytes,
                downloadedBytes,
                speedWindow,
                maxParallelDownloads,
                semaphore,
                completedFiles,
                files.Count,
                currentFile,
                speedTracker);
        }

        ReportProgress("Download", "Downloads werden vorbereitet...");

        async Task DownloadWorkerAsync(int workerIndex)
        {
            DownloadWorkerSlotState slot = workerSlots[workerIndex];

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (session is not null && !session.ShouldAcceptNewDownloads)
                {
                    // A stop request makes the worker exit before it takes another file. Files
                    // still queued are never attempted and are missing from the returned list.
                    return;
                }

                FileSyncTask? file;
                lock (lockObj)
                {
                    if (queue.Count == 0)
                    {
                        // Taking files from the queue under the lock ensures no two workers get
                        // the same file. An empty queue ends the worker.
                        break;
                    }

                    file = queue.Dequeue();
                }

                await semaphore.WaitAsync(cancellationToken);
                session?.EnterDownload();
                try
                {
                    lock (lockObj)
                    {
                        slot.Begin(file.RelativePath, file.Size);
                    }

                    ReportProgress("Download", $"Lade herunter: {file.RelativePath}", file.RelativePath);

                    Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath)!);

                    string tempPath = file.LocalPath + ".download";
                    // Any leftover partial file is deleted first, so the Resume mode in
                    // DownloadFileAsync starts from an empty file.
                    await FileSystemHelper.DeleteIfExistsAsync(tempPath, cancellationToken);

                    await DownloadFileAsync(
                        ftpHost,
                        file.RemotePath,
                        tempPath,
                        transferredBytes =>
                        {
                            lock (lockObj)
                            {
                                // The callback can arrive after the slot has moved on;
                                // SetTransferred ignores reports whose file name no longer
                                // matches.
                                slot.SetTransferred(file.RelativePath, transferredBytes);
                            }

                            ReportProgress("Download", $"Lade herunter: {file.RelativePath}", file.RelativePath);
                        },
                        cancellationToken);

                    // The final path is replaced only after the whole download has landed in the
                    // temp file.
                    await FileSystemHelper.ReplaceFileAsync(tempPath, file.LocalPath, cancellationToken);

                    lock (lockObj)
                    {
                        downloadedBytes += file.Size;
                        completedFiles++;
                        completed.Add(file);
                        speedWindow.Enqueue((DateTime.UtcNow, file.Size));

                        // Entries older than 3 seconds are dropped, so the window only covers
                        // files finished in the last 3 seconds.
                        while (speedWindow.Count > 0
                               && (DateTime.UtcNow - speedWindow.Peek().Timestamp).TotalSeconds > 3)
                        {
                            speedWindow.Dequeue();
                        }

                        slot.Reset();
                    }

                    ReportProgress("Download", $"Download abgeschlossen: {file.RelativePath}", file.RelativePath);
                }
                finally
                {
                    lock (lockObj)
                    {
                        // The slot is reset in finally as well, so a failed or cancelled download
                        // does not leave a stale active slot. The semaphore is always released.
                        slot.Reset();
                    }

                    session?.ExitDownload();
                    semaphore.Release();
                }
            }
        }

        // There is one worker per parallel slot. An exception in one worker does not stop the
        // others, and Task.WhenAll rethrows it once all workers have ended.
        await Task.WhenAll(Enumerable.Range(0, maxParallelDownloads).Select(DownloadWorkerAsync));

        if (session is not null && session.StopRequested)
        {
            // When a stop was requested, this waits for downloads still counted by the session
            // before the final report.
            await session.WaitUntilIdleAsync(cancellationToken);
        }

        ReportProgress("Download", "Downloads abgeschlossen.");
        // Files appear in the order they finished, not in input order.
        return completed;
    }

    private static async Task DownloadFileAsync(
        string ftpHost,
        string remotePath,
        string localPath,
        Action<long>? onBytesTransferred,
        CancellationToken cancellationToken)
    {
        // Each file uses its own client and connection, so parallel workers never share an FTP
        // session.
        await using AsyncFtpClient client = FtpClientFactory.Create(ftpHost);
        await client.Connect(cancellationToken);

        var progressReporter = onBytesTransferred is null
            ? null
            : new Progress<FtpProgress>(state => onBytesTransferred(state.TransferredBytes));

        // FtpLocalExists.Resume continues from an existing local file, and FtpVerify.None skips
        // checking after transfer.
        await client.DownloadFile(
            localPath,
            remotePath,
            FtpLocalExists.Resume,
            FtpVerify.None,
            progressReporter,
            cancellationToken);

        await client.Disconnect(cancellationToken);
    }
}
