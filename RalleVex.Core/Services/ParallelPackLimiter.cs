namespace RalleVex.Core.Services;

/// <summary>
/// Caps how many PBO zips are packed at the same time, independent of the hashing workers.
/// </summary>
internal sealed class ParallelPackLimiter(int maxConcurrent)
{
    private readonly SemaphoreSlim _semaphore = new(maxConcurrent, maxConcurrent);

    public Task WaitAsync(CancellationToken cancellationToken) => _semaphore.WaitAsync(cancellationToken);

    public void Release() => _semaphore.Release();
}
