/*
 * Turns announcement data into a list of DiscordAnnouncement models. GetLatestAnnouncementsAsync
 * asks the launcher API client for a JSON root, pulls out its "announcements" array and binds it
 * to the model, capped at maxCount. A separate set of static helpers builds the same models from a
 * raw JSON array of Discord message objects. ParseMessages feeds each element to ParseMessage,
 * which gathers author, timestamp, embeds, attachments and a channel link, then drops messages
 * without visible content and sorts the rest newest first. Most missing or wrongly typed
 * properties become empty strings, null, empty lists or German placeholder names.
 */
namespace RalleVex.Launcher.Services;

using System.Text.Json;
using RalleVex.Launcher.Models;

public sealed class DiscordAnnouncementsService
{
    /// <summary>
    /// One API client is created per service instance and reused for every fetch.
    /// </summary>
    private readonly LauncherApiClient _api = new();

    public DiscordAnnouncementsService(SecretsService secretsService)
    {
    }

    /// <summary>
    /// A maxCount of zero or less yields an empty list, because Take returns nothing for it.
    /// </summary>
    public async Task<IReadOnlyList<DiscordAnnouncement>> GetLatestAnnouncementsAsync(
        int maxCount = 30,
        CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) lets the rest of the method run without returning to the caller's
        // synchronization context.
        var root = await _api.GetDiscordAnnouncementsAsync(cancellationToken).ConfigureAwait(false);
        // GetProperty throws KeyNotFoundException if the root has no "announcements" property. The
        // array is turned back into text so the serializer can bind it as a whole.
        var rawArray = root.GetProperty("announcements").GetRawText();
        // Case-insensitive matching lets camelCase JSON names bind to the PascalCase model
        // properties. A literal JSON null gives an empty list instead of null. At most maxCount
        // announcements are passed on.
        return (JsonSerializer.Deserialize<IReadOnlyList<DiscordAnnouncement>>(rawArray, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? Array.Empty<DiscordAnnouncement>()).Take(maxCount).ToList();
    }

    /// <summary>
    /// channelId and guildId are used only to build each message's link. Malformed JSON makes
    /// JsonDocument.Parse throw, while a valid non-array root gives an empty list.
    /// </summary>
    private static IReadOnlyList<DiscordAnnouncement> ParseMessages(string json, string channelId, string guildId)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DiscordAnnouncement>();
        }

        // ToList must run inside the using scope, because the elements belong to the document and
        // cannot be read after it is disposed. Messages without a parseable timestamp keep
        // DateTime.MinValue, so they sort last.
        return document.RootElement
            .EnumerateArray()
            .Select(element => ParseMessage(element, channelId, guildId))
            .Where(announcement => announcement.HasVisibleContent)
            .OrderByDescending(announcement => announcement.PublishedAt)
            .ToList();
    }

    private static DiscordAnnouncement ParseMessage(JsonElement element, string channelId, string guildId)
    {
        // A missing or JSON-null id becomes an empty string, which later makes BuildMessageUrl
        // return null.
        var id = element.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? string.Empty : string.Empty;
        var content = element.TryGetProperty("content", out var contentElement) ? contentElement.GetString() ?? string.Empty : string.Empty;

        // MinValue marks a message whose timestamp is missing, not a string, or not parseable.
        var publishedAt = DateTime.MinValue;
        if (element.TryGetProperty("timestamp", out var timestampElement) &&
            timestampElement.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(timestampElement.GetString(), out var parsedTimestamp))
        {
            // The offset is folded into UTC, so times from different offsets sort correctly. For
            // example, 10:00 at +02:00 is stored as 08:00 UTC.
            publishedAt = parsedTimestamp.UtcDateTime;
        }

        return new DiscordAnnouncement
        {
            Id = id,
            AuthorName = ParseAuthorName(element),
            PublishedAt = publishedAt,
            Content = content,
            Embeds = ParseEmbeds(element),
            Attachments = ParseAttachments(element),
            MessageUrl = BuildMessageUrl(guildId, channelId, id),
        };
    }

    /// <summary>
    /// All three ids must be non-blank, and each is trimmed. For example, guild " 1 ", channel "2"
    /// and message "3" give ".../channels/1/2/3".
    /// </summary>
    private static string? BuildMessageUrl(string? guildId, string channelId, string? messageId)
    {
        if (string.IsNullOrWhiteSpace(guildId) || string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(messageId))
        {
            return null;
        }

        return $"https://discord.com/channels/{guildId.Trim()}/{channelId.Trim()}/{messageId.Trim()}";
    }

    private static string ParseAuthorName(JsonElement element)
    {
        if (!element.TryGetProperty("author", out var authorElement))
        {
            return "Unbekannt";
        }

        // The author's global_name is preferred. A blank or non-string value falls through to
        // username, then to the placeholder.
        if (authorElement.TryGetProperty("global_name", out var globalNameElement) &&
            globalNameElement.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(globalNameElement.GetString()))
        {
            return GermanTextNormalizer.NormalizeDisplay(globalNameElement.GetString())!;
        }

        if (authorElement.TryGetProperty("username", out var usernameElement) &&
            usernameElement.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(usernameElement.GetString()))
        {
            return GermanTextNormalizer.NormalizeDisplay(usernameElement.GetString())!;
        }

        return "Unbekannt";
    }

    private static IReadOnlyList<DiscordEmbedContent> ParseEmbeds(JsonElement element)
    {
        if (!element.TryGetProperty("embeds", out var embedsElement) ||
            embedsElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DiscordEmbedContent>();
        }

        var embeds = new List<DiscordEmbedContent>();
        foreach (var embedElement in embedsElement.EnumerateArray())
        {
            // A field is kept if either its name or its value is non-blank. inline is true only
            // for the JSON literal true.
            var fields = new List<DiscordEmbedField>();
            if (embedElement.TryGetProperty("fields", out var fieldsElement) &&
                fieldsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var fieldElement in fieldsElement.EnumerateArray())
                {
                    var fieldName = fieldElement.TryGetProperty("name", out var fieldNameElement)
                        ? fieldNameElement.GetString() ?? string.Empty
                        : string.Empty;
                    var fieldValue = fieldElement.TryGetProperty("value", out var fieldValueElement)
                        ? fieldValueElement.GetString() ?? string.Empty
                        : string.Empty;
                    var inline = fieldElement.TryGetProperty("inline", out var inlineElement) &&
                                 inlineElement.ValueKind == JsonValueKind.True;
                    if (!string.IsNullOrWhiteSpace(fieldName) || !string.IsNullOrWhiteSpace(fieldValue))
                    {
                        fields.Add(new DiscordEmbedField(fieldName, fieldValue, inline));
                    }
                }
            }

            // The color stays null when it is missing or when it is a number that does not fit an
            // Int32, such as a fraction.
            int? color = null;
            if (embedElement.TryGetProperty("color", out var colorElement) &&
                colorElement.TryGetInt32(out var parsedColor))
            {
                color = parsedColor;
            }

            var title = ReadOptionalString(embedElement, "title");
            var description = ReadOptionalString(embedElement, "description");
            var imageUrl = ReadNestedUrl(embedElement, "image");
            var thumbnailUrl = ReadNestedUrl(embedElement, "thumbnail");
            // Each embed element is added, even if its title, description, fields and images are
            // all empty.
            embeds.Add(new DiscordEmbedContent(title, description, color, fields, imageUrl, thumbnailUrl));
        }

        return embeds;
    }

    private static IReadOnlyList<DiscordAttachmentContent> ParseAttachments(JsonElement element)
    {
        if (!element.TryGetProperty("attachments", out var attachmentsElement) ||
            attachmentsElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DiscordAttachmentContent>();
        }

        var attachments = new List<DiscordAttachmentContent>();
        // Attachments without a usable url are skipped. A missing or blank filename becomes
        // "Anhang".
        foreach (var attachmentElement in attachmentsElement.EnumerateArray())
        {
            var url = ReadOptionalString(attachmentElement, "url");
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            var fileName = ReadOptionalString(attachmentElement, "filename") ?? "Anhang";
            attachments.Add(new DiscordAttachmentContent(fileName, url));
        }

        return attachments;
    }

    /// <summary>
    /// Null covers a missing property, a non-string value and whitespace alike, so callers treat
    /// all three the same way.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var valueElement) ||
            valueElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var value = valueElement.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Reads shapes such as {"image":{"url":"..."}}. It returns null when the nested value is not
    /// an object or its url is unusable.
    /// </summary>
    private static string? ReadNestedUrl(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var nestedElement) ||
            nestedElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return ReadOptionalString(nestedElement, "url");
    }
}
