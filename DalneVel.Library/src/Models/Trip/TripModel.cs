/*
 * XML layout shared by the trip test, trip and calibration sections: TripGroupRegAddress holds
 * categories, each category holds nodes, and each node holds TripParamModel rows.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Trip;

/// <summary>
/// A trip test, trip certificate or calibration section of a model file.
/// </summary>
public class TripModel
{
    [XmlElement("TripGroupRegAddress")]
    public TripGroupRegAddressModel TripGroupRegAddress { get; set; }
}

/// <summary>
/// Wrapper element between a trip section and its categories.
/// </summary>
public class TripGroupRegAddressModel
{
    [XmlElement("SettingCategory")]
    public List<TripCategoryModel> SettingCategory { get; set; } = new();
}

public class TripCategoryModel
{
    /// <summary>
    /// The category name is read from an attribute, not from a child element.
    /// </summary>
    [XmlAttribute]
    public string CategoryName { get; set; }

    [XmlElement("SettingNode")]
    public List<TripNodeModel> SettingNode { get; set; } = new();
}

public class TripNodeModel
{
    [XmlAttribute]
    public string NodeName { get; set; }

    /// <summary>
    /// Filled from the Parameter child elements of the node.
    /// </summary>
    [XmlElement("Parameter")]
    public List<TripParamModel> ParmList { get; set; } = new();
}
