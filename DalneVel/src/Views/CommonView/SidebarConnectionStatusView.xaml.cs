/*
 * Shows the selected device's connection state in the sidebar, seeding the nullable IsConnected
 * property from SelectedDeviceContext and then updating it from each
 * DeviceConnectionChangedMessage.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using DalneVel.Library.Context;
using DalneVel.Messages;
using System.Diagnostics.CodeAnalysis;

namespace DalneVel.Views.CommonView;

public partial class SidebarConnectionStatusView : ContentView
{
    /// <summary>
    /// The default is read once, when the type initializes.
    /// </summary>
    public static readonly BindableProperty IsConnectedProperty =
        BindableProperty.Create(nameof(IsConnected), typeof(bool?), typeof(SidebarConnectionStatusView), SelectedDeviceContext.IsDeviceAvailable);

    public bool? IsConnected
    {
        get => (bool?)GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }

    public SidebarConnectionStatusView()
    {
        InitializeComponent();
        // Lets the view's XAML bind directly to IsConnected.
        BindingContext = this;
        WeakReferenceMessenger.Default.Register<DeviceConnectionChangedMessage>(this, (r, msg) => IsConnected = msg.Value);
        // Re-reads availability because the static default may be stale.
        IsConnected = SelectedDeviceContext.IsDeviceAvailable;
    }
}
