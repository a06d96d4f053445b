using System.Xml.Serialization;

namespace DalneVel.Library.Models.Trip;

/// <summary>
/// One calibPhaseTable lookup entry: code (Data) and phase label (Display).
/// </summary>
public class calibPhaseTableModel
{
    [XmlAttribute]
    public string Data { get; set; }

    [XmlAttribute]
    public string Display { get; set; }
}
