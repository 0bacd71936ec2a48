namespace RalleVex.Core.Models;

/// <summary>One file to download; ExtractTo is set exactly for PBO zips.</summary>
public sealed class FileSyncTask
{
    public string RelativePath { get; init; } = string.Empty;

    public string LocalPath { get; init; } = string.Empty;

    public string RemotePath { get; init; } = string.Empty;

    public long Size { get; init; }

    public string? ExtractTo { get; init; }

    public string? ExpectedHash { get; init; }

    public bool IsPboZip => !string.IsNullOrWhiteSpace(ExtractTo);
}

public sealed class SyncProgressReport
{
    public string Phase { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? CurrentFile { get; init; }

    public int CompletedFiles { get; init; }

    public int TotalFiles { get; init; }

    public long TotalBytes { get; init; }

    public long DownloadedBytes { get; init; }

    public double BytesPerSecond { get; init; }

    public int ActiveDownloads { get; init; }

    public int MaxParallelDownloads { get; init; }

    public IReadOnlyList<DownloadWorkerSlotReport> WorkerSlots { get; init; } = Array.Empty<DownloadWorkerSlotReport>();
}

/// <summary>Snapshot of one download worker at the time of a report.</summary>
public sealed class DownloadWorkerSlotReport
{
    public int WorkerIndex { get; init; }

    public bool IsActive { get; init; }

    public string? FileName { get; init; }

    public long BytesTransferred { get; init; }

    public long TotalBytes { get; init; }

    public double Percent => TotalBytes <= 0
        ? 0
        : Math.Clamp(BytesTransferred * 100.0 / TotalBytes, 0, 100);
}

public sealed class SyncCheckProgressReport
{
    public string Phase { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string CurrentFile { get; init; } = string.Empty;

    public int TotalEntries { get; init; }

    public int CheckedEntries { get; init; }

    public int UpToDateCount { get; init; }

    public int PendingCount { get; init; }
}

public sealed class SyncPendingFile
{
    public string ModFolder { get; init; } = string.Empty;

    public string DisplayPath { get; init; } = string.Empty;

    public long Size { get; init; }

    public bool IsPbo { get; init; }

    public bool IsOrphan { get; init; }
}

public sealed class ManifestValidationResult
{
    public bool Success { get; init; }

    public IReadOnlyList<string> FailedFiles { get; init; } = Array.Empty<string>();
}

/// <summary>Result of checking all mods of a channel against their server manifests.</summary>
public sealed class SyncAnalysisResult
{
    public bool AlreadyUpToDate { get; init; }

    public int TotalEntries { get; init; }

    public int UpToDateCount { get; init; }

    public int PendingCount { get; init; }

    public int OrphanCount { get; init; }

    public long PendingBytes { get; init; }

    public IReadOnlyList<SyncPendingFile> PendingFiles { get; init; } = Array.Empty<SyncPendingFile>();

    public IReadOnlyList<SyncPendingFile> OrphanFiles { get; init; } = Array.Empty<SyncPendingFile>();

    public IReadOnlyList<FileSyncTask> DownloadTasks { get; init; } = Array.Empty<FileSyncTask>();

    public IReadOnlyList<(string ModFolder, ModManifest Manifest)> RemoteManifests { get; init; } =
        Array.Empty<(string, ModManifest)>();

    public IReadOnlyList<(string ModFolder, string LocalModRoot, IReadOnlyList<FileSyncTask> Tasks)> TasksByMod { get; init; } =
        Array.Empty<(string, string, IReadOnlyList<FileSyncTask>)>();
}

/// <summary>
/// User stop of a download run: after RequestStop no new file starts, files in flight finish.
/// </summary>
public sealed class SyncSessionControl
{
    private readonly object _lock = new();
    private int _inFlight;
    private bool _stopRequested;
    private TaskCompletionSource _idle = CreateCompleted();

    public bool StopRequested
    {
        get { lock (_lock) return _stopRequested; }
    }

    public bool ShouldAcceptNewDownloads => !StopRequested;

    public void RequestStop()
    {
        lock (_lock)
            _stopRequested = true;
    }

    public void EnterDownload()
    {
        lock (_lock)
        {
            if (_inFlight++ == 0)
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void ExitDownload()
    {
        lock (_lock)
        {
            if (--_inFlight == 0)
                _idle.TrySetResult();
        }
    }

    public Task WaitUntilIdleAsync(CancellationToken cancellationToken)
    {
        Task idle;
        lock (_lock)
            idle = _idle.Task;
        return idle.WaitAsync(cancellationToken);
    }

    private static TaskCompletionSource CreateCompleted()
    {
        var source = new TaskCompletionSource();
        source.SetResult();
        return source;
    }
}
