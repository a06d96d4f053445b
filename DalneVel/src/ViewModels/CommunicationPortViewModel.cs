using System.Collections.ObjectModel;
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Views;

namespace DalneVel.ViewModels;

/// <summary>
/// The communication port popup: the serial ports of this machine, the chosen one, and Connect,
/// which opens the loader window for that port in place of the quick connect window.
/// </summary>
public partial class CommunicationPortViewModel : ObservableObject
{
    /// <summary>
    /// Raised when Connect is pressed with no port chosen.
    /// </summary>
    public event Action? RequestAlert;

    [ObservableProperty]
    private ObservableCollection<string> portList = new(SerialPort.GetPortNames());

    [ObservableProperty]
    private string selectedPort;

    [ObservableProperty]
    private bool isDropdownVisible;

    [RelayCommand]
    private void ConnectToPort()
    {
        if (string.IsNullOrEmpty(SelectedPort))
        {
            RequestAlert?.Invoke();
            return;
        }

        var loaderWindow = new Window(new LoaderPage(SelectedPort));
        Application.Current.OpenWindow(loaderWindow);
        foreach (var window in Application.Current.Windows.Where(w => w != loaderWindow).ToList())
        {
            Application.Current.CloseWindow(window);
        }
    }
}
