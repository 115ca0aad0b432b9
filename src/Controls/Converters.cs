/*
 * Two one-way WPF value converters, each exposed as a shared Instance for use in bindings: one
 * turns a numeric score into a bar width in pixels, the other shows an element only when its bound
 * text has content. Both throw on ConvertBack.
 */
namespace SiegeChecker.Controls;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>Converts score (0–180) to a pixel width for the mini bar.</summary>
public sealed class BarWidthConverter : IValueConverter
{
    public static readonly BarWidthConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double d)
        {
            // Uses 2.2 pixels per point, so 180 gives 396 and 50 gives 110; negative scores clamp
            // to 0.
            return Math.Max(0, d * 2.2);
        }

        // Any value that is not a boxed double, including null or an int, yields a zero width.
        return 0d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Non-empty string → Visible.</summary>
public sealed class StringVisibilityConverter : IValueConverter
{
    public static readonly StringVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
