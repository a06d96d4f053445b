using System.Globalization;

namespace DalneVel.Library.Helper;

/// <summary>
/// True when a 1-based matrix column index is within the column count given as parameter
/// (no parameter: always true).
/// </summary>
public class MatrixVisibleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int index && int.TryParse(parameter?.ToString(), out var count))
            return index <= count;
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
