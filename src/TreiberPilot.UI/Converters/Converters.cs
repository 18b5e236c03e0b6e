using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TreiberPilot.UI.Converters;

/// <summary>
/// Sichtbarkeit aus einem Wahrheitswert; mit dem Parameter „invert" umgekehrt.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true counts. null or any non-bool value gives Collapsed, or Visible when
        // inverted.
        var result = value is true;
        // Any other parameter is ignored.
        if (parameter is string text && text.Equals("invert", StringComparison.OrdinalIgnoreCase))
        {
            result = !result;
        }

        return result ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For one-way bindings only.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Sichtbarkeit aus einem Wert: ausgeblendet, sobald er <c>null</c> oder ein leerer Text ist.
/// </summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Whitespace-only text counts as empty. Values of any other type, including 0 or false,
        // stay visible.
        return value is null || (value is string text && string.IsNullOrWhiteSpace(text))
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
