/*
 * Holds an immutable news item whose PublishedLabel builds German display text from PublishedAt.
 */
using System;

namespace RalleVex.Launcher.Models;

public sealed record NewsArticle
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Link { get; init; } = string.Empty;
    public DateTime PublishedAt { get; init; }
    public string SummaryHtml { get; init; } = string.Empty;
    public string? ImageUrl { get; init; }
    /// <summary>
    /// An unset PublishedAt, meaning DateTime's default, shows the unknown-date text instead of a
    /// date in year 1.
    /// </summary>
    public string PublishedLabel =>
        PublishedAt == default
            ? "Unbekanntes Datum"
            : $"Veröffentlicht am {PublishedAt:dd.MM.yyyy HH:mm}";
}
