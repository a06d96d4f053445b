/*
 * A named settings category with one SettingNode per child element.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Setting;

public class SettingCategory
{
    [XmlAttribute]
    public string CategoryName { get; set; }

    [XmlElement("SettingNode")]
    public List<SettingNode> Node { get; set; } = new();
}
