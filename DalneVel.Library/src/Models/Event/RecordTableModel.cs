/*
 * One RecordsTable Row: a key with the value and category that DV and DC columns show.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Event;

public class RecordTableModel
{
    [XmlAttribute]
    public string DataKey { get; set; }

    [XmlAttribute]
    public string DataValue { get; set; }

    [XmlAttribute]
    public string DataCategory { get; set; }
}
