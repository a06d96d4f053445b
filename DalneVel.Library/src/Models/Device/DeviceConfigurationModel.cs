using System.Xml.Serialization;

namespace DalneVel.Library.Models.Device;

/// <summary>
/// The DeviceDetail part of a model file (same root element as DeviceRootModel).
/// </summary>
[XmlRoot("Device")]
public class DeviceConfigurationModel
{
    [XmlElement("DeviceDetail")]
    public DeviceDetailModel DeviceDetail { get; set; }
}
