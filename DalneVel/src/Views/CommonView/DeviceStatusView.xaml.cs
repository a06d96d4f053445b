/*
 * Shows whether the selected device is online through a nullable IsOnline property, seeded from
 * SelectedDeviceContext.IsDeviceAvailable and updated by each DeviceConnectionChangedMessage from
 * the default weak messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using DalneVel.Library.Context;
using DalneVel.Messages;
using Microsoft.Maui.Controls;

namespace DalneVel.Views.CommonView;
public partial class DeviceStatusView : ContentView
{
    /// <summary>
    /// This default is read once, when the type initializes, so it can be stale for later
    /// instances.
    /// </summary>
    public static readonly BindableProperty IsOnlineProperty =
        BindableProperty.Create(
            nameof(IsOnline),
            typeof(bool?),
            typeof(DeviceStatusView),
            SelectedDeviceContext.IsDeviceAvailable);

    public bool? IsOnline
    {
        get => (bool?)GetValue(IsOnlineProperty);
        set => SetValue(IsOnlineProperty, value);
    }

    public DeviceStatusView()
    {
        InitializeComponent();

        // XAML bindings resolve against this view's own IsOnline.
        BindingContext = this;

        WeakReferenceMessenger.Default.Register<DeviceConnectionChangedMessage>(this, (r, msg) =>
        {
            IsOnline = msg.Value;
        });

        // Re-reads availability per instance, overriding the static default.
        IsOnline = SelectedDeviceContext.IsDeviceAvailable;
    }
}
