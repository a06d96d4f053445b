using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.Library.Models.Trip;

/// <summary>
/// One trip/calibration row. Address "0" marks a row with no device register (measurements,
/// results, limits); Value is the raw value, scaled by Factor / Divison + Offset for display.
/// </summary>
public partial class TripParamModel : ObservableObject
{
    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public string Heading { get; set; }

    [XmlAttribute]
    public string Address { get; set; } = "0";

    [XmlAttribute]
    public string Value { get; set; }

    [XmlAttribute]
    public string Factor { get; set; } = "1";

    [XmlAttribute]
    public string Divison { get; set; } = "1";

    [XmlAttribute]
    public string Offset { get; set; } = "0";

    [XmlAttribute]
    public string Unit { get; set; }

    [XmlAttribute]
    public string ShowList { get; set; }

    [XmlAttribute]
    public int IsExit { get; set; }

    [XmlAttribute]
    public bool IsVisible { get; set; } = true;

    [ObservableProperty]
    [property: XmlIgnore]
    private string displayValue;

    [ObservableProperty]
    [property: XmlIgnore]
    private bool isEditable;

    [ObservableProperty]
    [property: XmlIgnore]
    private string userValue;

    public event EventHandler UserValueChanged;

    partial void OnUserValueChanged(string value) => UserValueChanged?.Invoke(this, EventArgs.Empty);
}
