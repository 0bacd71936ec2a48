using System.Text;

namespace RalleVex.Launcher.Services;

public static class GermanTextNormalizer
{
    /// <summary>
    /// Only trims; null or whitespace gives an empty string.
    /// </summary>
    public static string NormalizeDisplay(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }

    public static string DecodeDatabaseText(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        var utf8 = Encoding.UTF8.GetString(bytes);
        // Falls back to code page 1252 when UTF-8 decoding fails or the result contains typical
        // double-encoding marks.
        if (!utf8.Contains('\uFFFD') && !LooksLikeMojibake(utf8))
        {
            return utf8;
        }

        // Code page 1252 requires a registered encoding provider on .NET 6; otherwise GetEncoding
        // throws.
        return Encoding.GetEncoding(1252).GetString(bytes);
    }

    private static bool LooksLikeMojibake(string text)
    {
        return text.Contains("Ã", StringComparison.Ordinal)
            || text.Contains("Â", StringComparison.Ordinal)
            || text.Contains("�", StringComparison.Ordinal);
    }
}
