using System.IO;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Merkt sich ueber eine Marker-Datei, dass nach der Installation ein Update-Lauf aussteht.
/// </summary>
public static class PostInstallUpdateService
{
    /// <summary>
    /// Stored per user under AppData. The flag's presence is all that matters; the timestamp
    /// written into it is never read.
    /// </summary>
    private static readonly string FlagPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalleVex",
        "post-install-update.flag");

    public static bool IsRequestedByArgs(IEnumerable<string> args)
        => args.Any(arg => string.Equals(arg, "--post-install", StringComparison.OrdinalIgnoreCase));

    public static bool IsPending()
        => File.Exists(FlagPath);

    public static void MarkPending()
    {
        // Creates the RalleVex folder first, because WriteAllText fails when the directory does
        // not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!);
        File.WriteAllText(FlagPath, DateTime.UtcNow.ToString("O"));
    }

    public static void Clear()
    {
        if (File.Exists(FlagPath))
            File.Delete(FlagPath);
    }
}
