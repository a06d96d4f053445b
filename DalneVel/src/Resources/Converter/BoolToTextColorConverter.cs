/*
 * Maps a bool to red text for true and black for false; converting back always returns false
 * whatever the color.
 */
using System.Globalization;

namespace DalneVel.Resources.Converter;

public class BoolToTextColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (bool)value ? Colors.Red : Colors.Black;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return false;
    }
}
