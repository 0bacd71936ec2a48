/*
 * Builds a sync summary as a 14px stacked bar with a legend below that repeats the counts. The
 * bar's columns are star-sized by the up-to-date, pending and orphan counts, so widths are
 * proportional. Only the outermost drawn segments get rounded ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalleVex.Core.Models;

namespace RalleVex.Launcher.Services;

/// <summary>
/// Zeichnet ein kompaktes horizontales Diagramm: aktuell / Download / Löschen.
/// </summary>
public static class SyncResultChartUi
{
    public static UIElement Build(SyncAnalysisResult analysis, ChannelPalette palette)
    {
        var upToDate = analysis.UpToDateCount;
        var pending = analysis.PendingCount;
        var orphans = analysis.OrphanCount;

        var root = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

        var barRow = new Grid
        {
            Height = 14,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Index for the next segment's column. It advances only when a segment is added, so
        // skipped zero-count segments leave no empty column.
        var column = 0;

        void AddSegment(int weight, Color color, bool roundLeft, bool roundRight)
        {
            if (weight <= 0)
            {
                return;
            }

            // Star weights make widths proportional: counts 90, 8 and 2 give roughly 90 %, 8 % and
            // 2 % of the width, less the 2px gaps.
            barRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(weight, GridUnitType.Star)
            });

            // A radius of 7 is half the 14px bar height, which gives fully round ends.
            var segment = CreateSegment(color, roundLeft ? 7 : 0, roundRight ? 7 : 0);
            Grid.SetColumn(segment, column++);
            barRow.Children.Add(segment);
        }

        var hasDownload = pending > 0;
        var hasDelete = orphans > 0;

        AddSegment(
            upToDate,
            Color.FromRgb(0x4C, 0xAF, 0x78),
            roundLeft: true,
            roundRight: !hasDownload && !hasDelete);

        // Pending is leftmost only when there are no up-to-date files, and rightmost only when
        // there are no orphans. With the other two calls, this rounds exactly the first and last
        // drawn segment.
        AddSegment(
            pending,
            Color.FromRgb(0xFF, 0x9A, 0x3C),
            roundLeft: upToDate == 0,
            roundRight: !hasDelete);

        AddSegment(
            orphans,
            Color.FromRgb(0xE5, 0x53, 0x53),
            roundLeft: upToDate + pending == 0,
            roundRight: true);

        // With all counts zero nothing was added, so one full-width segment in the up-to-date
        // color keeps the bar from vanishing.
        if (barRow.Children.Count == 0)
        {
            barRow.ColumnDefinitions.Add(new ColumnDefinition());
            barRow.Children.Add(CreateSegment(
                Color.FromRgb(0x4C, 0xAF, 0x78),
                7,
                7));
        }

        root.Children.Add(barRow);
        root.Children.Add(BuildLegend(upToDate, pending, orphans, palette));

        return root;
    }

    /// <summary>
    /// CornerRadius takes top-left, top-right, bottom-right and bottom-left, so each radius covers
    /// both corners of one side. The 2px right margin separates adjacent segments.
    /// </summary>
    private static Border CreateSegment(Color color, double leftRadius, double rightRadius)
    {
        return new Border
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(leftRadius, rightRadius, rightRadius, leftRadius),
            Margin = new Thickness(0, 0, 2, 0)
        };
    }

    private static UIElement BuildLegend(int upToDate, int pending, int orphans, ChannelPalette palette)
    {
        var wrap = new WrapPanel();

        // The up-to-date entry is always shown, even at zero; the other two appear only when their
        // count is above zero.
        AddLegendItem(wrap, Color.FromRgb(0x4C, 0xAF, 0x78), $"Aktuell ({upToDate})", palette);
        if (pending > 0)
        {
            AddLegendItem(wrap, Color.FromRgb(0xFF, 0x9A, 0x3C), $"Download ({pending})", palette);
        }

        if (orphans > 0)
        {
            AddLegendItem(wrap, Color.FromRgb(0xE5, 0x53, 0x53), $"Löschen ({orphans})", palette);
        }

        return wrap;
    }

    private static void AddLegendItem(WrapPanel wrap, Color color, string label, ChannelPalette palette)
    {
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 16, 6)
        };

        item.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });

        item.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(palette.TextSecondary),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });

        wrap.Children.Add(item);
    }
}
