/*
 * Shows the home screen and binds its markup to the device detail view model passed in by the
 * caller.
 */
using System.Runtime.CompilerServices;
using DalneVel.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics.Platform;
using DalneVel.ViewModels.SettingViewModels.PopUp;

namespace DalneVel.Views
{
    public partial class HomeView : ContentView
    {
        public HomeView(DeviceDetailViewModel deviceDetailViewModel)
        {
            InitializeComponent();
            // Set after InitializeComponent, so the bindings built from the markup all resolve
            // against this view model.
            BindingContext = deviceDetailViewModel;
        }
    }
}
