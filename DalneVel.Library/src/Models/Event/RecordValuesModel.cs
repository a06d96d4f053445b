namespace DalneVel.Library.Models.Event;

/// <summary>
/// A record read from the device: values by parameter name ("name" and "name_display").
/// </summary>
public abstract class RecordValuesModel
{
    private readonly Dictionary<string, object> _values = new();

    public void SetValue(string key, object value) => _values[key] = value;

    /// <summary>
    /// The stored value, or the record's own property of that name (e.g. "EventNumber").
    /// </summary>
    public object? GetValue(string key)
    {
        if (_values.TryGetValue(key, out var value))
            return value;
        return GetType().GetProperty(key)?.GetValue(this);
    }

    public int? GetIntValue(string key)
    {
        return GetValue(key) switch
        {
            string s => int.TryParse(s, out var i) ? i : null,
            IConvertible c => Convert.ToInt32(c),
            _ => null
        };
    }

    public string GetDisplayValue(string key)
    {
        return (GetValue(key + "_display") ?? GetValue(key))?.ToString();
    }

    public static string FormatValue(DateTime value) => value.ToString("dd/MM/yyyy HH:mm:ss");
}
