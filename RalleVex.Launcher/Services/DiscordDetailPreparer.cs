/*
 * Turns a Discord announcement into its prepared form. Message content, embed descriptions and
 * field values go through DiscordMarkdownParser, titles and field names go through the same
 * decode-and-normalize path, and the remaining values pass through unchanged.
 */
using System.Linq;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class DiscordDetailPreparer
{
    public static PreparedDiscordDetail Prepare(DiscordAnnouncement announcement)
    {
        return new PreparedDiscordDetail(
            announcement.PublishedLabel,
            announcement.ListTitle,
            announcement.MessageUrl,
            DiscordMarkdownParser.ParseBlock(announcement.Content),
            announcement.Embeds.Select(PrepareEmbed).ToList(),
            announcement.Attachments);
    }

    private static PreparedEmbedContent PrepareEmbed(DiscordEmbedContent embed)
    {
        return new PreparedEmbedContent(
            PrepareOptionalText(embed.Title),
            DiscordMarkdownParser.ParseBlock(embed.Description),
            embed.Color,
            embed.Fields.Select(field => new PreparedEmbedField(
                PrepareOptionalText(field.Name) ?? string.Empty,
                DiscordMarkdownParser.ParseBlock(field.Value),
                field.Inline)).ToList(),
            embed.ImageUrl,
            embed.ThumbnailUrl);
    }

    private static string? PrepareOptionalText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var prepared = GermanTextNormalizer.NormalizeDisplay(DiscordMarkupDecoder.Decode(text)).Trim();
        return string.IsNullOrWhiteSpace(prepared) ? null : prepared;
    }
}
