/*
 * Provides value converters for WPF bindings. One computes a progress bar fill width from the
 * current value, the maximum and the track width. Another shows a byte count in binary units, and
 * two map a boolean to Visibility. Each ConvertBack throws NotSupportedException, so all four work
 * one-way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalleVex.Launcher.Converters;

public sealed class ProgressBarWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // The values are expected in the order current value, maximum, track width. A missing or
        // non-double entry falls back to 0, and a missing or non-positive maximum falls back to
        // 100.
        var current = values.Length > 0 && values[0] is double d ? d : 0D;
        var max = values.Length > 1 && values[1] is double m && m > 0 ? m : 100D;
        var trackWidth = values.Length > 2 && values[2] is double tw ? tw : 0D;

        if (trackWidth <= 0 || current <= 0)
            return 0D;

        var ratio = Math.Clamp(current / max, 0D, 1D);
        // Any positive value shows at least min(trackWidth, 10): a current value of 2 out of 100
        // on a 300-wide track gives 6, which is raised to 10.
        return Math.Max(trackWidth * ratio, Math.Min(trackWidth, 10));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class BytesToReadableConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed long is accepted, so an int or null yields "0 B".
        if (value is not long bytes)
            return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;

        // Divides by 1024 until the value is under 1024 or the unit reaches TB, so 1536 becomes
        // "1.5 KB". A negative value is never divided and stays in B.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        return $"{len:0.##} {sizes[order]}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true hides the element. False, null or any other value shows it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
