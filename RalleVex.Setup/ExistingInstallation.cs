namespace RalleVex.Setup;

/// <summary>
/// Version is the registered DisplayVersion, null when it is missing.
/// </summary>
public sealed record ExistingInstallation(string InstallDirectory, string? Version);
