using System.Xml.Serialization;

namespace DalneVel.Library.Models.Device;

/// <summary>
/// Root of Resources/Pdb/db.xml: the list of known device models.
/// </summary>
[XmlRoot("DeviceList")]
public class DeviceGroupModel
{
    [XmlElement("Device")]
    public List<DeviceModel> Devices { get; set; } = new();
}
