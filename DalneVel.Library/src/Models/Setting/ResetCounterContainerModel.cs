/*
 * One ResetCounters element of Settings, holding its Item buttons.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Setting;

public class ResetCounterContainerModel
{
    [XmlElement("Item")]
    public List<ResetCounterModel> Items { get; set; } = new();
}
