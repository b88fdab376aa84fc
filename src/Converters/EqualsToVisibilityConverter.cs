using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace v2rayN.Converters;

/// <summary>
/// Visible when the bound string equals the given parameter (page switching).
/// </summary>
public class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Ordinal comparison of string forms, so an enum value matches its exact member name; both
        // null also count as equal and show.
        return string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only; writing back is ignored.
        return Binding.DoNothing;
    }
}
