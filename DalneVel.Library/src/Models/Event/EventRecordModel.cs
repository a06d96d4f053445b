/*
 * An event record; GetValue("EventNumber") reaches EventNumber through reflection.
 */
namespace DalneVel.Library.Models.Event;

public class EventRecordModel : RecordValuesModel
{
    public int EventNumber { get; set; }
}
