/*
 * A fault record; GetValue("FaultNumber") reaches FaultNumber through reflection.
 */
using DalneVel.Library.Models.Event;

namespace DalneVel.Library.Models.Fault;

public class FaultRecordModel : RecordValuesModel
{
    public int FaultNumber { get; set; }
}
