/*
 * A settings file is serialized under a SettingsFile root holding the site, the model and its
 * database name, the active group, and then the register values for the settings and for the BO
 * and BI matrices.
 */
using System.Xml.Serialization;
using DalneVel.Library.Models.Common;

namespace DalneVel.Library.Models.Setting;

/// <summary>
/// A settings file saved to disk and loaded back to a device.
/// </summary>
[XmlRoot("SettingsFile")]
public class SettingsFileHandling
{
    public string SiteName { get; set; }

    public string ModelName { get; set; }

    public string DbName { get; set; }

    public int ActiveGroup { get; set; }

    /// <summary>
    /// Setting values are kept as strings, one Param entry per register address.
    /// </summary>
    [XmlArray("ParamValueList"), XmlArrayItem("Param")]
    public List<ParamterValueModel> ParamValueList { get; set; }

    /// <summary>
    /// Each BOMatrix entry stores a whole row register as a bit mask and not as separate cells.
    /// </summary>
    [XmlArray("BOMatrixValues"), XmlArrayItem("BOMatrix")]
    public List<BoMatrixValueModel> BOMatrixValues { get; set; }

    /// <summary>
    /// The BI rows follow the same address and bit mask layout as the BO rows.
    /// </summary>
    [XmlArray("BIMatrixValues"), XmlArrayItem("BIMatrix")]
    public List<BiMatrixValueModel> BIMatrixValues { get; set; }
}
