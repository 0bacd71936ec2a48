/*
 * Keeps the user's acceptance of the terms and privacy policy as an indented JSON file under a
 * RalleVex folder in the user's application data folder. Save writes fixed terms and privacy
 * versions with the hub version and a UTC timestamp, TryLoad reads the record back,
 * HasCurrentConsent checks the stored versions, and Clear deletes the file. Reading and deleting
 * swallow every error, while Save lets I/O errors reach its caller.
 */
using System.IO;
using System.Text.Json;
namespace RalleVex.Launcher.Services;

public sealed class LocalConsentRecord
{
    public string TermsVersion { get; set; } = string.Empty;
    public string PrivacyVersion { get; set; } = string.Empty;
    public string HubVersion { get; set; } = string.Empty;
    public DateTime AcceptedAtUtc { get; set; }
}

public static class LocalConsentStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalleVex", "consent.local.json");

    public static bool HasCurrentConsent()
    {
        var record = TryLoad();
        // Consent counts only if a record loads, its terms version passes the shared version check
        // and the trimmed privacy version equals "1.1" exactly.
        return record is not null
               && LauncherEulaConstants.IsCurrentVersion(record.TermsVersion)
               && string.Equals(record.PrivacyVersion?.Trim(), "1.1", StringComparison.Ordinal);
    }

    public static LocalConsentRecord? TryLoad()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return null;
            }

            // A missing file, an unreadable file or invalid JSON all yield null, which
            // HasCurrentConsent treats as no consent.
            return JsonSerializer.Deserialize<LocalConsentRecord>(File.ReadAllText(StorePath), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string hubVersion)
    {
        var directory = Path.GetDirectoryName(StorePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Creates the RalleVex folder on first save, since File.WriteAllText does not create
            // missing directories.
            Directory.CreateDirectory(directory);
        }

        var record = new LocalConsentRecord
        {
            TermsVersion = "1.2",
            PrivacyVersion = "1.1",
            HubVersion = hubVersion?.Trim() ?? string.Empty,
            AcceptedAtUtc = DateTime.UtcNow,
        };

        File.WriteAllText(StorePath, JsonSerializer.Serialize(record, JsonOptions));
    }

    public static void Clear()
    {
        // Any delete failure is ignored, so the file may still exist after this returns.
        try
        {
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
        }
        catch
        {
        }
    }
}
