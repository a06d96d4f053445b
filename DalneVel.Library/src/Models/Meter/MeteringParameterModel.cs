using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.Library.Models.Meter;

/// <summary>
/// One metering register (read with function 0x04). Shown value = (raw + Offset) * Factor / Divison;
/// ShowList is a '#' list indexed from MinValue, or a lookup "...Table" name.
/// </summary>
public partial class MeteringParameterModel : ObservableObject
{
    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public int DataBytes { get; set; } = 2;

    [XmlAttribute]
    public int MinValue { get; set; }

    [XmlAttribute]
    public double Factor { get; set; } = 1;

    [XmlAttribute]
    public double Divison { get; set; } = 1;

    [XmlAttribute]
    public double Offset { get; set; }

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
    private string value;
}
