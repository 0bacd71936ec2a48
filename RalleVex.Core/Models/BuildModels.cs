namespace RalleVex.Core.Models;

public enum ModBuildMode
{
    /// <summary>Build or resume over the previous manifest, reusing zips that still match.</summary>
    Full,

    /// <summary>Needs a previous manifest; re-checks every PBO zip against its recorded hash.</summary>
    Sync,
}

public sealed class BuildProgressReport
{
    public string Phase { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? CurrentFile { get; init; }

    public int TotalFiles { get; init; }

    public int ProcessedFiles { get; init; }

    public int PboFilesTotal { get; init; }

    public int PboFilesPacked { get; init; }

    public int PboFilesReused { get; init; }

    public int OtherFilesTotal { get; init; }

    public bool IsInitialBuild { get; init; }

    public TimeSpan Elapsed { get; init; }

    public IReadOnlyList<string> WorkerStatuses { get; init; } = Array.Empty<string>();

    public int ActiveWorkerLimit { get; init; }

    public int MemoryLoadPercent { get; init; }

    public double MemoryUsedGigabytes { get; init; }

    public double MemoryTotalGigabytes { get; init; }

    public double MemoryLimitGigabytes { get; init; }
}

public sealed class BuildResult
{
    public ModManifest Manifest { get; init; } = new();

    public string ManifestPath { get; init; } = string.Empty;

    public IReadOnlyList<string> PboZipPaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> NewFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RemovedFiles { get; init; } = Array.Empty<string>();

    public int TotalFiles { get; init; }

    public int PboZipsCreated { get; init; }

    public int PboZipsReused { get; init; }

    public bool WasInitialBuild { get; init; }

    public bool WasPaused { get; init; }

    public ModBuildMode BuildMode { get; init; }
}

/// <summary>
/// Stop of a publisher build. After RequestStop the PBOs in work finish, no new one starts, and
/// FinalizeStopState turns the pending stop into a paused build whose partial manifest is saved;
/// the next build resumes from it.
/// </summary>
public sealed class BuildSessionControl
{
    private int _inFlight;
    private volatile bool _stopRequested;
    private volatile bool _paused;

    public bool StopRequested => _stopRequested;

    public bool IsStopPendingOrPaused => _stopRequested || _paused;

    public void RequestStop() => _stopRequested = true;

    public bool ShouldAcceptNewWork() => !_stopRequested;

    /// <summary>A stop pauses the build for good, so a running build has nothing to wait for.</summary>
    public Task WaitUntilRunningAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public void EnterOperation() => Interlocked.Increment(ref _inFlight);

    public void ExitOperation() => Interlocked.Decrement(ref _inFlight);

    public void FinalizeStopState()
    {
        if (_stopRequested && Volatile.Read(ref _inFlight) == 0)
            _paused = true;
    }
}
