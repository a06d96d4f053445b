/*
 * Shows the device connection state as a nullable flag that starts from
 * SelectedDeviceContext.IsDeviceAvailable and changes whenever a DeviceConnectionChangedMessage
 * arrives through the weak messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using DalneVel.Library.Context;
using DalneVel.Messages;

namespace DalneVel.Views.CommonView;

public partial class ConnectionStatusView : ContentView
{
    public static readonly BindableProperty IsConnectedProperty =
        BindableProperty.Create(
            nameof(IsConnected),
            typeof(bool?),
            typeof(ConnectionStatusView),
            SelectedDeviceContext.IsDeviceAvailable,
            BindingMode.TwoWay
        );

    public ConnectionStatusView()
    {
        InitializeComponent();
        // The view is its own binding context, so XAML bindings read IsConnected directly.
        BindingContext = this;

        // Register for the Message
        WeakReferenceMessenger.Default.Register<DeviceConnectionChangedMessage>(
            this,
            (r, msg) =>
            {
                IsConnected = msg.Value;
            }
            );

        // Reads availability again here because the property's default value was captured only
        // once, when the type was initialised.
        IsConnected = SelectedDeviceContext.IsDeviceAvailable;
    }

    public bool? IsConnected
    {
        get => (bool?)GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }
}
