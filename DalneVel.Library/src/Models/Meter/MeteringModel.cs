/*
 * The Metering section of a model file, holding a single MeteringNode.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Meter;

public class MeteringModel
{
    [XmlElement("MeteringNode")]
    public MeteringNodeModel MeteringNode { get; set; }
}
