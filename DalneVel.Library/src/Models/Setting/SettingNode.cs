/*
 * A named node inside a category, with one SettingParameter per Parameter element.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Setting;

public class SettingNode
{
    [XmlAttribute]
    public string NodeName { get; set; }

    [XmlElement("Parameter")]
    public List<SettingParameter> Parameters { get; set; } = new();
}
