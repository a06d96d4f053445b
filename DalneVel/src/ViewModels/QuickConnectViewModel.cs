/*
 * Holds the quick-connect screen's state. The user marks a device as present or absent, and the
 * view opens one of two popups by handling this class's events. Each choice is copied to
 * SelectedDeviceContext and broadcast as a DeviceConnectionChangedMessage. Proceed stays disabled
 * until a choice exists, and it stores the site name before branching.
 */
namespace DalneVel.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalneVel.Library.Context;
using DalneVel.Messages;
using Microsoft.Maui.Controls.PlatformConfiguration;

public partial class QuickConnectViewModel : ObservableObject {
    public event Action? RequestOpenCommPortPopup;
    public event Action? RequestOpenDeviceListPopup;

    /// <summary>
    /// Null means no choice yet, and each change re-evaluates whether ProceedCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProceedCommand))]
    private bool? isDeviceAvailable;

    private string siteName;
    public string SiteName {
        get => siteName;
        set {
            // Null or whitespace-only input is stored as empty, and other input is trimmed, so "
            // A1 " becomes "A1".
            siteName = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            OnPropertyChanged(nameof(SiteName));
        }
    }

    [ObservableProperty]
    private bool isLoading;


    [RelayCommand]
    private void ToggleDeviceAvailable() {
        IsDeviceAvailable = true;
        SelectedDeviceContext.IsDeviceAvailable = true;
        WeakReferenceMessenger.Default.Send(new DeviceConnectionChangedMessage(true));
    }

    [RelayCommand]
    private void ToggleDeviceNotAvailable() {
        IsDeviceAvailable = false;
        SelectedDeviceContext.IsDeviceAvailable = false;
        WeakReferenceMessenger.Default.Send(new DeviceConnectionChangedMessage(false));
    }

    [RelayCommand]
    private void Cancel() {
        Application.Current.Quit();
    }

    [RelayCommand(CanExecute = nameof(CanProceed))]
    private async Task ProceedAsync() {
        SelectedDeviceContext.SiteName = SiteName;

        if (IsDeviceAvailable == true) {
            RequestOpenCommPortPopup?.Invoke();
        }
        else if (IsDeviceAvailable == false) {
            IsLoading = true;
            // The loading flag stays set for half a second before the device list is requested.
            await Task.Delay(500);
            IsLoading = false;
            RequestOpenDeviceListPopup?.Invoke();
        }
    }

    private bool CanProceed() => IsDeviceAvailable.HasValue;
}
