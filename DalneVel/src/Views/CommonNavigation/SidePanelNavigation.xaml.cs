/*
 * Code-behind for the side navigation page. It handles taps on the record links, Quick Connect,
 * Print, Change Password and the Save, Retrieve and Time Interval dropdowns, and passes most of
 * the work to the SidePanelNavigationViewModel held in BindingContext. Print, save and retrieve
 * work on other view models resolved from MauiProgram.ServiceProvider, so they export or change
 * whatever data those container instances hold at the time. In print, save and retrieve, the
 * selection flags decide the target, and the first matching branch wins. Dropdown popups are
 * placed inside AbsoluteRootLayout by adding up element offsets, and long device saves run under
 * LoadingOverlay, which is always hidden and reset at the end.
 */
using CommunityToolkit.Maui.Core.Extensions;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Enum;
using DalneVel.Library.Models.Device;
using DalneVel.Library.Service.Credential;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Library.Service.FileServices;
using DalneVel.Library.Service.Update;
using DalneVel.Platforms.Windows;
using DalneVel.ViewModels;
using DalneVel.ViewModels.LoginViewModels;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.ViewModels.SettingViewModels;
using DalneVel.Views.LoginView;
using Microsoft.Extensions.DependencyInjection;
using ServiceCredentialLibrary = DalneVel.Library.Service.Credential;
using Microsoft.UI;
using Serilog;
using CommunityToolkit.Maui.Views;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using System.Threading.Tasks;

namespace DalneVel.Views.CommonNavigation;


public partial class SidePanelNavigation : ContentPage
{
    /// <summary>
    /// Only this class can assign the setter.
    /// </summary>
    public static SidePanelNavigation Instance { get; private set; }
    /// <summary>
    /// Gives other code access to the same overlay that the device save flow shows and resets.
    /// </summary>
    public LoaderView Loader => LoadingOverlay;
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This refresh runs on every appearance against the view model resolved from the
        // container. The first constructor below builds its BindingContext view model with new, so
        // for that constructor the two are different objects.
        MauiProgram.ServiceProvider.GetRequiredService<SidePanelNavigationViewModel>().LoadDeviceFeatures();
    }
    
    /// <summary>
    /// Builds a fresh view model from the device model and four container services.
    /// InitializeComponent runs first so that the named XAML elements exist before InitializeUI and
    /// the handlers use them.
    /// </summary>
    public SidePanelNavigation(DeviceDetailModel model)
    {
        InitializeComponent();
        var viewModel = new SidePanelNavigationViewModel(
            model,
          MauiProgram.ServiceProvider.GetRequiredService<IDeviceModelDetailService>(),
          MauiProgram.ServiceProvider.GetRequiredService<IDeviceService>(),
          MauiProgram.ServiceProvider.GetRequiredService<SettingsSaveService>(),
          MauiProgram.ServiceProvider.GetRequiredService<UpdateService>()
        );

       
        InitializeUI(viewModel);
    }
    
    /// <summary>
    /// Variant for callers that already hold a configured view model.
    /// </summary>
    public SidePanelNavigation(SidePanelNavigationViewModel vm)
    {
        InitializeComponent();
        InitializeUI(vm);

    }

    #region Event Record 
    /// <summary>
    /// GetValueOrDefault treats a null availability as not connected. The event page loads in both
    /// cases; when the device is unavailable, the popup only delays the load until it is dismissed.
    /// </summary>
    async void OnEventRecordTapped(object sender, EventArgs e)
    {
        CloseDropdownsIfOpen();
        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            if (!SelectedDeviceContext.IsDeviceAvailable.GetValueOrDefault())
            {
                await ShowDeviceNotConnectedPopup(vm.LoadEventPage);
            }
            else
            {
                vm.LoadEventPage();
            }
        }
    }
    /// <summary>
    /// Same flow as the event record tap, loading the fault page instead.
    /// </summary>
    async void OnFaultRecordTapped(object sender, EventArgs e)
    {
        CloseDropdownsIfOpen();
        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            if (!SelectedDeviceContext.IsDeviceAvailable.GetValueOrDefault())
            {
                await ShowDeviceNotConnectedPopup(vm.LoadFaultPage);
            }
            else
            {
                vm.LoadFaultPage();
            }
        }
    }

    /// <summary>
    /// Unlike the event and fault taps, this skips the device availability check and awaits the
    /// asynchronous page load.
    /// </summary>
    async void OnMeteringTapped(object sender, EventArgs e)
    {
        CloseDropdownsIfOpen();

        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            await vm.LoadMeteringPageAsync();
        }
    }


    /// <summary>
    /// Nothing is awaited here; the erase page loads synchronously.
    /// </summary>
    async void OnEraseTapped(object sender, EventArgs e)
    {
        CloseDropdownsIfOpen();

        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            vm.LoadErasePage();
        }

    }
    #endregion  


    #region Quick Connect
    // Handle New Click to open the Quick Connect Window
    void OnQuickConnectTapped(object sender, EventArgs e)
    {
        // Clears the selected port and raises ResetData before the feature reload below, so that
        // the reload sees the cleared state.
        SelectedDeviceContext.SelectedPort = string.Empty;
        SelectedDeviceContext.ResetData = true;
        MauiProgram.ServiceProvider.GetRequiredService<SidePanelNavigationViewModel>().LoadDeviceFeatures();
        {

            // Quick Connect opens in a new window that hosts MainPage, and this page's window is
            // replaced rather than navigated.
            var viewModel = new QuickConnectViewModel();
            var mainPage = new MainPage(viewModel);

            var window = new Window(mainPage);

            // Set the window size when the page has appeared
            mainPage.Appearing += (_, __) =>
            {
       
                 // Inside Appearing, mainPage.Window refers to the new window, so it can be
                 // configured here, and only then is the current window closed.
                 mainPage.Window.ConfigureWindowByType(null);
                 Microsoft.Maui.Controls.Application.Current.CloseWindow(this.Window);
            };
               
                 
            

            // Opening the window raises Appearing, so the old window closes only after the new one
            // is showing.
            Microsoft.Maui.Controls.Application.Current.OpenWindow(window);

        }
    }
    #endregion
   
    #region Print


    /// <summary>
    /// The flags are tested in a fixed order: trip certificate, calibration, time/trip test,
    /// setting, fault, event, BO, then BI. Only the first flag that is set produces a report, and
    /// nothing is exported when none is set.
    /// </summary>
    async void OnPrintClicked(object sender, EventArgs args)
    {
        if (this.BindingContext is SidePanelNavigationViewModel vm)
        {
            if (vm.IsTripCertificateSelected)
            {
                var tripCertificateVM = MauiProgram.ServiceProvider.GetRequiredService<ViewModels.TripCertificateViewModel.TripCertificateViewModels>();
                await PdfExportExtension.ExportToPdf(tripCertificateVM.TripGroups, "Trip Test Report");
            }
            else if (vm.IsCalibrationCertificateSelected)
            {
                var calibrationVM = MauiProgram.ServiceProvider.GetRequiredService<CalibraionViewModel>();
                await PdfExportExtension.ExportToPdf(calibrationVM.TripGroups, "Calibration Report");
            }
            else if (vm.IsTestTimeTripSelected)
            {
                // Report test for Testing Time/Trip
                var tripVM = MauiProgram.ServiceProvider.GetRequiredService<TripViewModel>();
                await PdfExportExtension.ExportToPdf(tripVM.TripGroups, "Trip Report");
            }
            else if (vm.IsSettingSelected)
            {
                var allSettingRecords = vm.SettingCategories
                    .SelectMany(cat => cat.Nodes).ToObservableCollection();


                // The settings report covers only the currently selected node.
                await PdfExportExtension.ExportSettingsNodeToPdf(vm.SelectedNode, "Settings Report");


            }
            else if (vm.IsFaultSelected)
            {
                var faultVM = MauiProgram.ServiceProvider.GetRequiredService<FaultRecordsViewModel>();
                await PdfExportExtension.ExportFaultRecordsToPdf(faultVM, "Fault Records Report");
            }
            else if (vm.IsEventSelected)
            {
                var eventVM = MauiProgram.ServiceProvider.GetRequiredService<ViewModels.EventRecordViewModel.EventRecordsViewModel>();
                await PdfExportExtension.ExportEventRecordsToPdf(eventVM, "Event Records Report");
            }
            else if (vm.IsBOSelected)
            {
                var matrixVM = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>();
                await PdfExportExtension.ExportMatrixToPdf(matrixVM, "BO Matrix Report");

            }
            else if (vm.IsBISelected)
            {
                var biMatrixVM = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>();
                await PdfExportExtension.ExportBIMatrixToPdf(biMatrixVM, "BI Matrix Report");
            }
        }
    }

    #endregion
    
    /// <summary>
    /// Closes any open dropdown before running the view model's arrow command with a null
    /// parameter.
    /// </summary>
    void OnArrowDownClicked(object sender, EventArgs e)
    {
        CloseDropdownsIfOpen();
        if (BindingContext is SidePanelNavigationViewModel vm )
        {
            vm.ArrowDownClickedCommand.Execute(null);
        }
    }

    void OnNodeArrowDownClicked(object sender, EventArgs e)
    {
        // The category comes from the CommandParameter of the image's first gesture recognizer. If
        // the sender is not an Image, or that recognizer or parameter does not match, the tap does
        // nothing.
        if (sender is Image img &&
            img.GestureRecognizers.FirstOrDefault() is TapGestureRecognizer tgr &&
            tgr.CommandParameter is SettingCategoryViewModel category)
        {
            // Plain toggle: a collapsed category (false) becomes expanded (true), and the reverse.
            category.IsExpanded = !category.IsExpanded;
        }
    }

    #region Change Password
    void OnChangePsswordClicked(object sender, EventArgs e)
    {
        // The credential service comes from the container and is handed to the password view
        // model.
        var credentialService = MauiProgram.ServiceProvider.GetRequiredService<CredentialService>();

   
        var forgotPasswordWindow = new Window();

   
        var vm = new ForgotPasswordViewModel(credentialService);
        // On success, the password window closes first, and the result message is then shown on
        // whatever page is active afterwards.
        vm.PasswordUpdatedSuccessfully += async (msg) =>
        {
         
            Microsoft.Maui.Controls.Application.Current.CloseWindow(forgotPasswordWindow);

            // Short pause after closing, before the lookup below picks the last entry in
            // Application.Current.Windows.
            await Task.Delay(50);

            var activePage = await GetActivePageAsync();
            if (activePage != null)
                await activePage.DisplayAlert("Success", msg, "OK");
        };

        // The window object is passed into the page along with the view model.
        var forgotPasswordPage = new AuthBasePage( new ForgotPasswordPage(vm, forgotPasswordWindow));

  
        forgotPasswordWindow.Page = new NavigationPage(forgotPasswordPage);

     
        Microsoft.Maui.Controls.Application.Current.OpenWindow(forgotPasswordWindow);
    }
    /// <summary>
    /// Reads the window list on the main thread. It returns the page of the last window, or null
    /// when there are no windows or that window has no page.
    /// </summary>
    async Task<Page?> GetActivePageAsync()
    {
        Page? activePage = null;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var window = Microsoft.Maui.Controls.Application.Current!.Windows.LastOrDefault();


            activePage = window?.Page;
        });

        return activePage;
    }

    #endregion


    #region SaveRetrieveArrow
    void OnSaveArrowClicked(object sender, EventArgs e)
    {
        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            // The arrow shows down if the popup is about to close and up if it is about to open.
            // The visibility check happens before the toggle further below.
            vm.SaveArrowImage = SavePopup.IsVisible ? "arrow_down.png" : "arrow_up.png";

            // Closes the Retrieve popup and resets its arrow, so at most one of the two dropdowns
            // is open.
            if (RetrievePopup.IsVisible)
            {
                RetrievePopup.IsVisible = false;
                vm.RetrieveArrowImage = "arrow_down.png";
            }
        }

        // A second tap on an open popup just closes it and skips repositioning.
        if (SavePopup.IsVisible)
        {
            SavePopup.IsVisible = false;
            return;
        }

        var position = GetAbsolutePositionRelativeToAbsoluteLayout(SaveButtonArea, AbsoluteRootLayout);

      
        var x = position.X;
        // Places the popup 6 units below the button area. For example, an area at (100, 40) that
        // is 30 high puts the popup at (100, 76). A height of -1 lets the layout size it.
        var y = position.Y + SaveButtonArea.Height + 6;

 
        AbsoluteLayout.SetLayoutBounds(SavePopup, new Rect(x, y, SavePopup.WidthRequest, -1));
        SavePopup.IsVisible = true;
    }

    /// <summary>
    /// Mirror of the Save arrow handler with the Save and Retrieve roles swapped.
    /// </summary>
    void OnRetrieveArrowClicked(object sender, EventArgs e)
    {
        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            vm.RetrieveArrowImage = RetrievePopup.IsVisible ? "arrow_down.png" : "arrow_up.png";

            if (SavePopup.IsVisible)
            {
                SavePopup.IsVisible = false;
                vm.SaveArrowImage = "arrow_down.png";
            }
        }

        if (RetrievePopup.IsVisible)
        {
            RetrievePopup.IsVisible = false;
            return;
        }

        var position = GetAbsolutePositionRelativeToAbsoluteLayout(RetrieveArea, AbsoluteRootLayout);
        var x = position.X;
        var y = position.Y + RetrieveArea.Height + 6;

  
        AbsoluteLayout.SetLayoutBounds(RetrievePopup, new Rect(x, y, RetrievePopup.WidthRequest, -1));
        RetrievePopup.IsVisible = true;
    }


    /// <summary>
    /// Toggles the time interval popup the same way, but leaves the Save and Retrieve popups as
    /// they are.
    /// </summary>
    void OnTimeIntervalArrowClicked(object sender, EventArgs e)
    {
        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            vm.TimeIntervalArrowImage = TimeIntervalPopup.IsVisible ? "arrow_down.png" : "arrow_up.png";
        }

        if (TimeIntervalPopup.IsVisible)
        {
            TimeIntervalPopup.IsVisible = false;
            return;
        }

        var position = GetAbsolutePositionRelativeToAbsoluteLayout(TimeIntervalArea, AbsoluteRootLayout);
        var x = position.X;
        var y = position.Y + TimeIntervalArea.Height + 6;

        AbsoluteLayout.SetLayoutBounds(TimeIntervalPopup, new Rect(x, y, TimeIntervalPopup.WidthRequest, -1));
        TimeIntervalPopup.IsVisible = true;
    }

    /// <summary>
    /// X and Y are relative to each element's parent, so adding them while walking up gives the
    /// offset inside the root; the root's own offset is not included. For example, X 10 inside a
    /// stack at X 90 inside the root gives 100. If the root is not an ancestor, the walk continues
    /// until Parent is no longer a VisualElement.
    /// </summary>
    Point GetAbsolutePositionRelativeToAbsoluteLayout(VisualElement element, VisualElement absoluteRoot)
    {
        double x = 0, y = 0;

        VisualElement current = element;
        while (current != null && current != absoluteRoot)
        {
            x += current.X;
            y += current.Y;
            current = current.Parent as VisualElement;
        }

        return new Point(x, y);
    }
    #endregion
    
    #region Save
    async void OnSaveToDeviceTapped(object sender, EventArgs e)
    {
        
        SavePopup.IsVisible = false;
        LoadingOverlay.IsVisible = true;
  
        // The pause comes before any check, so even the "No Changes" path keeps the overlay
        // visible for at least 500 ms.
        await Task.Delay(500);

        try
        {
            if (BindingContext is SidePanelNavigationViewModel viewModel)
            {
                viewModel.SaveArrowImage = "arrow_down.png";

                // The target is chosen in order: BO matrix, then BI matrix, then the selected
                // settings node. With none of these, only the overlay flashes.
                if (viewModel.IsBOSelected)
                {
                    var boMatrixVM = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>();
                    // An unchanged matrix stops here with an alert, and the return still passes
                    // through finally, which hides the overlay.
                    if (!boMatrixVM.HasPendingChanges())
                    {
                        await DevicePopupHelper.ShowAlertAsync("No Changes", "No BO matrix values have been modified to save.");
                        return;
                    }
                    var progress = DisplayProgressPercentage(viewModel);
                    // The save runs on the thread pool with the progress callback, and its result
                    // carries either Success or an error message and title to show.
                    var result = await Task.Run(() => boMatrixVM.SaveMatrixToDeviceAsync(progress));
                    if (result.Success)
                    {
                        await ShowSuccessPopupWithOverlayAsync("BO Matrix has been successfully saved to the device.", "Success");
                    }
                    else 
                    {
                        await ShowSuccessPopupWithOverlayAsync(result.ErrorMessage!, result.ErrorTitle!);
                    }
                   
                }
                else if (viewModel.IsBISelected)
                {
                    var biMatrixVM = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>();
                    if (!biMatrixVM.HasPendingChanges())
                    {
                        await DevicePopupHelper.ShowAlertAsync("No Changes", "No BI matrix values have been modified to save.");
                        return;
                    }
                    var progress = DisplayProgressPercentage(viewModel);
                    // Same pattern for the BI matrix, using its own save method.
                    var result = await Task.Run(() => biMatrixVM.SaveBIMatrixToDeviceAsync(progress));
                    if (result.Success)
                    {
                        await ShowSuccessPopupWithOverlayAsync("BI Matrix has been successfully saved to the device.", "Success");
                   }
                    else 
                    {
                        await ShowSuccessPopupWithOverlayAsync(result.ErrorMessage!, result.ErrorTitle!);
                    }
                }
                else if (viewModel.SelectedNode != null)
                {
                    if (!viewModel.SelectedNode.HasPendingChanges())
                    {
                        await DevicePopupHelper.ShowAlertAsync("No Changes", "No parameter values have been modified to save.");
                        return;
                    }
                    var progress = DisplayProgressPercentage(viewModel);
                    // The node saves its own pending parameter values with the same progress
                    // reporting.
                    var result = await Task.Run(() => viewModel.SelectedNode.SaveSettingsToDeviceAsync(progress));
                    if (result.Success)
                    {
                        await ShowSuccessPopupWithOverlayAsync("Settings have been successfully saved to the device.", "Success");
                    }
                    else 
                    {
                        await ShowSuccessPopupWithOverlayAsync(result.ErrorMessage!, result.ErrorTitle!);
                    }
                    

                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the branches ends up here, is logged with its stack, and gets one
            // generic message.
            Log.Error(ex, "Device save failed.");
            await ShowSuccessPopupWithOverlayAsync("Device is not connected or an unexpected error occurred.", "Error");
        }
        finally
        {
            LoadingOverlay.IsVisible = false;
            // Resetting Progress to 0 means the next save starts its display from zero.
            LoadingOverlay.Progress = 0;
        }
    }

    async void OnSaveToFileTapped(object sender, EventArgs e)
    {
        SavePopup.IsVisible = false;
        if (BindingContext is SidePanelNavigationViewModel vm)
        {
            // The popup was just hidden, so this resolves to the down arrow.
            vm.SaveArrowImage = SavePopup.IsVisible ? "arrow_up.png" : "arrow_down.png";
            await vm.SaveToDiskAsync();
        }
    }

    #endregion

    #region Retrieve
    /// <summary>
    /// Uses the same BO, BI, settings-node order as the save, but shows no loading overlay, does no
    /// pending-change check, and uses bool results.
    /// </summary>
    async void OnRetrieveFromDeviceTapped(object sender, EventArgs e)
    {
        RetrievePopup.IsVisible = false;
    try
    {
            if (BindingContext is SidePanelNavigationViewModel vm)
            {
                vm.RetrieveArrowImage = "arrow_down.png";

                if (vm.IsBOSelected)
                {
                    var boMatrixVM = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>();
                    // A false result gets a connection error message, while a thrown exception
                    // goes to the catch below.
                    var result = await boMatrixVM.RefreshMatrixFromDeviceAsync();
                    
                    if (result)
                    {
                        await ShowSuccessPopupWithOverlayAsync("BO Matrix has been successfully retrieved from the device.", "Success");
                    }
                    else
                    {
                        await ShowSuccessPopupWithOverlayAsync(
                            "Failed to retrieve BO Matrix. Please check your connection and try again.",
                            "Error"
                        );
                    }
                }
                else if (vm.IsBISelected)
                {
                    var biMatrixVM = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>();
                    var result = await biMatrixVM.RefreshBIMatrixFromDeviceAsync();
                    
                    if (result)
                    {
                        await ShowSuccessPopupWithOverlayAsync("BI Matrix has been successfully retrieved from the device.", "Success");
                    }
                    else
                    {
                        await ShowSuccessPopupWithOverlayAsync(
                            "Failed to retrieve BI Matrix. Please check your connection and try again.",
                            "Error"
                        );
                    }
                }
                else if (vm.SelectedNode != null)
                {
            // The selected node reads its own values back from the device.
            var result = await vm.SelectedNode.ReadSettingsFromDeviceAsync();
                if (result) 
                {
                        await ShowSuccessPopupWithOverlayAsync("Settings have been successfully retrieved from the device.", "Success");

                }
                else
                    {
                        await ShowSuccessPopupWithOverlayAsync(
                            "Failed to retrieve settings. Please check your connection and try again.",
                            "Error"
                        );
                    }
                }
            }
    }
    catch (Exception ex)
    {
        // Logs only the exception message, not the exception object.
        Serilog.Log.Error("Device read failed: " + ex.Message);
        await ShowSuccessPopupWithOverlayAsync(
            "Device is not connected or an unexpected error occurred.",
            "Error"
        );
    }
        
    }
    async void OnRetrieveFromDiskTapped(object sender, EventArgs eventArgs)
    {
        RetrievePopup.IsVisible = false;

        if (BindingContext is SidePanelNavigationViewModel viewModel)
        {
            // The popup was just hidden, so this always resolves to the down arrow.
            viewModel.RetrieveArrowImage = RetrievePopup.IsVisible ? "arrow_up.png" : "arrow_down.png";

            var filePath = await viewModel.RetrieveFromDiskAsync();
            // A null or empty path, for example from a cancelled pick, ends the handler silently.
            if (!string.IsNullOrEmpty(filePath))
            {
                // The file is checked before the import prompt: if it cannot be deserialized, or
                // has no ParamValueList, the user gets an error and the prompt never opens.
                var settingsFile = DalneVel.Library.Helper.XmlHelper.DeserializeXmlFile<DalneVel.Library.Models.Setting.SettingsFileHandling>(filePath);
                if (settingsFile?.ParamValueList == null)
                {
                    await viewModel.ShowErrorPopupAsync("Failed to load settings. The file is invalid or empty.");
                    return;
                }

                await PromptImportPopupAsync(filePath);
            }
        }
    }

    #endregion
    /// <summary>
    /// Shows a modal overlay behind the alert. Each of the three dismiss paths hides it and runs
    /// onAfterPopup, so the continuation runs however the alert is closed, and a null action is
    /// simply skipped.
    /// </summary>
    async Task ShowDeviceNotConnectedPopup(Action onAfterPopup)
    {
        var alert = new CustomAlertPopup();
        alert.SetMessage("Device not connected.\nPlease connect to device.", "Alert");
        ModalOverlay.IsVisible = true;

        alert.OkClicked = () =>
        {
            ModalOverlay.IsVisible = false;
            onAfterPopup?.Invoke();
        };
        alert.CancelClicked = () =>
        {
            ModalOverlay.IsVisible = false;
            onAfterPopup?.Invoke();
        };
        alert.ClosedClicked = () =>
        {
            ModalOverlay.IsVisible = false;
            onAfterPopup?.Invoke();
        };

        // The handler awaits until the popup is dismissed.
        await this.ShowPopupAsync(alert);
    }

}
