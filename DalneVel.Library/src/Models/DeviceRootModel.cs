using System.Xml.Serialization;
using DalneVel.Library.Models.Event;
using DalneVel.Library.Models.Matrix;
using DalneVel.Library.Models.Meter;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Models.Trip;

namespace DalneVel.Library.Models;

/// <summary>
/// Root of a relay model file Resources/Pdb/&lt;model name&gt;.xml. Lookup tables are plain elements
/// whose names end with "Table" and carry Data/Display attributes (read by DeviceModelDetailService).
/// </summary>
[XmlRoot("Device")]
public class DeviceRootModel
{
    [XmlElement("Settings")]
    public Settings Settings { get; set; }

    [XmlElement("Matrix")]
    public MatrixModel MatrixModel { get; set; }

    [XmlElement("Metering")]
    public MeteringModel MeteringModel { get; set; }

    [XmlElement("DataRecords")]
    public DataRecordsModel DataRecordsModel { get; set; }

    [XmlElement("TripTest")]
    public TripModel TripTest { get; set; }

    [XmlElement("Trip")]
    public TripModel Trip { get; set; }

    [XmlElement("Calibration")]
    public TripModel CalibrationModel { get; set; }

    [XmlElement("calibPhaseTable")]
    public List<calibPhaseTableModel> CalibPhaseTables { get; set; } = new();
}
