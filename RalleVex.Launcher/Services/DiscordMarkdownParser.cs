/*
 * Turns decoded Discord markdown into lines of flat inline segments. ParseBlock decodes and
 * normalizes the text, splits it into lines and passes each to ParseLine. ParseLine walks left to
 * right, trying paired markers, bracket links and bare URLs at the current position, and otherwise
 * emits plain text up to the next place where one of them could start. Markers do not nest; text
 * between a pair is kept literally.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalleVex.Launcher.Services;

public sealed record PreparedInlineSegment(
    PreparedInlineKind Kind,
    string Text,
    string? Url = null);

public sealed record PreparedMarkdownBlock(
    IReadOnlyList<IReadOnlyList<PreparedInlineSegment>> Lines);

public static class DiscordMarkdownParser
{
    /// <summary>
    /// Also used to find where a plain run must stop.
    /// </summary>
    private static readonly Regex UrlRegex = new(
        @"https?://[^\s<>""']+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static PreparedMarkdownBlock ParseBlock(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            // Blank input gives a block with no lines at all.
            return new PreparedMarkdownBlock(Array.Empty<IReadOnlyList<PreparedInlineSegment>>());
        }

        var normalized = GermanTextNormalizer.NormalizeDisplay(DiscordMarkupDecoder.Decode(markdown)).Replace("\r\n", "\n", StringComparison.Ordinal);
        // Empty lines stay as empty segment lists, keeping paragraph gaps.
        var rawLines = normalized.Split('\n');
        var lines = new List<IReadOnlyList<PreparedInlineSegment>>(rawLines.Length);

        foreach (var rawLine in rawLines)
        {
            lines.Add(ParseLine(rawLine));
        }

        return new PreparedMarkdownBlock(lines);
    }

    private static List<PreparedInlineSegment> ParseLine(string text)
    {
        var segments = new List<PreparedInlineSegment>();
        if (string.IsNullOrEmpty(text))
        {
            return segments;
        }

        var index = 0;
        while (index < text.Length)
        {
            if (TryMatch(text, index, "**", out var endIndex))
            {
                // endIndex is where the closing marker starts, so the range drops both markers;
                // "**Neu** ab" gives Strong "Neu" and resumes at index 7.
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Strong, text[(index + 2)..endIndex]));
                index = endIndex + 2;
                continue;
            }

            if (TryMatch(text, index, "__", out endIndex))
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Underline, text[(index + 2)..endIndex]));
                index = endIndex + 2;
                continue;
            }

            if (TryMatch(text, index, "~~", out endIndex))
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Strikethrough, text[(index + 2)..endIndex]));
                index = endIndex + 2;
                continue;
            }

            // The guard rejects a doubled marker: for an unclosed "**abc", TryMatch finds the
            // closing '*' at index 1, the guard refuses it, and the text comes out as plain "*"
            // then "*abc".
            if (TryMatch(text, index, "*", out endIndex) && !text.AsSpan(index + 1).StartsWith("*"))
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Emphasis, text[(index + 1)..endIndex]));
                index = endIndex + 1;
                continue;
            }

            if (TryMatch(text, index, "_", out endIndex) && !text.AsSpan(index + 1).StartsWith("_"))
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Emphasis, text[(index + 1)..endIndex]));
                index = endIndex + 1;
                continue;
            }

            if (TryMatch(text, index, "`", out endIndex))
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Code, text[(index + 1)..endIndex]));
                index = endIndex + 1;
                continue;
            }

            // An incomplete link or one with a blank URL falls through to plain text.
            if (text[index] == '[' && TryReadMarkdownLink(text, index, out var label, out var url, out var nextIndex))
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Link, label, url));
                index = nextIndex;
                continue;
            }

            var urlMatch = UrlRegex.Match(text, index);
            // Match searches forward, so a URL further along only ends the plain run below.
            if (urlMatch.Success && urlMatch.Index == index)
            {
                // The trimmed value serves as both label and target.
                var urlText = urlMatch.Value.TrimEnd('.', ',', ';', ')');
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Link, urlText, urlText));
                index += urlMatch.Length;
                continue;
            }

            // Starting at index + 1 always consumes at least one character, so a failed marker at
            // index cannot stall the loop.
            var nextSpecialIndex = FindNextSpecialIndex(text, index + 1);
            if (nextSpecialIndex >= text.Length)
            {
                segments.Add(new PreparedInlineSegment(PreparedInlineKind.Plain, text[index..]));
                break;
            }

            segments.Add(new PreparedInlineSegment(PreparedInlineKind.Plain, text[index..nextSpecialIndex]));
            index = nextSpecialIndex;
        }

        return segments;
    }

    /// <summary>
    /// Succeeds only when token starts at start and appears again later; endIndex is the nearest
    /// later occurrence, so spans close at the first matching marker.
    /// </summary>
    private static bool TryMatch(string text, int start, string token, out int endIndex)
    {
        endIndex = -1;
        if (!text.AsSpan(start).StartsWith(token))
        {
            return false;
        }

        var searchStart = start + token.Length;
        var candidate = text.IndexOf(token, searchStart, StringComparison.Ordinal);
        if (candidate < 0)
        {
            return false;
        }

        endIndex = candidate;
        return true;
    }

    private static bool TryReadMarkdownLink(string text, int start, out string label, out string url, out int endIndex)
    {
        label = string.Empty;
        url = string.Empty;
        endIndex = start;

        var labelEnd = text.IndexOf(']', start + 1);
        if (labelEnd < 0 || labelEnd + 1 >= text.Length || text[labelEnd + 1] != '(')
        {
            return false;
        }

        var urlEnd = text.IndexOf(')', labelEnd + 2);
        if (urlEnd < 0)
        {
            return false;
        }

        label = text[(start + 1)..labelEnd];
        url = text[(labelEnd + 2)..urlEnd];
        endIndex = urlEnd + 1;
        return !string.IsNullOrWhiteSpace(url);
    }

    private static int FindNextSpecialIndex(string text, int start)
    {
        // Stays text.Length when nothing follows, which the caller reads as plain text to the end.
        var next = text.Length;
        Consider(text.IndexOf("**", start, StringComparison.Ordinal), start, ref next);
        Consider(text.IndexOf("__", start, StringComparison.Ordinal), start, ref next);
        Consider(text.IndexOf("~~", start, StringComparison.Ordinal), start, ref next);
        Consider(text.IndexOf('*', start), start, ref next);
        Consider(text.IndexOf('_', start), start, ref next);
        Consider(text.IndexOf('`', start), start, ref next);
        Consider(text.IndexOf('[', start), start, ref next);

        var url = UrlRegex.Match(text, start);
        if (url.Success)
        {
            Consider(url.Index, start, ref next);
        }

        return next;
    }

    /// <summary>
    /// Ignores -1 from IndexOf, which lies below start since start is at least 1, and keeps the
    /// smallest position.
    /// </summary>
    private static void Consider(int index, int start, ref int best)
    {
        if (index >= start && index < best)
        {
            best = index;
        }
    }
}
