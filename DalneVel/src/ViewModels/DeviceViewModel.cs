/*
 * Fills a grouped device list from the device service, lets each group be expanded or collapsed,
 * and reacts to a picked model by loading its XML definition from the app's Resources/Pdb folder.
 * The picked model's name and database name go into the shared SelectedDeviceContext first. If the
 * file parses, a "Device Home" window hosting the side panel navigation opens, and it closes every
 * other window once it has a handler. A missing file or failed parse clears IsLoading, shows an
 * alert and stops.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Context;
using DalneVel.Library.Enum;
using DalneVel.Library.Helper;
using DalneVel.Library.Models;
using DalneVel.Library.Models.Device;
using DalneVel.Library.Service.Device;
using DalneVel.Platforms.Windows;
using DalneVel.Views;
using DalneVel.Views.CommonNavigation;
using Serilog;
using System.Collections.ObjectModel;

namespace DalneVel.ViewModels
{
    public partial class DeviceViewModel : ObservableObject
    {
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Leaves _deviceService unset; LoadDevicesAsync needs an instance built with the
        /// service-taking constructor.
        /// </summary>
        public DeviceViewModel() { }
        public DeviceViewModel(IDeviceService deviceService)
        {
            _deviceService = deviceService;
        }
        [ObservableProperty]
        private ObservableCollection<DeviceListModel> _deviceList = new();

        [ObservableProperty]
        private bool isLoading;

        
        /// <summary>
        /// Has no await, so it completes synchronously. A null or empty result returns false and
        /// leaves the current DeviceList untouched.
        /// </summary>
        public async Task<bool> LoadDevicesAsync()
        {
            var models = _deviceService.GetDeviceList();
            if (models == null || models.Count == 0)
                return false;

            // Assigning through the generated DeviceList property raises a change notification, so
            // bound views pick up the new collection.
            DeviceList = new ObservableCollection<DeviceListModel>(models);
            return true;
        }


        [RelayCommand] // <-- Generates ToggleGroupExpandCommand
        private void ToggleGroupExpand(DeviceListModel group)
        {
            // A null group is ignored; otherwise the group's expanded state is flipped.
            if (group != null)
                group.IsExpanded = !group.IsExpanded;
        }
        [RelayCommand] // <-- Generates ModelSelectedCommand
        private async Task ModelSelected(DeviceModel model)
        {
            // A null model or a blank model name does nothing, and no overlay is shown.
            if (model != null && !string.IsNullOrWhiteSpace(model.ModelName))
            {
                // set overlay
                this.IsLoading = true;
                // small delay so UI can render loader before heavy load
                await Task.Delay(500);

                // Set shared context
                SelectedDeviceContext.SelectedDeveiceModelName = model.ModelName;
                // The context is written before the file is checked, so it stays set even when
                // loading fails below.
                SelectedDeviceContext.SelectedDeviceDbName = model.DbName;

                // Paths
                string fileName = model.DbName + ".xml";
                // For a DbName of "Abc" this resolves to BaseDirectory/Resources/Pdb/Abc.xml.
                string filePath = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb", fileName);


                if (!File.Exists(filePath))
                {
                    this.IsLoading = false;


                        // The window whose page is DevicePage is closed before the alert, so the
                        // alert is shown on MainPage instead.
                        var window = Application.Current.Windows
                        .FirstOrDefault(w => w.Page is DevicePage);

                    if (window != null)
                        Application.Current.CloseWindow(window);

                    Log.Error("Source XML file not found at: " + filePath);

                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        
                    if (Application.Current?.MainPage != null)
                        {
                            await Application.Current.MainPage.DisplayAlert(
                                "Missing File",
                                $"Could not find file:\n'{filePath}'",
                                "OK");
                        }
                    });
                    return;
                }

                // Parse XML
                DeviceRootModel? root = null;
                string? error = null;

                try
                {
                    // An error reported by the helper and an exception message both end up in
                    // error, and root stays null in either case.
                    root = XmlHelper.DeserializeXmlFile<DeviceRootModel>(filePath, out error);
                }
                catch (Exception ex)
                {
                    error = "Unexpected error while reading XML: " + ex.Message;
                }

                if (root == null)
                {
                    this.IsLoading = false;
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        var window = Application.Current.Windows
                        .FirstOrDefault(w => w.Page is DevicePage);

                        // If the window's page is a NavigationPage, the alert goes on its current
                        // page; otherwise it goes on the window's own page. With no matching
                        // window, no alert is shown.
                        NavigationPage? nav = window?.Page as NavigationPage;

                        var page = nav?.CurrentPage;

                        
                        page ??= window?.Page;

                        if (page != null)
                        {

                            await page?.DisplayAlert(
                                "Invalid XML",
                                error ?? "Could not load XML file.",
                                "OK");
                        }
                    });
                    return;
                }

                var sideNav = MauiProgram.ServiceProvider.GetRequiredService<SidePanelNavigation>();

                var homeWindow = new Window(new NavigationPage(sideNav))
                {
                    Title = "Device Home"
                };

                // HandlerChanged also fires when the handler is removed, hence the null check;
                // other windows are closed only after the new window has a native handler.
                homeWindow.HandlerChanged += (s, e) =>
                {
                    if (homeWindow.Handler == null)
                        return;
                    WindowHelper.ConfigureWindowByType(homeWindow, isResizable: true);
                    // ToList takes a snapshot because CloseWindow changes Windows while the loop
                    // runs.
                    foreach (var w in Application.Current.Windows
                                 .Where(w => w != homeWindow)
                                 .ToList())
                    {
                        Application.Current.CloseWindow(w);
                    }

                };
                Application.Current.OpenWindow(homeWindow);

                // Cleared right after OpenWindow, possibly before the HandlerChanged callback has
                // run.
                this.IsLoading = false;

                SelectedDeviceContext.CurrentMainWindow = homeWindow;
            }

            
        }
    }
}
