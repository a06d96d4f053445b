/*
 * Maps a bool to Bold for true and None for false; converting back always yields None, so two-way
 * bindings never push true back.
 */
using System.Globalization;

namespace DalneVel.Resources.Converter;

public class BoolToFontAttributesConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (bool)value ? FontAttributes.Bold : FontAttributes.None;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return FontAttributes.None;
    }
}
