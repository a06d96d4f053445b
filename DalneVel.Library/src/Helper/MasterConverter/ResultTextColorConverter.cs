using System.Globalization;

namespace DalneVel.Library.Helper.MasterConverter;

/// <summary>
/// Text colour of a result: "PASS" green, "FAIL" red, anything else dark grey.
/// </summary>
public class ResultTextColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (value as string)?.Trim().ToUpperInvariant() switch
        {
            "PASS" => Color.FromArgb("#1D5F45"),
            "FAIL" => Color.FromArgb("#B42318"),
            _ => Color.FromArgb("#404040")
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
