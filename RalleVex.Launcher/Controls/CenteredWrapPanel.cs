/*
 * Lays out child elements in rows, each centered horizontally, using ItemSpacing both between
 * items in a row and between rows. MeasureOverride measures every child and packs the children
 * greedily into rows to work out the panel's size. ArrangeOverride repeats the same packing from
 * each child's DesiredSize and then places each row. Both passes must break rows by the same rule,
 * or the measured height will not match the arranged rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalleVex.Launcher.Controls;

/// <summary>
/// A WrapPanel variant that centers each row horizontally and stacks rows with configurable
/// spacing.
/// </summary>
public sealed class CenteredWrapPanel : Panel
{
    /// <summary>
    /// Defaults to 16, and any change re-runs both measure and arrange.
    /// </summary>
    public static readonly DependencyProperty ItemSpacingProperty =
        DependencyProperty.Register(
            nameof(ItemSpacing),
            typeof(double),
            typeof(CenteredWrapPanel),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Defaults to 3. Both layout passes treat values below 1 as 1.
    /// </summary>
    public static readonly DependencyProperty MaxItemsPerRowProperty =
        DependencyProperty.Register(
            nameof(MaxItemsPerRow),
            typeof(int),
            typeof(CenteredWrapPanel),
            new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public double ItemSpacing
    {
        get => (double)GetValue(ItemSpacingProperty);
        set => SetValue(ItemSpacingProperty, value);
    }

    public int MaxItemsPerRow
    {
        get => (int)GetValue(MaxItemsPerRowProperty);
        set => SetValue(MaxItemsPerRowProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (InternalChildren.Count == 0)
            return new Size(0, 0);

        var spacing = ItemSpacing;
        var maxPerRow = Math.Max(1, MaxItemsPerRow);
        // An unbounded width stays infinite, so rows then break only when they reach maxPerRow.
        var availableWidth = double.IsInfinity(constraint.Width) ? double.PositiveInfinity : constraint.Width;
        var lineWidth = 0.0;
        var lineHeight = 0.0;
        var totalHeight = 0.0;
        var maxLineWidth = 0.0;
        var itemsInLine = 0;

        foreach (UIElement child in InternalChildren)
        {
            // Each child may use the full available width and height. Both passes later read the
            // DesiredSize this call produces.
            child.Measure(new Size(availableWidth, constraint.Height));
            var childWidth = child.DesiredSize.Width;
            var childHeight = child.DesiredSize.Height;

            // A row breaks when it already holds maxPerRow items or when the next item plus
            // spacing would exceed the width. The itemsInLine > 0 guard gives an item wider than
            // the panel a row of its own instead of leaving an empty row.
            var wouldOverflow = itemsInLine > 0
                && (itemsInLine >= maxPerRow || lineWidth + spacing + childWidth > availableWidth);

            if (wouldOverflow)
            {
                maxLineWidth = Math.Max(maxLineWidth, lineWidth);
                lineWidth = 0;
                // Spacing is added only between rows, so the last row's height is added after the
                // loop without any spacing.
                totalHeight += lineHeight + spacing;
                lineHeight = 0;
                itemsInLine = 0;
            }

            if (itemsInLine > 0)
                lineWidth += spacing;

            lineWidth += childWidth;
            lineHeight = Math.Max(lineHeight, childHeight);
            itemsInLine++;
        }

        maxLineWidth = Math.Max(maxLineWidth, lineWidth);
        // With a bounded width the panel claims all of it so that rows can be centered. With an
        // unbounded width it reports the widest row.
        var totalWidth = double.IsInfinity(availableWidth) ? maxLineWidth : availableWidth;
        return new Size(totalWidth, totalHeight + lineHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0)
            return finalSize;

        var spacing = ItemSpacing;
        var maxPerRow = Math.Max(1, MaxItemsPerRow);

        // Group children into rows of at most maxPerRow items
        var rows = new List<List<UIElement>>();
        var currentRow = new List<UIElement>();
        var rowHeights = new List<double>();
        var rowWidth = 0.0;
        var rowHeight = 0.0;

        foreach (UIElement child in InternalChildren)
        {
            var childWidth = child.DesiredSize.Width;
            var childHeight = child.DesiredSize.Height;

            // This is the same break rule as in MeasureOverride, applied to the final width
            // instead of the measure constraint.
            var wouldOverflow = currentRow.Count > 0
                && (currentRow.Count >= maxPerRow || rowWidth + spacing + childWidth > finalSize.Width);

            if (wouldOverflow)
            {
                rows.Add(currentRow);
                rowHeights.Add(rowHeight);
                currentRow = new List<UIElement>();
                rowWidth = 0;
                rowHeight = 0;
            }

            if (currentRow.Count > 0)
                rowWidth += spacing;

            currentRow.Add(child);
            rowWidth += childWidth;
            rowHeight = Math.Max(rowHeight, childHeight);
        }

        if (currentRow.Count > 0)
        {
            rows.Add(currentRow);
            rowHeights.Add(rowHeight);
        }

        var y = 0.0;
        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            var height = rowHeights[r];

            var rowTotalWidth = row.Sum(child => child.DesiredSize.Width)
                + spacing * Math.Max(0, row.Count - 1);
            // Example: with a final width of 500, spacing 16 and three 150-wide items, the row is
            // 150+16+150+16+150 = 482 wide, so startX = (500 - 482) / 2 = 9. A row wider than the
            // panel is clamped to start at 0 and runs past the right edge.
            var startX = Math.Max(0, (finalSize.Width - rowTotalWidth) / 2.0);

            foreach (var child in row)
            {
                // Every child in a row gets that row's tallest height, while its width stays at
                // DesiredSize.
                child.Arrange(new Rect(startX, y, child.DesiredSize.Width, height));
                startX += child.DesiredSize.Width + spacing;
            }

            y += height + spacing;
        }

        return finalSize;
    }
}
