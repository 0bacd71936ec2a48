/*
 * Display-ready form of a Discord announcement: message content, embed descriptions and field
 * values arrive parsed into lines of inline segments, while embed titles and field names are
 * decoded plain text.
 */
using System.Collections.Generic;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Tags how one parsed segment is rendered.
/// </summary>
public enum PreparedInlineKind
{
    Plain,
    Strong,
    Emphasis,
    Underline,
    Strikethrough,
    Code,
    Link
}

public sealed record PreparedDiscordDetail(
    string PublishedLabel,
    string ListTitle,
    string? MessageUrl,
    PreparedMarkdownBlock Content,
    IReadOnlyList<PreparedEmbedContent> Embeds,
    IReadOnlyList<DiscordAttachmentContent> Attachments);

public sealed record PreparedEmbedContent(
    string? Title,
    PreparedMarkdownBlock Description,
    int? Color,
    IReadOnlyList<PreparedEmbedField> Fields,
    string? ImageUrl,
    string? ThumbnailUrl);

public sealed record PreparedEmbedField(
    string Name,
    PreparedMarkdownBlock Value,
    bool Inline);
