using CommunityToolkit.Mvvm.Messaging;
using DalneVel.Library.Context;
using DalneVel.Messages;

namespace DalneVel.Helper;

/// <summary>
/// Records the device's connection state and tells the connection status views.
/// </summary>
public static class DeviceStatusNotifier
{
    public static void SetConnected() => SetStatus(true);

    public static void SetDisconnected() => SetStatus(false);

    private static void SetStatus(bool isConnected)
    {
        SelectedDeviceContext.IsDeviceAvailable = isConnected;
        MainThread.BeginInvokeOnMainThread(() =>
            WeakReferenceMessenger.Default.Send(new DeviceConnectionChangedMessage(isConnected)));
    }
}
