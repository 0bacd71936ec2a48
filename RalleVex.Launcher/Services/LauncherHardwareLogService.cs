/*
 * Sends the snapshot's Cpu, Ram and Gpu with the Steam id and hub version to the hardware log; the
 * answer is discarded.
 */
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public sealed class LauncherHardwareLogService
{
    private readonly LauncherApiClient _api = new();

    public Task LogHardwareAsync(string steamId64, LauncherHardwareSnapshot hardware, string hubVersion, CancellationToken cancellationToken = default)
        => _api.LogHardwareAsync(new { steamId64, cpu = hardware.Cpu, ram = hardware.Ram, gpu = hardware.Gpu, hubVersion }, cancellationToken);
}
