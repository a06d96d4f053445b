using System.Collections.ObjectModel;
using System.Xml.Serialization;
using DalneVel.Library.Json.JModel;

namespace DalneVel.Library.Models.Matrix;

/// <summary>
/// One matrix row: a register whose bit i is column i+1.
/// </summary>
public class MatrixParmModel
{
    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public int DataBytes { get; set; } = 2;

    [XmlAttribute]
    public bool IsVisible { get; set; } = true;

    [XmlIgnore]
    public ObservableCollection<BOAssignment> BoAssignments { get; set; }
}
