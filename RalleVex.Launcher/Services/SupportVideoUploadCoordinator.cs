/*
 * Moves support videos between this machine and a remote store through the SFTP service, and
 * records them through the video service. A URL upload first downloads into a per-call temp folder
 * and then reuses the local-file path. That path validates the file, reserves an access token,
 * uploads under a token-based name and only then inserts the record. Downloads go the other way,
 * into a per-user cache keyed by SteamId and token.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class SupportVideoUploadCoordinator
{
    private readonly LauncherSupportVideoService _videoService;
    private readonly SupportVideoSftpService _sftpService;
    private readonly SupportVideoRemoteDownloadService _remoteDownloadService;

    public SupportVideoUploadCoordinator(
        LauncherSupportVideoService videoService,
        SupportVideoSftpService sftpService,
        SupportVideoRemoteDownloadService remoteDownloadService)
    {
        _videoService = videoService;
        _sftpService = sftpService;
        _remoteDownloadService = remoteDownloadService;
    }

    public async Task<LauncherSupportVideo> UploadLocalFileAsync(
        string steamId,
        string steamName,
        string localFilePath,
        string description,
        SupportVideoSourceType sourceType,
        string sourceUrl,
        IProgress<SupportVideoTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        SupportVideoFileValidator.ValidateOrThrow(localFilePath);
        await _videoService.EnsureSchemaAsync(cancellationToken);

        var accessToken = await _videoService.GenerateUniqueAccessTokenAsync(cancellationToken);
        var extension = Path.GetExtension(localFilePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".mp4";
        }

        // Token "abc" with "Clip.MP4" gives "abc.mp4", so the original file name is not used
        // remotely.
        var remoteFileName = accessToken + extension.ToLowerInvariant();
        var remotePath = _sftpService.BuildRemoteFilePath(steamId, remoteFileName);
        // The size is read from the local file before the upload and is stored with the record.
        var fileSize = new FileInfo(localFilePath).Length;

        await _sftpService.UploadFileAsync(
            steamId,
            localFilePath,
            remoteFileName,
            progress,
            cancellationToken);

        // The record is inserted only after UploadFileAsync completes; if the upload throws or is
        // cancelled, no record is written.
        return await _videoService.InsertAsync(
            accessToken,
            steamId,
            steamName,
            remoteFileName,
            remotePath,
            description,
            sourceType,
            sourceUrl,
            fileSize,
            cancellationToken);
    }

    public async Task<LauncherSupportVideo> UploadFromUrlAsync(
        string steamId,
        string steamName,
        string sourceUrl,
        SupportVideoSourceType sourceType,
        string description,
        IProgress<SupportVideoTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A fresh GUID folder per call ("N" gives 32 hex digits without hyphens) keeps concurrent
        // downloads for the same SteamId apart.
        var tempDirectory = Path.Combine(
            Path.GetTempPath(),
            "RalleVexSupportVideo",
            steamId,
            Guid.NewGuid().ToString("N"));

        try
        {
            var downloadedFile = await _remoteDownloadService.DownloadAsync(
                sourceUrl,
                sourceType,
                tempDirectory,
                progress,
                cancellationToken);

            // This is awaited inside the try, so the finally deletes the temp folder only after
            // the upload has read the file. The same progress reporter receives both the download
            // and the upload reports.
            return await UploadLocalFileAsync(
                steamId,
                steamName,
                downloadedFile,
                description,
                sourceType,
                sourceUrl,
                progress,
                cancellationToken);
        }
        finally
        {
            TryDeleteDirectory(tempDirectory);
        }
    }

    public string GetLocalCachePath(LauncherSupportVideo video)
    {
        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalleVex",
            "SupportVideos",
            video.SteamId,
            video.AccessToken);

        // Creates the folder as a side effect so the returned path can be written directly. The
        // token level keeps two videos with the same file name apart.
        Directory.CreateDirectory(cacheDirectory);
        return Path.Combine(cacheDirectory, video.FileName);
    }

    public async Task<string> EnsureCachedAsync(
        LauncherSupportVideo video,
        IProgress<SupportVideoTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var cachePath = GetLocalCachePath(video);
        // A zero-byte cached file counts as missing and is downloaded again.
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
        {
            return cachePath;
        }

        await _sftpService.DownloadFileAsync(video.RemotePath, cachePath, progress, cancellationToken);
        return cachePath;
    }

    /// <summary>
    /// Deletes recursively and swallows every exception, so cleanup in the caller's finally can't
    /// replace its result or its original exception.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch
        {
            // Temp-Verzeichnisse lassen sich auf Windows manchmal nicht sofort löschen.
        }
    }
}
