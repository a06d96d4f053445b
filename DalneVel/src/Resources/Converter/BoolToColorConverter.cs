/*
 * Turns a bool binding value into a background: true gives the color parsed from the hex string,
 * false gives transparent, for one-way bindings.
 */
using System.Globalization;

namespace DalneVel.Resources.Converter;

public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (bool)value ? Color.FromArgb("#FFECEC") : Colors.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
