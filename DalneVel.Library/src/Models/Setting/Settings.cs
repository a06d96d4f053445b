/*
 * The Settings section of a model file: the setting categories plus any number of ResetCounters
 * groups.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Setting;

public class Settings
{
    [XmlElement("SettingCategory")]
    public List<SettingCategory> SettingCategories { get; set; } = new();

    [XmlElement("ResetCounters")]
    public List<ResetCounterContainerModel> ResetCounters { get; set; } = new();
}
