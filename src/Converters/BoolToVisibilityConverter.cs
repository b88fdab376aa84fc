/*
 * Maps a bound bool, int or string to Visible or Collapsed for one-way bindings, with an optional
 * inversion.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace v2rayN.Converters;

/// <summary>
/// Visible when the bound bool is true; pass parameter "Invert" to reverse.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-zero ints and non-empty strings count as true, and null or any other type counts as
        // false, so 0 or "" collapses.
        var state = value switch
        {
            bool b => b,
            int i => i != 0,
            string s => s.Length > 0,
            _ => false
        };

        // The match ignores case, so "invert" also reverses.
        if (string.Equals(parameter?.ToString(), "Invert", StringComparison.OrdinalIgnoreCase))
        {
            state = !state;
        }

        return state ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
