using System.Xml.Serialization;

namespace DalneVel.Library.Models.Event;

/// <summary>
/// A table column: ColDataType SN (record number), DT (date/time from the listed ParmIndex values),
/// DV/DC (RecordsTable value/category), or empty (display values of the listed ParmIndex values).
/// </summary>
public class RecordColumnsModel
{
    [XmlAttribute]
    public string ColHeader { get; set; }

    [XmlAttribute]
    public string ColDataType { get; set; }

    [XmlAttribute]
    public string ColDataParamIndex { get; set; }

    [XmlAttribute]
    public double ColWidth { get; set; } = 100;
}
