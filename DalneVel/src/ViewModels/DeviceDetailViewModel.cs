using CommunityToolkit.Mvvm.ComponentModel;
using DalneVel.Library.Models.Device;

namespace DalneVel.ViewModels;

/// <summary>
/// The device shown on Device Home (HomeView) and the site it is installed at.
/// </summary>
public partial class DeviceDetailViewModel : ObservableObject
{
    [ObservableProperty]
    private DeviceDetailModel device;

    [ObservableProperty]
    private string siteName;
}
