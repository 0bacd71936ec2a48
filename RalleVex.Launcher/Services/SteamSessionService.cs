/*
 * Keeps the signed-in Steam identity between launcher runs as a DPAPI-encrypted JSON file under
 * the roaming application data folder. Save stamps the current UTC time. TryLoad decrypts the file
 * and deletes any entry that has no timestamp or is older than seven days. Any read, decrypt or
 * parse failure becomes a plain false. Only the id and persona name are stored, so a loaded
 * session never has an avatar URL.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalleVex.Launcher.Services;

public sealed class SteamSessionService
{
    private static readonly TimeSpan MaxSessionAge = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions JsonOptions = new();
    private readonly string _sessionPath;

    public SteamSessionService()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalleVex");
        Directory.CreateDirectory(root);
        _sessionPath = Path.Combine(root, "steam-session.dat");
    }

    public bool TryLoad(out SteamAuthResult? session)
    {
        session = null;
        if (!File.Exists(_sessionPath))
            return false;

        try
        {
            var encrypted = File.ReadAllBytes(_sessionPath);
            // CurrentUser scope ties the file to this Windows account. On another account
            // Unprotect throws, and the catch turns that into false.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<StoredSteamSession>(plain, JsonOptions);
            if (stored is null || string.IsNullOrWhiteSpace(stored.SteamId64))
                return false;

            // A default timestamp means the field was never written. A session saved 8 days ago
            // exceeds MaxSessionAge, so its file is deleted.
            if (stored.SavedAtUtc == default || DateTime.UtcNow - stored.SavedAtUtc > MaxSessionAge)
            {
                Clear();
                return false;
            }

            // An empty stored name falls back to the id.
            session = new SteamAuthResult
            {
                SteamId64 = stored.SteamId64,
                PersonaName = string.IsNullOrWhiteSpace(stored.PersonaName) ? stored.SteamId64 : stored.PersonaName
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Save(SteamAuthResult session)
    {
        var stored = new StoredSteamSession
        {
            SteamId64 = session.SteamId64,
            PersonaName = session.PersonaName,
            SavedAtUtc = DateTime.UtcNow
        };
        var plain = JsonSerializer.SerializeToUtf8Bytes(stored, JsonOptions);
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_sessionPath, encrypted);
    }

    public void Clear()
    {
        if (File.Exists(_sessionPath))
            File.Delete(_sessionPath);
    }

    /// <summary>
    /// The on-disk shape; SavedAtUtc is what the expiry check reads.
    /// </summary>
    private sealed class StoredSteamSession
    {
        public string SteamId64 { get; set; } = string.Empty;
        public string? PersonaName { get; set; }
        public DateTime SavedAtUtc { get; set; }
    }
}
