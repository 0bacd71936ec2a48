namespace RalleVex.Launcher.Services;

public static class SteamIdNormalizer
{
    /// <summary>
    /// Returns null for null or blank input. Anything that is not an unsigned 64-bit number comes
    /// back trimmed but otherwise unchanged.
    /// </summary>
    public static string? NormalizeSteamId64(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var candidate = value.Trim();
        // Strip a trailing ".0" left by numeric formatting so the id round-trips cleanly.
        if (candidate.EndsWith(".0", StringComparison.Ordinal))
            candidate = candidate[..^2];

        if (ulong.TryParse(candidate, out var parsed))
            return parsed.ToString();

        return candidate;
    }
}
