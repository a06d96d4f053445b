/*
 * Descriptive details of a device model, read from the DeviceDetail element through
 * DeviceConfigurationModel.
 */
namespace DalneVel.Library.Models.Device;

public class DeviceDetailModel
{
    public string ModelName { get; set; }

    public string FirmwareVersion { get; set; }

    /// <summary>
    /// The dates are nullable, so the element can be left out of the XML.
    /// </summary>
    public DateTime? FirmwareVersionDate { get; set; }

    public string HardwareVersion { get; set; }

    public DateTime? HardwareVersionDate { get; set; }

    public DateTime? ManufacturingDate { get; set; }

    public DateTime? InstallationDate { get; set; }

    public string ImageUrl { get; set; }
}
