using CommunityToolkit.Maui.Views;
using DalneVel.ViewModels;

namespace DalneVel.Views;

/// <summary>
/// The quick connect page: the device available choice, the site name, and Proceed, which opens
/// the communication port popup or the device list window.
/// </summary>
public partial class MainPage : ContentPage
{
    public MainPage(QuickConnectViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        viewModel.RequestOpenCommPortPopup -= OnRequestOpenCommPortPopup;
        viewModel.RequestOpenCommPortPopup += OnRequestOpenCommPortPopup;
        viewModel.RequestOpenDeviceListPopup -= OnRequestOpenDeviceListPopup;
        viewModel.RequestOpenDeviceListPopup += OnRequestOpenDeviceListPopup;
    }

    public void ShowModalOverlay() => ModalOverlay.IsVisible = true;

    public void HideModalOverlay() => ModalOverlay.IsVisible = false;

    /// <summary>
    /// The view model is a singleton shared by every MainPage made, so only the page in an open
    /// window answers its requests.
    /// </summary>
    private bool IsOnScreen => Window != null && Application.Current.Windows.Contains(Window);

    private async void OnRequestOpenCommPortPopup()
    {
        if (!IsOnScreen)
            return;

        var popup = MauiProgram.ServiceProvider.GetRequiredService<CommunicationPortPopup>();
        ShowModalOverlay();
        try
        {
            await this.ShowPopupAsync(popup);
        }
        finally
        {
            HideModalOverlay();
        }
    }

    private void OnRequestOpenDeviceListPopup()
    {
        if (!IsOnScreen)
            return;

        var devicePage = MauiProgram.ServiceProvider.GetRequiredService<DevicePage>();
        Application.Current.OpenWindow(new Window(devicePage) { Title = "Device List" });
    }
}
