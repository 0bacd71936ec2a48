/*
 * Holds the per-worker view of an in-progress download: which file, how many bytes have arrived
 * and the expected size. The fields are public and plain, and FtpSyncService changes them only
 * while holding its shared lock. Begin, Reset and SetTransferred are the only transitions.
 */
namespace RalleVex.Core.Services;

internal sealed class DownloadWorkerSlotState(int workerIndex)
{
    public int WorkerIndex { get; } = workerIndex;

    public bool IsActive;

    public string? FileName;

    public long BytesTransferred;

    public long TotalBytes;

    public void Reset()
    {
        IsActive = false;
        FileName = null;
        BytesTransferred = 0;
        TotalBytes = 0;
    }

    public void Begin(string fileName, long totalBytes)
    {
        IsActive = true;
        FileName = fileName;
        BytesTransferred = 0;
        TotalBytes = totalBytes;
    }

    /// <summary>
    /// A late report after the slot was reset or reused for another file is dropped.
    /// </summary>
    public void SetTransferred(string fileName, long bytesTransferred)
    {
        // File names are compared by ordinal string equality. After Reset, FileName is null, so no
        // real file name matches.
        if (FileName == fileName)
        {
            BytesTransferred = bytesTransferred;
        }
    }
}
