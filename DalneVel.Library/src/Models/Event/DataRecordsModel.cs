/*
 * The DataRecords section of a model file, with one RecordNode per record store.
 */
using System.Xml.Serialization;

namespace DalneVel.Library.Models.Event;

public class DataRecordsModel
{
    [XmlElement("RecordNode")]
    public List<RecordNodeModel> RecordsNodes { get; set; } = new();
}
