using System.Xml.Serialization;

namespace DalneVel.Library.Models.Event;

/// <summary>
/// A record store ("Events Records" or "Fault Records"): record n (1-based) is read with function
/// 0x04 from StartAddress + (n - 1) * DataPacketCount; the record number is written to CounterRegAddress.
/// </summary>
public class RecordNodeModel
{
    [XmlAttribute]
    public string NodeName { get; set; }

    [XmlAttribute]
    public int RecordsCount { get; set; }

    [XmlAttribute]
    public int StartAddress { get; set; }

    [XmlAttribute]
    public int DataPacketCount { get; set; }

    [XmlAttribute]
    public int CounterRegAddress { get; set; }

    [XmlArray("Columns"), XmlArrayItem("Column")]
    public List<RecordColumnsModel> RecordsColumns { get; set; } = new();

    [XmlElement("Parameter")]
    public List<RecordParamModel> Parameters { get; set; } = new();

    [XmlArray("RecordsTable"), XmlArrayItem("Row")]
    public List<RecordTableModel> RecordsTable { get; set; } = new();
}
