/*
 * The Matrix section of a model file, with one MatrixNode per matrix.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Matrix;

public class MatrixModel
{
    [XmlElement("MatrixNode")]
    public List<MatrixNodeModel> MatrixNodes { get; set; } = new();
}
