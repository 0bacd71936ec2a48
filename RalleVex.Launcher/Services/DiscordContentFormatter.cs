/*
 * Turns an announcement into a WPF element tree for display. An announcement is first put through
 * DiscordDetailPreparer.Prepare, then the message text, each embed card and each attachment card
 * are stacked in that order; if none of them yields a child, a muted placeholder text is returned.
 * Markdown lines become a TextBlock of Inlines, one styled Run or Hyperlink per prepared segment.
 * All links share one click handler, which hands only absolute http or https URLs to the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalleVex.Launcher.Models;

namespace RalleVex.Launcher.Services;

public static class DiscordContentFormatter
{
    /// <summary>
    /// Convenience entry point for raw announcements; callers that already hold a
    /// PreparedDiscordDetail can call the prepared overload directly and skip the preparation step.
    /// </summary>
    public static UIElement BuildAnnouncementContent(DiscordAnnouncement announcement, ChannelPalette palette)
    {
        return BuildPreparedAnnouncementContent(DiscordDetailPreparer.Prepare(announcement), palette);
    }

    public static UIElement BuildPreparedAnnouncementContent(PreparedDiscordDetail prepared, ChannelPalette palette)
    {
        var panel = new StackPanel();
        if (prepared.Content.Lines.Count > 0)
        {
            panel.Children.Add(BuildPreparedMarkdownBlock(prepared.Content, palette));
        }

        foreach (var embed in prepared.Embeds)
        {
            panel.Children.Add(BuildPreparedEmbedCard(embed, palette));
        }

        foreach (var attachment in prepared.Attachments)
        {
            panel.Children.Add(BuildAttachmentCard(attachment, palette));
        }

        // The placeholder is chosen only when content has no lines and there are no embeds or
        // attachments, so callers always get a non-empty element.
        if (panel.Children.Count == 0)
        {
            return new TextBlock
            {
                Text = "Kein Inhalt verfügbar.",
                Foreground = new SolidColorBrush(palette.Muted),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
        }

        return panel;
    }

    private static Border BuildPreparedEmbedCard(PreparedEmbedContent embed, ChannelPalette palette)
    {
        // The embed colour is read as 0xRRGGBB, e.g. 0x3498DB gives R=0x34, G=0x98, B=0xDB; bits
        // above 24 are masked off, and a missing colour falls back to the palette accent.
        var accentColor = embed.Color.HasValue
            ? Color.FromRgb((byte)((embed.Color.Value >> 16) & 0xFF), (byte)((embed.Color.Value >> 8) & 0xFF), (byte)(embed.Color.Value & 0xFF))
            : palette.Accent;

        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 14),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(palette.SurfaceMid),
            BorderBrush = new SolidColorBrush(palette.Border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14)
        };

        // Column 0 is a fixed 4-pixel strip holding the coloured accent bar, and column 1 takes
        // the remaining width for the embed content.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var accentBar = new Border
        {
            Background = new SolidColorBrush(accentColor),
            CornerRadius = new CornerRadius(2)
        };
        Grid.SetColumn(accentBar, 0);
        grid.Children.Add(accentBar);

        // The left margin of 12 keeps text clear of the accent bar.
        var content = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(content, 1);

        if (!string.IsNullOrWhiteSpace(embed.Title))
        {
            content.Children.Add(new TextBlock
            {
                Text = embed.Title,
                Foreground = new SolidColorBrush(palette.TextPrimary),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        if (embed.Description.Lines.Count > 0)
        {
            content.Children.Add(BuildPreparedMarkdownBlock(embed.Description, palette));
        }

        if (embed.Fields.Count > 0)
        {
            var fields = new WrapPanel
            {
                Margin = new Thickness(0, 4, 0, 0)
            };

            foreach (var field in embed.Fields)
            {
                // Inline fields get a fixed width of 220 so several can share a row in the
                // WrapPanel; other fields use NaN, which leaves their width to layout.
                var fieldPanel = new StackPanel
                {
                    Width = field.Inline ? 220 : double.NaN,
                    Margin = new Thickness(0, 0, 16, 12)
                };

                if (!string.IsNullOrWhiteSpace(field.Name))
                {
                    fieldPanel.Children.Add(new TextBlock
                    {
                        Text = field.Name,
                        Foreground = new SolidColorBrush(palette.TextPrimary),
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 4)
                    });
                }

                // Field values use a smaller font size and line height (14/22) than the default
                // markdown text (15/26).
                fieldPanel.Children.Add(BuildPreparedMarkdownBlock(field.Value, palette, 14, 22));
                fields.Children.Add(fieldPanel);
            }

            content.Children.Add(fields);
        }

        if (!string.IsNullOrWhiteSpace(embed.ThumbnailUrl))
        {
            // The thumbnail and the main image are stacked below the text at heights 120 and 280,
            // both added only when their URL is not blank.
            content.Children.Add(RemoteImageCache.CreateAsyncImageHost(embed.ThumbnailUrl, palette, 120, Stretch.Uniform));
        }

        if (!string.IsNullOrWhiteSpace(embed.ImageUrl))
        {
            content.Children.Add(RemoteImageCache.CreateAsyncImageHost(embed.ImageUrl, palette, 280, Stretch.Uniform));
        }

        grid.Children.Add(content);
        border.Child = grid;
        return border;
    }

    private static Border BuildAttachmentCard(DiscordAttachmentContent attachment, ChannelPalette palette)
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 14),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(palette.SurfaceElevated),
            BorderBrush = new SolidColorBrush(palette.Border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14)
        };

        var panel = new StackPanel();
        // Only files whose names pass the extension check get an image preview; every attachment
        // still gets the labelled link line below.
        if (IsImageAttachment(attachment))
        {
            panel.Children.Add(RemoteImageCache.CreateAsyncImageHost(attachment.Url, palette, 280, Stretch.Uniform));
        }

        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };
        line.Children.Add(new TextBlock
        {
            Text = "Anhang:",
            Foreground = new SolidColorBrush(palette.Muted),
            FontSize = 13,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        line.Children.Add(BuildHyperlinkTextBlock(attachment.FileName, attachment.Url, palette, 13));
        panel.Children.Add(line);

        border.Child = panel;
        return border;
    }

    /// <summary>
    /// Lines are joined with a LineBreak before every line but the first, so lines [["a"], [],
    /// ["b"]] become Run a, LineBreak, LineBreak, Run b, and an empty line shows as a blank line.
    /// </summary>
    private static TextBlock BuildPreparedMarkdownBlock(PreparedMarkdownBlock block, ChannelPalette palette, double fontSize = 15, double lineHeight = 26)
    {
        var textBlock = new TextBlock
        {
            Foreground = new SolidColorBrush(palette.TextSecondary),
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = lineHeight
        };

        for (var lineIndex = 0; lineIndex < block.Lines.Count; lineIndex++)
        {
            if (lineIndex > 0)
            {
                textBlock.Inlines.Add(new LineBreak());
            }

            foreach (var segment in block.Lines[lineIndex])
            {
                textBlock.Inlines.Add(CreateInline(segment, palette));
            }
        }

        return textBlock;
    }

    private static Inline CreateInline(PreparedInlineSegment segment, ChannelPalette palette)
    {
        // Each segment gets exactly one style; a segment kind not listed here renders as a plain
        // Run with the block's inherited formatting.
        return segment.Kind switch
        {
            PreparedInlineKind.Strong => new Run(segment.Text) { FontWeight = FontWeights.Bold },
            PreparedInlineKind.Emphasis => new Run(segment.Text) { FontStyle = FontStyles.Italic },
            PreparedInlineKind.Underline => new Run(segment.Text) { TextDecorations = TextDecorations.Underline },
            PreparedInlineKind.Strikethrough => new Run(segment.Text) { TextDecorations = TextDecorations.Strikethrough },
            PreparedInlineKind.Code => new Run(segment.Text)
            {
                FontFamily = new FontFamily("Consolas"),
                Background = new SolidColorBrush(Color.FromArgb(40, palette.Accent.R, palette.Accent.G, palette.Accent.B))
            },
            PreparedInlineKind.Link => CreateHyperlink(segment.Text, segment.Url ?? segment.Text, palette),
            _ => new Run(segment.Text)
        };
    }

    private static Hyperlink CreateHyperlink(string label, string url, ChannelPalette palette)
    {
        // A relative or malformed URL (also a Link segment's label, used when it has no Url) gives
        // a link without a target, which opens nothing instead of throwing.
        var hyperlink = new Hyperlink(new Run(label))
        {
            NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null,
            Foreground = new SolidColorBrush(palette.Accent),
            TextDecorations = null
        };
        // Clicks go through OpenUrl, which checks the scheme again before anything is launched.
        hyperlink.RequestNavigate += (_, args) => OpenUrl(args.Uri.AbsoluteUri);
        return hyperlink;
    }

    /// <summary>
    /// Public wrapper so other views get the same link styling and click handling as links built
    /// here.
    /// </summary>
    public static Hyperlink CreateExternalHyperlink(string label, string url, ChannelPalette palette)
    {
        return CreateHyperlink(label, url, palette);
    }

    /// <summary>
    /// The hyperlink is wrapped in its own TextBlock because a Hyperlink is an Inline and cannot be
    /// placed directly in a StackPanel.
    /// </summary>
    private static TextBlock BuildHyperlinkTextBlock(string label, string url, ChannelPalette palette, double fontSize)
    {
        var textBlock = new TextBlock
        {
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.Inlines.Add(CreateHyperlink(label, url, palette));
        return textBlock;
    }

    /// <summary>
    /// The extension check is case-insensitive, so "Photo.PNG" counts as an image.
    /// </summary>
    private static bool IsImageAttachment(DiscordAttachmentContent attachment)
    {
        var name = attachment.FileName.ToLowerInvariant();
        // Only .png, .jpg, .jpeg, .gif and .webp names count as images.
        return name.EndsWith(".png") || name.EndsWith(".jpg") || name.EndsWith(".jpeg") || name.EndsWith(".gif") || name.EndsWith(".webp");
    }

    private static void OpenUrl(string url)
    {
        // The URL is parsed again and anything other than http or https is rejected, so schemes
        // such as file or mailto are never passed to the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler; any
            // exception from starting the process is discarded, so a failed launch leaves the UI
            // unchanged.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
        }
    }
}
