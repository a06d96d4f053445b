/*
 * One saved setting in a settings file: its register address, its name and its value kept as text.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Setting;

public class ParamterValueModel
{
    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public string Value { get; set; }
}
