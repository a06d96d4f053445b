using System.Xml.Serialization;

namespace DalneVel.Library.Models.Common;

/// <summary>
/// One BI matrix row in a settings file: the register and its bit mask (bit i = BI i+1).
/// </summary>
public class BiMatrixValueModel
{
    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public int Value { get; set; }
}
