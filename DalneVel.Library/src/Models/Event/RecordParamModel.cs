using System.Xml.Serialization;

namespace DalneVel.Library.Models.Event;

/// <summary>
/// One value of a record; Address is absolute for record 1. Value = (raw + Offset) * Factor / Divison.
/// </summary>
public class RecordParamModel
{
    [XmlAttribute]
    public int ParmIndex { get; set; }

    [XmlAttribute]
    public string ParameterName { get; set; }

    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public int DataBytes { get; set; } = 2;

    [XmlAttribute]
    public double Factor { get; set; } = 1;

    [XmlAttribute]
    public double Divison { get; set; } = 1;

    [XmlAttribute]
    public int Offset { get; set; }

    [XmlAttribute]
    public int MinValue { get; set; }

    [XmlAttribute]
    public string ShowList { get; set; }

    [XmlAttribute]
    public int IsExit { get; set; }

    [XmlAttribute]
    public bool IsVisible { get; set; } = true;
}
