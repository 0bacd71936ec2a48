using System.Runtime.CompilerServices;
using RalleVex.Core.Models;

namespace RalleVex.Core.Services;

/// <summary>
/// Turns the shared download state into a SyncProgressReport. The worker slots are copied under
/// the lock, because Progress&lt;T&gt; hands the report on later. Byte callbacks come many times a
/// second, so a report with the same phase, message and file count is sent at most every 100 ms.
/// </summary>
internal static class SyncProgressReporter
{
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(100);
    private static readonly ConditionalWeakTable<object, LastReport> LastReports = new();

    private sealed class LastReport
    {
        public DateTime SentUtc;
        public string Phase = string.Empty;
        public string Message = string.Empty;
        public int CompletedFiles = -1;
    }

    public static void Report(
        IProgress<SyncProgressReport>? progress,
        object lockObj,
        DownloadWorkerSlotState[] workerSlots,
        string phase,
        string message,
        long totalBytes,
        long downloadedBytes,
        Queue<(DateTime Time, long Bytes)> speedWindow,
        int maxParallelDownloads,
        SemaphoreSlim semaphore,
        int completedFiles,
        int totalFiles,
        string? currentFile,
        DownloadProgressTracker speedTracker)
    {
        if (progress is null)
            return;

        SyncProgressReport report;
        lock (lockObj)
        {
            DateTime now = DateTime.UtcNow;
            LastReport last = LastReports.GetOrCreateValue(lockObj);
            if (now - last.SentUtc < MinInterval
                && last.Phase == phase
                && last.Message == message
                && last.CompletedFiles == completedFiles)
            {
                return;
            }

            last.SentUtc = now;
            last.Phase = phase;
            last.Message = message;
            last.CompletedFiles = completedFiles;

            var slots = workerSlots
                .Select(slot => new DownloadWorkerSlotReport
                {
                    WorkerIndex = slot.WorkerIndex,
                    IsActive = slot.IsActive,
                    FileName = slot.FileName,
                    BytesTransferred = slot.BytesTransferred,
                    TotalBytes = slot.TotalBytes,
                })
                .ToArray();

            long transferred = downloadedBytes + slots.Where(slot => slot.IsActive).Sum(slot => slot.BytesTransferred);
            double speed = speedTracker.SampleSpeed(transferred);
            if (speed <= 0)
                speed = speedWindow.Sum(sample => sample.Bytes) / 3.0;

            report = new SyncProgressReport
            {
                Phase = phase,
                Message = message,
                CurrentFile = currentFile,
                CompletedFiles = completedFiles,
                TotalFiles = totalFiles,
                TotalBytes = totalBytes,
                DownloadedBytes = transferred,
                BytesPerSecond = speed,
                ActiveDownloads = maxParallelDownloads - semaphore.CurrentCount,
                MaxParallelDownloads = maxParallelDownloads,
                WorkerSlots = slots,
            };
        }

        progress.Report(report);
    }
}
