namespace RalleVex.Launcher.Services;

public static class ChangelogBlobParser
{
    private static readonly char[] BulletMarks = ['-', '*', '•'];

    /// <summary>
    /// A changelog item may hold several lines, each with a bullet mark. Every line becomes one
    /// item without its mark; blank lines are dropped and a missing list gives an empty one.
    /// </summary>
    public static IReadOnlyList<string> NormalizeItems(IReadOnlyList<string>? items) =>
        (items ?? Array.Empty<string>())
            .SelectMany(item => (item ?? string.Empty).Split('\n'))
            .Select(line => line.Trim().TrimStart(BulletMarks).Trim())
            .Where(line => line.Length > 0)
            .ToList();
}
