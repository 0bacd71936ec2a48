/*
 * Checks a remote FTP folder for a newer client release and downloads that release into a
 * directory. Credentials come from an encoded auth file in the install directory; each operation
 * opens its own FTP connections from them. A download first looks for a package manifest and hands
 * off to the package service if one exists. Otherwise it lists the remote tree recursively, drops
 * excluded paths, and downloads the rest with several connections sharing one queue and progress
 * state. Each file is retried with growing delays.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using RalleVex.Core.Models;

namespace RalleVex.Core.Services;

public sealed class ClientUpdateService
{
    /// <summary>
    /// Reads the local version from files in _installDirectory, the same folder the auth file is
    /// loaded from.
    /// </summary>
    private readonly ClientVersionStore _versionStore;
    private readonly string _installDirectory;

    public ClientUpdateService(string? installDirectory = null)
    {
        // A null, empty or whitespace argument falls back to the running application's base
        // directory.
        _installDirectory = string.IsNullOrWhiteSpace(installDirectory)
            ? AppContext.BaseDirectory
            : installDirectory;
        _versionStore = new ClientVersionStore(_installDirectory);
    }

    public int LocalVersionHundredths => _versionStore.GetLocalVersionHundredths();

    public string LocalVersionText => ClientVersionCodec.FormatVersion(LocalVersionHundredths);

    /// <summary>
    /// Every failure becomes a result instead of an exception: a missing auth file, an undecodable
    /// release file, or any thrown error (cancellation included) yields Unavailable.
    /// </summary>
    public async Task<ClientUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var credentials = LoadCredentials();
        if (credentials == null)
            return ClientUpdateCheckResult.Unavailable();

        // A unique temp name keeps concurrent checks from overwriting each other's download; the
        // finally block removes it.
        var tempFile = Path.Combine(Path.GetTempPath(), $"lp_release_{Guid.NewGuid():N}.dat");
        try
        {
            await using var client = CreateClient(credentials);
            await client.Connect(cancellationToken);
            // A missing release file means the check worked but nothing is published, which is
            // different from being unable to check.
            const string remoteRelease = "/CLIENT-SYNC/Client/lp-release.dat";
            if (!await client.FileExists(remoteRelease, cancellationToken))
                return ClientUpdateCheckResult.NoRemoteVersion(LocalVersionHundredths);

            await client.DownloadFile(
                tempFile,
                remoteRelease,
                FtpLocalExists.Overwrite,
                FtpVerify.None,
                null,
                cancellationToken);
            await client.Disconnect(cancellationToken);

            // Only a strictly greater remote version requires an update; equal or older remote
            // versions count as up to date.
            var remote = ClientVersionCodec.ReadVersionHundredths(await File.ReadAllBytesAsync(tempFile, cancellationToken));
            if (remote == null)
                return ClientUpdateCheckResult.Unavailable();
            if (remote.Value > LocalVersionHundredths)
                return ClientUpdateCheckResult.UpdateRequired(LocalVersionHundredths, remote.Value);

            return ClientUpdateCheckResult.UpToDate(LocalVersionHundredths, remote.Value);
        }
        catch
        {
            return ClientUpdateCheckResult.Unavailable();
        }
        finally
        {
            // Runs on every exit path, including the early returns, so no release file is left in
            // the temp folder.
            if (File.Exists(tempFile)) File.Delete(tempFile);
        }
    }

    /// <summary>
    /// Throws when credentials are missing or when the file-by-file route finds no files. The
    /// requested parallelism is clamped to 1..16, and the package route uses at most 6 connections.
    /// </summary>
    public async Task DownloadClientReleaseAsync(
        string targetDirectory,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken = default,
        int maxParallelDownloads = 16)
    {
        var credentials = LoadCredentials()
            ?? throw new InvalidOperationException("Update-Zugangsdaten fehlen.");

        Directory.CreateDirectory(targetDirectory);
        maxParallelDownloads = Math.Clamp(maxParallelDownloads, 1, 16);

        await using var client = CreateClient(credentials);
        await client.Connect(cancellationToken);
        const string remoteRoot = "/CLIENT-SYNC/Client";

        // The first connection probes for a manifest and is closed before the package download,
        // which opens its own clients through the factory.
        var manifest = await ClientUpdatePackageService.TryDownloadManifestAsync(client, remoteRoot, cancellationToken);
        if (manifest != null)
        {
            await client.Disconnect(cancellationToken);
            await ClientUpdatePackageService.DownloadAndExtractPackagesAsync(
                () => CreateClient(credentials),
                remoteRoot,
                manifest,
                targetDirectory,
                Math.Min(6, maxParallelDownloads),
                progress,
                cancellationToken);
            // Package downloads may not contain the release and auth files, so they are fetched
            // afterwards if the target still lacks them.
            await EnsureBootstrapFilesAsync(credentials, remoteRoot, targetDirectory, cancellationToken);
            return;
        }

        // Listing happens over the single probe connection before any parallel work starts, so the
        // worker queue is complete from the beginning.
        var files = await CollectRemoteFilesAsync(client, remoteRoot, remoteRoot, cancellationToken);
        await client.Disconnect(cancellationToken);

        if (files.Count == 0)
            throw new InvalidOperationException("Keine Client-Dateien auf dem Update-Server gefunden.");

        await DownloadFilesParallelAsync(() => CreateClient(credentials), files, targetDirectory, maxParallelDownloads, progress, cancellationToken);
    }

    /// <summary>
    /// Files already present locally are kept, and files missing on the server are skipped
    /// silently, so this never fails because of a bootstrap file being absent.
    /// </summary>
    private static async Task EnsureBootstrapFilesAsync(
        ClientVersionCodec.AuthPayload credentials,
        string remoteRoot,
        string targetDirectory,
        CancellationToken cancellationToken)
    {
        var bootstrap = new[] { "lp-release.dat", "lp-update.auth" };
        await using var client = CreateClient(credentials);
        await client.Connect(cancellationToken);
        foreach (var fileName in bootstrap)
        {
            var local = Path.Combine(targetDirectory, fileName);
            if (File.Exists(local))
                continue;

            var remote = $"{remoteRoot}/{fileName}".Replace('\\', '/');
            if (!await client.FileExists(remote, cancellationToken))
                continue;

            await client.DownloadFile(local, remote, FtpLocalExists.Overwrite, FtpVerify.None, null, cancellationToken);
        }

        await client.Disconnect(cancellationToken);
    }

    /// <summary>
    /// Returns null only when the auth file is absent; decoding is left to ReadAuthBlob.
    /// </summary>
    private ClientVersionCodec.AuthPayload? LoadCredentials()
    {
        var authPath = Path.Combine(_installDirectory, "lp-update.auth");
        if (!File.Exists(authPath))
            return null;

        return ClientVersionCodec.ReadAuthBlob(File.ReadAllBytes(authPath));
    }

    /// <summary>
    /// Each call returns a new, unconnected client; callers must connect it and dispose of it.
    /// </summary>
    private static AsyncFtpClient CreateClient(ClientVersionCodec.AuthPayload credentials)
    {
        var client = new AsyncFtpClient(credentials.Host, credentials.User, credentials.Password, 0);
        FtpClientFactory.ApplyCommonConfig(client.Config);
        return client;
    }

    /// <summary>
    /// RelativePath is relative to the remote root with forward slashes; Size feeds the progress
    /// totals.
    /// </summary>
    internal sealed record RemoteClientFile(string RemotePath, string RelativePath, long Size);

    /// <summary>
    /// Walks directories depth-first over one connection. Skipped directories are not entered, so
    /// nothing beneath an excluded folder gets listed.
    /// </summary>
    private static async Task<List<RemoteClientFile>> CollectRemoteFilesAsync(
        AsyncFtpClient client,
        string remoteDirectory,
        string remoteRoot,
        CancellationToken cancellationToken)
    {
        var files = new List<RemoteClientFile>();
        var items = await client.GetListing(remoteDirectory, cancellationToken);

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (item.Type == FtpObjectType.Directory)
            {
                if (ShouldSkipRemotePath(item.FullName, remoteRoot))
                    continue;

                files.AddRange(await CollectRemoteFilesAsync(client, item.FullName, remoteRoot, cancellationToken));
                continue;
            }

            if (item.Type != FtpObjectType.File)
                continue;

            if (ShouldSkipRemotePath(item.FullName, remoteRoot))
                continue;

            // For example, with root "/CLIENT-SYNC/Client", "/CLIENT-SYNC/Client/bin/a.dll"
            // becomes "bin/a.dll"; paths outside the root fall back to the bare file name.
            var relative = item.FullName.StartsWith(remoteRoot, StringComparison.OrdinalIgnoreCase)
                ? item.FullName[remoteRoot.Length..].TrimStart('/')
                : item.Name;

            // Negative listing sizes are raised to 0 so the byte totals cannot shrink.
            files.Add(new RemoteClientFile(item.FullName, relative, Math.Max(0, item.Size)));
        }

        return files;
    }

    /// <summary>
    /// Starts one worker per allowed connection. The workers pull from a shared queue until it is
    /// empty, and all shared counters, slots and the speed window are only touched under lockObj.
    /// </summary>
    internal static async Task DownloadFilesParallelAsync(
        Func<AsyncFtpClient> clientFactory,
        IReadOnlyList<RemoteClientFile> files,
        string targetDirectory,
        int maxParallelDownloads,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        var queue = new Queue<RemoteClientFile>(files);
        var lockObj = new object();
        var completedFiles = 0;
        long downloadedBytes = 0;
        var totalBytes = files.Sum(file => file.Size);
        var speedWindow = new Queue<(DateTime Time, long Bytes)>();
        var speedTracker = new DownloadProgressTracker();
        var workerSlots = Enumerable.Range(0, maxParallelDownloads)
            .Select(index => new DownloadWorkerSlotState(index))
            .ToArray();

        using var semaphore = new SemaphoreSlim(maxParallelDownloads, maxParallelDownloads);

        // Passes the current shared state to the reporter; the reporter receives lockObj so it can
        // read that state consistently.
        void Report(string message, string? currentFile = null)
        {
            SyncProgressReporter.Report(
                progress,
                lockObj,
                workerSlots,
                "Download",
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

        Report("Downloads werden vorbereitet...");

        // Each worker owns one connection and one slot for its whole life. The connection is
        // opened before the first dequeue and disposed of in the outer finally, even after a
        // failure.
        async Task Worker(int workerIndex)
        {
            AsyncFtpClient? client = null;
            var slot = workerSlots[workerIndex];
            try
            {
                client = clientFactory();
                await client.Connect(cancellationToken);

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    RemoteClientFile? file;
                    // Checking and dequeuing under one lock stops two workers from taking the same
                    // file or dequeuing from an empty queue.
                    lock (lockObj)
                    {
                        if (queue.Count == 0)
                            break;
                        file = queue.Dequeue();
                    }

                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        lock (lockObj)
                            slot.Begin(file.RelativePath, file.Size);

                        Report($"Lade herunter: {file.RelativePath}", file.RelativePath);

                        // The callback reports the bytes transferred for the current attempt into
                        // this worker's slot, which gives per-file progress while the file is
                        // still running.
                        await DownloadFileWithRetryAsync(client, file, targetDirectory, transferredBytes =>
                        {
                            lock (lockObj)
                                slot.SetTransferred(file.RelativePath, transferredBytes);

                            Report($"Lade herunter: {file.RelativePath}", currentFile: file.RelativePath);
                        }, cancellationToken);

                        // Completed totals only grow after a successful download. The speed window
                        // drops entries older than 3 seconds, so speed reflects recent completions
                        // only.
                        lock (lockObj)
                        {
                            completedFiles++;
                            downloadedBytes += file.Size;
                            speedWindow.Enqueue((DateTime.UtcNow, file.Size));
                            while (speedWindow.Count > 0 && (DateTime.UtcNow - speedWindow.Peek().Time).TotalSeconds > 3)
                                speedWindow.Dequeue();
                            slot.Reset();
                        }

                        Report($"Download abgeschlossen: {file.RelativePath}", file.RelativePath);
                    }
                    finally
                    {
                        // Clears the slot and frees the semaphore even when the download throws,
                        // so a failed file leaves no stale entry in the progress display.
                        lock (lockObj)
                            slot.Reset();
                        semaphore.Release();
                    }
                }
            }
            finally
            {
                if (client is not null)
                    await client.DisposeAsync();
            }
        }

        var workers = Enumerable.Range(0, maxParallelDownloads)
            .Select(Worker)
            .ToArray();
        await Task.WhenAll(workers);

        // Guards against workers ending with files left unfinished; the message reports completed
        // versus expected counts.
        if (completedFiles != files.Count)
            throw new InvalidOperationException($"Download unvollstaendig: {completedFiles}/{files.Count} Dateien.");

        Report("Downloads abgeschlossen.");
    }

    /// <summary>
    /// Tries up to four times. Retries wait 750, 1500 and 2250 ms and reconnect if the connection
    /// dropped. A failure on the fourth attempt is not caught by the filter and propagates as is.
    /// </summary>
    private static async Task DownloadFileWithRetryAsync(
        AsyncFtpClient client,
        RemoteClientFile file,
        string targetDirectory,
        Action<long>? onBytesTransferred,
        CancellationToken cancellationToken)
    {
        // Remote forward slashes are converted to the local separator, and missing parent folders
        // are created before the first attempt.
        var localPath = Path.Combine(targetDirectory, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        Exception? lastError = null;

        for (var attempt = 0; attempt < 4; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (attempt > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(750 * attempt), cancellationToken);
                await EnsureClientConnectedAsync(client, cancellationToken);
            }

            try
            {
                var progress = onBytesTransferred is null
                    ? null
                    : new Progress<FtpProgress>(state => onBytesTransferred(state.TransferredBytes));

                await client.DownloadFile(
                    localPath,
                    file.RemotePath,
                    FtpLocalExists.Overwrite,
                    FtpVerify.None,
                    progress,
                    cancellationToken);
                return;
            }
            catch (Exception ex) when (attempt < 3)
            {
                lastError = ex;
                // Closing the connection after a failure makes the next attempt start from a fresh
                // connection.
                await SafeDisconnectAsync(client);
            }
        }

        throw new IOException($"Download fehlgeschlagen: {file.RelativePath}", lastError);
    }

    /// <summary>
    /// Reconnects only if the connection is down, so an intact session is reused.
    /// </summary>
    private static async Task EnsureClientConnectedAsync(
        AsyncFtpClient client,
        CancellationToken cancellationToken)
    {
        if (client.IsConnected)
            return;

        await client.Connect(cancellationToken);
    }

    /// <summary>
    /// Disconnect errors are swallowed because this runs only while recovering from an earlier
    /// failure.
    /// </summary>
    private static async Task SafeDisconnectAsync(AsyncFtpClient client)
    {
        try
        {
            if (client.IsConnected)
                await client.Disconnect();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Decides relative to the remote root. Backslashes are normalised first, so "Installer\x" and
    /// "Installer/x" are treated the same.
    /// </summary>
    private static bool ShouldSkipRemotePath(string fullRemotePath, string remoteRoot)
    {
        var relative = fullRemotePath.StartsWith(remoteRoot, StringComparison.OrdinalIgnoreCase)
            ? fullRemotePath[remoteRoot.Length..].TrimStart('/')
            : fullRemotePath.TrimStart('/');

        relative = relative.Replace('\\', '/');

        // Excludes the Installer and updates folders themselves as well as everything under them.
        if (relative.StartsWith("Installer/", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(relative, "Installer", StringComparison.OrdinalIgnoreCase))
            return true;

        if (relative.StartsWith("updates/", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(relative, "updates", StringComparison.OrdinalIgnoreCase))
            return true;

        // Also drops .pdb and .xml files anywhere in the tree, and the root-level
        // secrets.local.json.
        if (relative.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(relative, "secrets.local.json", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
