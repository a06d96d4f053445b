using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.Library.Models.Setting;

/// <summary>
/// One setting register. Shown value = raw * Factor / Division + Offset; ShowList is either a
/// '#'-separated label list (indexed from 0) or the name of a lookup "...Table" element.
/// IsExit = 1 means raw == MaxValue shows "Off".
/// </summary>
public partial class SettingParameter : ObservableObject
{
    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public string Heading { get; set; }

    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public int DataBytes { get; set; } = 2;

    [XmlAttribute]
    public int MinValue { get; set; }

    [XmlAttribute]
    public int MaxValue { get; set; }

    [XmlAttribute]
    public double Factor { get; set; } = 1;

    [XmlAttribute]
    public double Division { get; set; } = 1;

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
    private string? selectedValue;

    [XmlIgnore]
    public string? OriginalValue { get; set; }
}
