/*
 * Holds one in-memory AppSecrets instance that Load returns every time, with nothing read from or
 * written to disk.
 */
namespace RalleVex.Launcher.Services;

public sealed class SecretsService
{
    private readonly AppSecrets _secrets = new();

    public AppSecrets Load() => _secrets;

    /// <summary>
    /// Keine lokale Secret-Persistenz im Client-Launcher.
    /// </summary>
    public void Save(AppSecrets secrets)
    {
    }
}

public sealed class AppSecrets
{
    /// <summary>
    /// Each read creates a new LauncherApiClient.
    /// </summary>
    public bool HasApiConfiguration => new LauncherApiClient().IsConfigured;

    public string SupportVideoPublicBaseUrl { get; set; } = string.Empty;
}
