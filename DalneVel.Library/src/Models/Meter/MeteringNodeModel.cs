/*
 * A named group of metering registers, with one MeteringParameterModel per Parameter element.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Meter;

public class MeteringNodeModel
{
    [XmlAttribute]
    public string NodeName { get; set; }

    [XmlElement("Parameter")]
    public List<MeteringParameterModel> Parameters { get; set; } = new();
}
