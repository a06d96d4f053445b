using System.Globalization;

namespace DalneVel.Library.Helper.MasterConverter;

/// <summary>
/// Background of a result: "PASS" light green, "FAIL" light red, anything else transparent.
/// </summary>
public class ResultBackgroundColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (value as string)?.Trim().ToUpperInvariant() switch
        {
            "PASS" => Color.FromArgb("#E5F6F0"),
            "FAIL" => Color.FromArgb("#FFECEC"),
            _ => Colors.Transparent
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
