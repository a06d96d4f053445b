/*
 * One Device entry of Resources/Pdb/db.xml, with its three values read from XML attributes.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Device;

public class DeviceModel
{
    [XmlAttribute]
    public string GroupName { get; set; }

    [XmlAttribute]
    public string ModelName { get; set; }

    [XmlAttribute]
    public string DbName { get; set; }
}
