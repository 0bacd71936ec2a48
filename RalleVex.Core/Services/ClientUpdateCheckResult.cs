/*
 * Bundles the outcome of one client update check: whether the check ran, whether a remote version
 * existed, and the local and remote version numbers. The four factory methods are the only way
 * flags and versions get set together, so each result carries a consistent combination.
 */
namespace RalleVex.Core.Services;

public sealed class ClientUpdateCheckResult
{
    public bool IsUpdateRequired { get; init; }

    public bool CouldCheck { get; init; }

    public bool HasRemoteVersion { get; init; }

    public int LocalVersionHundredths { get; init; }

    public int RemoteVersionHundredths { get; init; }

    public string LocalVersionText => ClientVersionCodec.FormatVersion(LocalVersionHundredths);

    public string RemoteVersionText => ClientVersionCodec.FormatVersion(RemoteVersionHundredths);

    /// <summary>
    /// True only when the local build is ahead of the published one, e.g. local 250 against remote
    /// 240; NoRemoteVersion copies local into remote, so it never triggers this.
    /// </summary>
    public bool ShouldShowOnlineVersionInHeader => HasRemoteVersion && LocalVersionHundredths > RemoteVersionHundredths;

    public static ClientUpdateCheckResult UpdateRequired(int local, int remote) => new()
    {
        CouldCheck = true,
        HasRemoteVersion = true,
        IsUpdateRequired = true,
        LocalVersionHundredths = local,
        RemoteVersionHundredths = remote,
    };

    public static ClientUpdateCheckResult UpToDate(int local, int remote) => new()
    {
        CouldCheck = true,
        HasRemoteVersion = true,
        IsUpdateRequired = false,
        LocalVersionHundredths = local,
        RemoteVersionHundredths = remote,
    };

    public static ClientUpdateCheckResult NoRemoteVersion(int local) => new()
    {
        CouldCheck = true,
        HasRemoteVersion = false,
        IsUpdateRequired = false,
        LocalVersionHundredths = local,
        RemoteVersionHundredths = local,
    };

    /// <summary>
    /// Both version numbers stay 0 here, so the version text properties format 0.
    /// </summary>
    public static ClientUpdateCheckResult Unavailable() => new()
    {
        CouldCheck = false,
        HasRemoteVersion = false,
        IsUpdateRequired = false,
    };
}
