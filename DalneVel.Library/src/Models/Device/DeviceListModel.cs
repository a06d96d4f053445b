using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.Library.Models.Device;

/// <summary>
/// One group of the device list, as shown (expandable) in the offline device list.
/// </summary>
public partial class DeviceListModel : ObservableObject
{
    public string GroupName { get; }

    public List<DeviceModel> Devices { get; }

    [ObservableProperty]
    private bool isExpanded;

    public DeviceListModel(string groupName, List<DeviceModel> devices)
    {
        GroupName = groupName;
        Devices = devices;
    }
}
