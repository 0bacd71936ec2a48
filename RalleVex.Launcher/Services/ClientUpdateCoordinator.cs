using System.Diagnostics;
using RalleVex.Core.Models;
using RalleVex.Core.Services;

namespace RalleVex.Launcher.Services;

/// <summary>
/// The launcher's self-update over Core's ClientUpdateService: the version check behind the
/// mandatory-update overlay, the download of a newer release into a staging folder, and the swap of
/// the installed files after the launcher has exited (a running exe can't overwrite itself).
/// </summary>
public sealed class ClientUpdateCoordinator
{
    private const string LauncherExeName = "RalleVex.Launcher.exe";

    private readonly string _installDirectory;
    private readonly ClientUpdateService _updateService;

    public ClientUpdateCoordinator(string? installDirectory = null)
    {
        _installDirectory = string.IsNullOrWhiteSpace(installDirectory) ? AppContext.BaseDirectory : installDirectory;
        _updateService = new ClientUpdateService(_installDirectory);
    }

    public string LocalVersionText => _updateService.LocalVersionText;

    public string StagingDirectory { get; } = Path.Combine(Path.GetTempPath(), "RalleVex-Hub-Update");

    /// <summary>
    /// Checks the server version and logs the result. After an install or update (the flag of
    /// PostInstallUpdateService) the check is logged as post-install check and the flag is cleared.
    /// </summary>
    public async Task<ClientUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var postInstallCheck = PostInstallUpdateService.IsPending();
        var result = await _updateService.CheckForUpdateAsync(cancellationToken);
        LauncherSessionLog.LogClientUpdateCheck(result, postInstallCheck);
        if (postInstallCheck)
            PostInstallUpdateService.Clear();
        return result;
    }

    /// <summary>Downloads the whole current release into an emptied staging folder.</summary>
    public async Task DownloadReleaseAsync(IProgress<SyncProgressReport>? progress, CancellationToken cancellationToken = default)
    {
        if (Directory.Exists(StagingDirectory))
            Directory.Delete(StagingDirectory, true);

        await _updateService.DownloadClientReleaseAsync(StagingDirectory, progress, cancellationToken);
    }

    /// <summary>
    /// Starts a detached cmd that waits for this process to exit, copies the staged release over the
    /// installed files (retrying while they are still locked) and starts the launcher again with
    /// --post-install. The caller shuts the launcher down right after.
    /// </summary>
    public void ApplyReleaseAfterExit()
    {
        var installDirectory = _installDirectory.TrimEnd('\\', '/');
        var launcherPath = Path.Combine(installDirectory, LauncherExeName);
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c timeout /t 2 /nobreak >nul & robocopy \"{StagingDirectory}\" \"{installDirectory}\" /E /R:10 /W:1 >nul & start \"\" \"{launcherPath}\" --post-install",
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }
}
