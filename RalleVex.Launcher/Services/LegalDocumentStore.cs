/*
 * Resolves file names to full paths inside the Assets/Legal folder next to the application,
 * refusing names whose resolved path does not start with that folder, and reads those files as
 * HTML text. TryGetDocumentPath wraps the same check with an existence test and turns any error
 * into false.
 */
namespace RalleVex.Launcher.Services;

/// <summary>AGB und Datenschutzerklärung aus dem Anwendungsordner.</summary>
public static class LegalDocumentStore
{
    public static string LegalDirectory =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Legal");

    public static string GetDocumentPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Dateiname fehlt.", nameof(fileName));
        }

        // Both paths are made absolute, so a name such as "../x.html" is resolved before the
        // case-insensitive prefix comparison.
        var candidate = Path.GetFullPath(Path.Combine(LegalDirectory, fileName));
        var root = Path.GetFullPath(LegalDirectory);
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Ungültiger Dokumentenpfad.");
        }

        return candidate;
    }

    public static bool TryGetDocumentPath(string fileName, out string path)
    {
        path = string.Empty;
        try
        {
            path = GetDocumentPath(fileName);
            // When this returns false because the file is missing, path still holds the resolved
            // path; only after an exception does it stay empty.
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public static string ReadDocumentHtml(string fileName)
    {
        var path = GetDocumentPath(fileName);
        return File.ReadAllText(path);
    }
}
