using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.Library.Models.Setting;

/// <summary>
/// One erase/reset button: writes ResetValue to Address with WriteFunctionCode.
/// Heading is "Erase Records" or "Reset Counters".
/// </summary>
public partial class ResetCounterModel : ObservableObject
{
    [XmlAttribute]
    public string Heading { get; set; }

    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public byte WriteFunctionCode { get; set; } = 0x06;

    [XmlAttribute]
    public ushort Address { get; set; }

    [XmlAttribute]
    public ushort ResetValue { get; set; }

    [ObservableProperty]
    [property: XmlIgnore]
    private bool isBusy;

    [ObservableProperty]
    [property: XmlIgnore]
    private string status;
}
