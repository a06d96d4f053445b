using System.Xml.Serialization;

namespace DalneVel.Library.Models.Matrix;

/// <summary>
/// A matrix ("DO Matrix" or "DI Matrix"): MatrixCount columns, one register per row.
/// </summary>
public class MatrixNodeModel
{
    [XmlAttribute]
    public string NodeName { get; set; }

    [XmlAttribute]
    public string MatrixCount { get; set; }

    [XmlElement("Parameter")]
    public List<MatrixParmModel> Parameters { get; set; } = new();
}
