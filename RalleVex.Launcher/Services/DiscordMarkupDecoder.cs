/*
 * Rewrites raw Discord message markup into readable text. Escaped line breaks become real ones,
 * timestamp tags become local date strings, and user, role and channel mentions become fixed
 * placeholders. Custom emoji become :name:, and @everyone and @here are removed before the
 * whitespace is tidied. BuildPreview reuses this to make a one-line summary.
 */
using System.Text.RegularExpressions;

namespace RalleVex.Launcher.Services;

public static class DiscordMarkupDecoder
{
    private static readonly Regex TimestampRegex = new(
        @"<t:(?<ts>\d+)(?::[^>]+)?>",
        RegexOptions.Compiled);

    private static readonly Regex UserMentionRegex = new(
        @"<@!?(?<id>\d+)>",
        RegexOptions.Compiled);

    private static readonly Regex ChannelMentionRegex = new(
        @"<#(?<id>\d+)>",
        RegexOptions.Compiled);

    private static readonly Regex RoleMentionRegex = new(
        @"<@&(?<id>\d+)>",
        RegexOptions.Compiled);

    private static readonly Regex CustomEmojiRegex = new(
        @"<a?:(?<name>[^:]+):\d+>",
        RegexOptions.Compiled);

    private static readonly Regex BroadcastMentionRegex = new(
        @"@(?:everyone|here)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CollapsedWhitespaceRegex = new(
        @"[ \t]{2,}",
        RegexOptions.Compiled);

    public static string Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Turns the two-character sequences backslash-n and backslash-r into real control
        // characters, so escaped text later splits into lines.
        var decoded = text.Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\r", "\r", StringComparison.Ordinal);
        decoded = TimestampRegex.Replace(decoded, match =>
        {
            // Digit runs too long for a long, or past the year 9999, are kept as the original
            // markup.
            if (!long.TryParse(match.Groups["ts"].Value, out var unix) || unix > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            {
                return match.Value;
            }

            var localTime = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
            return localTime.ToString("dd.MM.yyyy HH:mm");
        });

        // The user pattern cannot match role mentions, as '&' is neither '!' nor a digit.
        decoded = UserMentionRegex.Replace(decoded, "@User");
        decoded = RoleMentionRegex.Replace(decoded, "@Rolle");
        decoded = ChannelMentionRegex.Replace(decoded, "#Kanal");
        decoded = CustomEmojiRegex.Replace(decoded, match => $":{match.Groups["name"].Value}:");
        return StripBroadcastMentions(decoded);
    }

    private static string StripBroadcastMentions(string text)
    {
        var clean = BroadcastMentionRegex.Replace(text, string.Empty);
        // Removing a mention leaves double spaces; runs of spaces or tabs anywhere in the text
        // collapse to one, and the space beside a line break is then dropped.
        clean = CollapsedWhitespaceRegex.Replace(clean, " ");
        clean = clean.Replace(" \n", "\n", StringComparison.Ordinal);
        clean = clean.Replace("\n ", "\n", StringComparison.Ordinal);
        // A single pass is not enough: four newlines in a row become three, so the loop runs until
        // no more than two remain.
        while (clean.Contains("\n\n\n", StringComparison.Ordinal))
        {
            clean = clean.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        }

        return clean.Trim();
    }

    public static string BuildPreview(string? content, string? embedTitle, string? embedDescription, string? attachmentName)
    {
        var source = string.IsNullOrWhiteSpace(content)
            ? (embedTitle ?? embedDescription ?? attachmentName ?? string.Empty)
            : content;
        var decoded = Decode(source).Replace('\n', ' ').Trim();
        // Longer texts become 117 characters plus "...", so a 150-character message ends up
        // exactly 120 long.
        return decoded.Length <= 120 ? decoded : decoded[..117] + "...";
    }
}
