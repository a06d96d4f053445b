/*
 * Contract for listing the known device models and reading one model's details.
 */
using DalneVel.Library.Models.Device;

namespace DalneVel.Library.Service.Device;

public interface IDeviceService
{
    List<DeviceListModel>? GetDeviceList();

    DeviceDetailModel? GetDeviceDetail(string modelName);
}
