/*
 * Exposes the SFTP upload methods without performing any transfer. HasConfiguration is always
 * false and the path builders return empty strings. Both transfer methods return tasks that have
 * already failed with NotSupportedException.
 */
using System.IO;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class SupportVideoSftpService
{
    public SupportVideoSftpService(SecretsService secretsService)
    {
    }

    public bool HasConfiguration => false;

    public string BuildUserDirectory(string steamId) => string.Empty;

    public string BuildRemoteFilePath(string steamId, string fileName) => string.Empty;

    /// <summary>
    /// The exception travels inside the returned task, so it only appears when the caller awaits,
    /// not at the call itself.
    /// </summary>
    public Task UploadFileAsync(
        string steamId,
        string localFilePath,
        string remoteFileName,
        IProgress<SupportVideoTransferProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException(
            "Video-Uploads sind ohne serverseitigen Upload-Endpunkt nicht verfügbar."));

    public Task DownloadFileAsync(
        string remotePath,
        string localFilePath,
        IProgress<SupportVideoTransferProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException(
            "Support-Videos können nur über einen öffentlichen Stream-Link abgespielt werden."));
}
