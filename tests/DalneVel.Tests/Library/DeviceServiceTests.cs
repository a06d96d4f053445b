/*
 * Checks the two reads of DeviceService. The device list must come back grouped and collapsed, in
 * the order shown, with both feeder entries sharing one database name. A device's detail comes
 * from its model file. When that file is missing, the detail keeps the model name taken from the
 * file name and shows "-" for firmware.
 */
using DalneVel.Library.Service.Device;
using Xunit;

namespace DalneVel.Tests.Library;

public class DeviceServiceTests
{
    [Fact]
    public void DeviceListIsGroupedFromDbXml()
    {
        var groups = new DeviceService().GetDeviceList();

        Assert.NotNull(groups);
        Assert.Equal(new[] { "Feeder Protection", "Motor Protection" }, groups.Select(g => g.GroupName));
        var feeder = groups.Single(g => g.GroupName == "Feeder Protection");
        Assert.Equal(new[] { "DVR-9000-SAMPLE", "DVR-9000 Lite" }, feeder.Devices.Select(d => d.ModelName));
        Assert.All(feeder.Devices, d => Assert.Equal("DVR-9000-SAMPLE", d.DbName));
        Assert.False(feeder.IsExpanded);
    }

    [Fact]
    public void DeviceDetailComesFromTheModelFileOrDefaults()
    {
        var service = new DeviceService();

        var detail = service.GetDeviceDetail("DVR-9000-SAMPLE.xml");
        Assert.Equal("DVR-9000-SAMPLE", detail.ModelName);
        Assert.Equal("1.0", detail.FirmwareVersion);
        Assert.Equal(new DateTime(2024, 3, 5), detail.InstallationDate);

        var missing = service.GetDeviceDetail("DVM-5000-MOTOR0.xml");
        Assert.Equal("DVM-5000-MOTOR0", missing.ModelName);
        Assert.Equal("-", missing.FirmwareVersion);
    }
}
