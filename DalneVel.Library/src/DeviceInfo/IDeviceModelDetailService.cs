/*
 * Contract for one device model's data: loading its configuration by name, returning its settings,
 * matrix, metering, record, trip and calibration sections, and mapping lookup table codes to
 * labels.
 */
using DalneVel.Library.Models.Event;
using DalneVel.Library.Models.Matrix;
using DalneVel.Library.Models.Meter;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Models.Trip;

namespace DalneVel.Library.Service.DeviceInfo;

public interface IDeviceModelDetailService
{
    /// <summary>
    /// onError defaults to null, so callers may leave out the error callback.
    /// </summary>
    void LoadDeviceConfiguration(string modelName, Action<string> onError = null);

    MatrixModel GetMatrix();

    MeteringModel GetMetering();

    Settings GetSettings();

    DataRecordsModel GetDataRecords();

    TripModel GetTripTestRecord();

    TripModel GetTripRecord();

    TripModel GetCalibrationRecord();

    List<calibPhaseTableModel> GetCalibrationPhaseTable();

    bool IsMeteringAvailable();

    bool IsBOMatrixAvailable();

    bool IsBIMatrixAvailable();

    bool IsSettingsAvailable();

    bool IsEventAvailable();

    bool IsFaultAvailable();

    bool IsResetCountersAvailable();

    /// <summary>
    /// Gives the Display label for a Data code in the named "...Table" lookup element; the nullable
    /// return leaves room for an unknown code.
    /// </summary>
    string? ResolveLookupLabel(string tableName, int value);

    /// <summary>
    /// Works the other way from ResolveLookupLabel: it takes a label and gives its numeric code.
    /// </summary>
    int ResolveLookupValue(string tableName, string label);
}
