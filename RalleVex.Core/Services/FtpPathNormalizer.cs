/*
 * Decodes percent-escapes in FTP paths for use as local file paths.
 */
using System;

namespace RalleVex.Core.Services;

/// <summary>
/// FluentFTP codiert Leerzeichen u.a. — fuer lokale Downloadpfade wieder decodieren.
/// </summary>
internal static class FtpPathNormalizer
{
    public static string ToLocalPath(string path)
    {
        // Paths without '%' are returned unchanged and keep any backslashes. Only escaped paths
        // are converted to forward slashes, for example "mods\a%20b" becomes "mods/a b".
        if (string.IsNullOrEmpty(path) || !path.Contains('%'))
        {
            return path;
        }

        try
        {
            return Uri.UnescapeDataString(path.Replace('\\', '/'));
        }
        catch (UriFormatException)
        {
            // Literal % im Dateinamen (z.B. 100% KP.rrn)
            return path;
        }
    }
}
