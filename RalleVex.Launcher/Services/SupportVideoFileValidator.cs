/*
 * Checks a local file the user picked before it is used as a support video, giving German error
 * text for the first rule that fails. The three public entry points share ValidateInternal and
 * differ only in how they report: as a bool, as an InvalidOperationException carrying the message,
 * or as the message through an out parameter.
 */
using System.IO;

namespace RalleVex.Launcher.Services;

public static class SupportVideoFileValidator
{
    /// <summary>
    /// Extensions are compared case-insensitively, so clip.MP4 passes.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".mkv",
        ".webm",
        ".avi",
        ".mov",
        ".wmv"
    };

    public static bool IsSupportedVideoFile(string filePath) => ValidateInternal(filePath, out _);

    public static void ValidateOrThrow(string filePath)
    {
        if (!ValidateInternal(filePath, out var error))
            throw new InvalidOperationException(error);
    }

    public static bool TryValidate(string filePath, out string error) => ValidateInternal(filePath, out error);

    private static bool ValidateInternal(string filePath, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            error = "Bitte wähle eine gültige Videodatei aus.";
            return false;
        }

        if (!File.Exists(filePath))
        {
            error = "Die ausgewählte Datei wurde nicht gefunden.";
            return false;
        }

        var fileName = Path.GetFileName(filePath);
        // Rejects any file name with two dots in a row, such as clip..mp4, even when the file
        // exists.
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains("..", StringComparison.Ordinal))
        {
            error = "Ungültiger Dateiname.";
            return false;
        }

        // Path.GetExtension takes only the last dotted part, so a.b.mp4 is checked as .mp4.
        var extension = Path.GetExtension(filePath);
        if (string.IsNullOrWhiteSpace(extension) || !AllowedExtensions.Contains(extension))
        {
            error = "Nur Videodateien sind erlaubt (.mp4, .mkv, .webm, .avi, .mov, .wmv).";
            return false;
        }

        var info = new FileInfo(filePath);
        // A zero-length file fails last, after the existence, name and extension checks have
        // passed.
        if (info.Length <= 0)
        {
            error = "Die ausgewählte Datei ist leer.";
            return false;
        }

        return true;
    }
}
