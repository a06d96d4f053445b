using System.Globalization;

namespace DalneVel.Library.Helper.SettingConvetre;

/// <summary>
/// Shows a setting's unit as "Unit : A"; no unit gives an empty text.
/// </summary>
public class UnitFormatterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var unit = value as string;
        return string.IsNullOrWhiteSpace(unit) ? string.Empty : $"Unit : {unit.Trim()}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
