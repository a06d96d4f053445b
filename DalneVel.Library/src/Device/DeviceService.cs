/*
 * Loads device data from XML under Resources/Pdb in the app base folder: db.xml becomes a grouped
 * device list, and a per-model file gives one device's details, replaced by placeholder values
 * when it yields nothing.
 */
using DalneVel.Library.Helper;
using DalneVel.Library.Models.Device;
using Serilog;

namespace DalneVel.Library.Service.Device;

public class DeviceService : IDeviceService
{
    private readonly string _xmlPath;
    public DeviceService()
    {
        // Resolve db.xml relative to app base (works for WinUI, WPF, or MAUI where resources are copied to build output)
        _xmlPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb", "db.xml");
    }
    
    /// <summary>
    /// Null only when db.xml is missing; a null deserialization gives an empty list. Groups keep
    /// first-appearance order: A(g1), B(g2), C(g1) gives [g1: A, C] and [g2: B].
    /// </summary>
    public List<DeviceListModel>? GetDeviceList()
    {
        if (!File.Exists(_xmlPath))
        {
            Log.Error("Device XML file not found at path: " + _xmlPath);
            return null;
        }

        var xmlData = _xmlPath.DeserializeXmlFile<DeviceGroupModel>();

        var devices = xmlData?.Devices ?? [];

        var grouped = devices
            .GroupBy(d => d.GroupName)
            .Select(g => new DeviceListModel(
                g.Key,
                [.. g]
            ))
            .ToList();

        return grouped;
    }

    public DeviceDetailModel? GetDeviceDetail(string modelName)
    {
        var deviceFilePath = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb", modelName);
        var deviceData = deviceFilePath.DeserializeXmlFile<DeviceConfigurationModel>();
        return deviceData?.DeviceDetail ?? DefaulDeviceData(modelName);
    }

    /// <summary>
    /// Used when the file or its DeviceDetail deserializes to null; ModelName drops the extension,
    /// so "X100.xml" shows as "X100".
    /// </summary>
    private DeviceDetailModel DefaulDeviceData(string modelName)
    {
        return new DeviceDetailModel
        {
            ModelName = Path.GetFileNameWithoutExtension(modelName),
            FirmwareVersion = "-",
            FirmwareVersionDate = null,
            HardwareVersion = "-",
            HardwareVersionDate = null,
            ManufacturingDate = null,
            InstallationDate = null,
            ImageUrl = "device.png"
        };
    }
}
