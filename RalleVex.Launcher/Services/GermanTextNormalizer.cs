using System.Text;

namespace RalleVex.Launcher.Services;

public static class GermanTextNormalizer
{
    static GermanTextNormalizer()
    {
        // Code page 1252 needs the code pages provider on .NET; without it GetEncoding throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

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
        var isInvalidUtf8 = utf8.Contains('\uFFFD');
        // Falls back to code page 1252 when UTF-8 decoding fails; valid UTF-8 with typical
        // double-encoding marks is repaired by undoing the extra code page 1252 step.
        if (!isInvalidUtf8 && !LooksLikeMojibake(utf8))
        {
            return utf8;
        }

        if (!isInvalidUtf8)
        {
            return Encoding.UTF8.GetString(Encoding.GetEncoding(1252).GetBytes(utf8));
        }

        return Encoding.GetEncoding(1252).GetString(bytes);
    }

    private static bool LooksLikeMojibake(string text)
    {
        return text.Contains("Ã", StringComparison.Ordinal)
            || text.Contains("Â", StringComparison.Ordinal)
            || text.Contains("�", StringComparison.Ordinal);
    }
}
