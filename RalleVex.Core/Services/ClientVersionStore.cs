/*
 * Keeps the installed client version in two places and reads back the higher one. One copy is an
 * encrypted release blob next to the install, written with ClientVersionCodec. The other is a text
 * integer protected by Windows DPAPI under the user's roaming application data. SaveLocalVersion
 * writes both copies, and GetLocalVersionHundredths takes the maximum of whichever copies can be
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalleVex.Core.Services;

public sealed class ClientVersionStore
{
    private readonly string _protectedVersionPath;
    private readonly string _installDirectory;

    /// <summary>
    /// A null or blank argument falls back to the application's base directory. The constructor
    /// also creates the RalleVex data folder, so constructing the store touches the file system.
    /// </summary>
    public ClientVersionStore(string? installDirectory = null)
    {
        _installDirectory = string.IsNullOrWhiteSpace(installDirectory)
            ? AppContext.BaseDirectory
            : installDirectory;

        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalleVex");
        Directory.CreateDirectory(appData);
        _protectedVersionPath = Path.Combine(appData, "client-version.protected");
    }

    public int GetLocalVersionHundredths()
    {
        List<int> versions = [];

        string releaseFile = Path.Combine(_installDirectory, "lp-release.dat");
        if (File.Exists(releaseFile))
        {
            int? embedded = ClientVersionCodec.ReadVersionHundredths(File.ReadAllBytes(releaseFile));
            if (embedded is not null)
            {
                versions.Add(embedded.Value);
            }
        }

        int? protectedVersion = ReadProtectedVersion();
        if (protectedVersion is not null)
        {
            versions.Add(protectedVersion.Value);
        }

        // The larger value wins, so a lower or missing copy never lowers the result. When neither
        // copy is readable the result is 1, which FormatVersion shows as "0.01".
        return versions.Count == 0 ? 1 : versions.Max();
    }

    public void SaveLocalVersion(int versionHundredths)
    {
        byte[] raw = Encoding.UTF8.GetBytes(versionHundredths.ToString());
        // CurrentUser scope means only the same Windows user account can unprotect this data.
        byte[] protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        // The protected copy is written first. If writing the release file then throws, the
        // protected copy already holds the new version.
        File.WriteAllBytes(_protectedVersionPath, protectedBytes);

        string releaseFile = Path.Combine(_installDirectory, "lp-release.dat");
        File.WriteAllBytes(releaseFile, ClientVersionCodec.CreateReleaseBlob(versionHundredths));
    }

    private int? ReadProtectedVersion()
    {
        if (!File.Exists(_protectedVersionPath))
        {
            return null;
        }

        try
        {
            byte[] raw = File.ReadAllBytes(_protectedVersionPath);
            byte[] unprotected = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            string text = Encoding.UTF8.GetString(unprotected);
            // Text that is not an integer gives null, the same result as a missing file or a
            // failed unprotect.
            return int.TryParse(text, out int value) ? value : null;
        }
        catch
        {
            return null;
        }
    }
}
