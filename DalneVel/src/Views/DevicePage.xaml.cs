using DalneVel.ViewModels;

namespace DalneVel.Views;

/// <summary>
/// The offline device list: groups that expand and collapse, with their models under them.
/// </summary>
public partial class DevicePage : ContentPage
{
    private readonly DeviceViewModel _viewModel;

    public DevicePage(DeviceViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.LoadDevicesAsync();
    }
}
