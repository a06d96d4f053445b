/*
 * Runs a startup screen that waits a fixed five seconds, queries the device on the chosen serial
 * port, checks the identity text in its reply and then opens the device home window. The reply is
 * decoded as ASCII into a three-character prefix, a model name and two-digit hardware and firmware
 * codes. The model name selects an XML description under the app's Resources/Pdb folder, and that
 * file must deserialize before navigation goes ahead. Each failure path opens a fresh main page in
 * a new window, closes the loader window and shows a modal alert, either through
 * ShowMainPageWithPopup or an inline copy of it. A successful load stores the port, the model name
 * and the new window in the static SelectedDeviceContext.
 */
using DalneVel.Library.Context;
using DalneVel.Library.Exceptions;
using DalneVel.Library.Helper;
using DalneVel.Library.Models;
using DalneVel.Library.Service.Device;
using DalneVel.Platforms.Windows;
using DalneVel.ViewModels;
using DalneVel.Views.CommonNavigation;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using System.Text.RegularExpressions;
using System.IO;

namespace DalneVel.Views;

public partial class LoaderPage : ContentPage
{
    /// <summary>
    /// Port name from the caller. It opens the serial link and is copied into SelectedDeviceContext
    /// only after the device is recognised and its XML file is found.
    /// </summary>
    private readonly string _selectedPort;
    /// <summary>
    /// Set to the first three decoded characters once a reply arrives. It stays null if the read
    /// fails before that point.
    /// </summary>
    public string? CompanyName;

    public LoaderPage(string selectedPort)
    {
        InitializeComponent();
        _selectedPort = selectedPort;
        // Because the work is hooked to Loaded, the wait and the serial query begin only once the
        // page is on screen.
        this.Loaded += OnLoaderPageLoadedAsync;
    }
    /// <summary>
    /// As an async void event handler it returns nothing to its caller. Each outcome ends either
    /// with the home window open or with a popup on a new main page.
    /// </summary>
    private async void OnLoaderPageLoadedAsync(object sender, EventArgs e)
    {
        // Wait a few seconds (simulate loading)
        await Task.Delay(5000);

        // Fixed serial settings: no parity, eight data bits and one stop bit.
        ModbusSerialService modbusSerial = new ModbusSerialService(_selectedPort, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
        byte[] send = { 0x64, 0x2B, 0x04, 0x00, 0x00, 0x00 };

        try
        {
            modbusSerial.Open();
            try
            {
                // Asks for a 26-byte reply. A null result is turned into an exception so it
                // reaches the outer catch and the generic popup. A CrcValidationException is
                // caught separately and gets a packet-error message.
                byte[] receive = modbusSerial.SendCommandWithRetries(send, 26);

                if (receive == null)
                {
                    Serilog.Log.Error("Device response is null or CRC validation failed after retries.");
                    throw new Exception("Invalid or no response from device.");
                }

                // The identity text is bytes 2 to 23 of the reply. Its 22 characters split as
                // positions 0–2 for the prefix, 3–17 for the model name, 18–19 for the hardware
                // code and 20–21 for the firmware code.
                var modelBytes = receive.Skip(2).Take(22).ToArray();
                string receivedData = ModbusSerialService.BytesToAscii(modelBytes);
                CompanyName = receivedData.Substring(0, 3);

                // The check passes when the three-character prefix matches the start of the
                // literal, so only its first three letters are compared.
                if (!"GALDATRA".StartsWith(CompanyName))
                {
                    // For a rejected device it opens the new main window first, then closes the
                    // loader window and shows the alert on the new page. The finally removes the
                    // overlay even if the popup throws.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {

                        var selectionVM = MauiProgram.ServiceProvider.GetRequiredService<QuickConnectViewModel>();
                        var mainPage = new MainPage(selectionVM);
                        var mainWindow = new Window(mainPage);
                        Application.Current.OpenWindow(mainWindow);

                        var currentWindow = Application.Current.Windows.FirstOrDefault(w => w.Page is LoaderPage);
                        if (currentWindow != null)
                        {
                             Application.Current.CloseWindow(currentWindow);
                        }
                        await Task.Delay(50);

                        var customAlert = new CustomAlertPopup();
                        customAlert.SetMessage("Not a Valid Device", "Invalid Device");
                        mainPage.ShowModalOverlay();
                        try
                        {
                            await mainPage.ShowPopupAsync(customAlert);
                        }
                        finally
                        {
                            mainPage.HideModalOverlay();
                        }
                    });

                    return;
                }

                // Extract other data
                string modelName = receivedData.Substring(3, 15);
                string hardwareVersionRaw = receivedData.Substring(18, 2);
                string firmwareVersionRaw = receivedData.Substring(20, 2);

                // Codes are read as tenths: "12" becomes 1.2 and is formatted as "1.2", while
                // non-numeric text becomes 0.0.
                double hardwareVersion = int.TryParse(hardwareVersionRaw, out int hardwareRaw) ? hardwareRaw / 10.0 : 0.0;
                double firmwareVersion = int.TryParse(firmwareVersionRaw, out int firmwareRaw) ? firmwareRaw / 10.0 : 0.0;

                string formattedHardwareVersion = hardwareVersion.ToString("0.0");
                string formattedFirmwareVersion = firmwareVersion.ToString("0.0");
                string imageUrl = $"{SanitizeModelName(modelName)}.png";

                var model = new Library.Models.Device.DeviceDetailModel
                {
                    ModelName = modelName,
                    FirmwareVersion = formattedFirmwareVersion,
                    HardwareVersion = formattedHardwareVersion,
                    ImageUrl = imageUrl
                };

                // Set static context
                SelectedDeviceContext.SelectedPort = _selectedPort;
                // The same model name is stored as both the display name and the database name.
                SelectedDeviceContext.SelectedDeveiceModelName = modelName;
                SelectedDeviceContext.SelectedDeviceDbName = modelName;

                // The file name uses the raw model name, including any padding spaces, not the
                // sanitised form used for the image.
                string deviceFileName = $"{modelName}.xml";
                string sourcePath = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb", deviceFileName);
                if (!File.Exists(sourcePath))
                {
                    Serilog.Log.Error($"Source XML file not found at: {sourcePath}");
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        var selectionVM = MauiProgram.ServiceProvider.GetRequiredService<QuickConnectViewModel>();
                        var mainPage = new MainPage(selectionVM);
                        var mainWindow = new Window(mainPage);
                        Application.Current.OpenWindow(mainWindow);

                        var currentWindow = Application.Current.Windows.FirstOrDefault(w => w.Page is LoaderPage);
                        if (currentWindow != null)
                        {
                            Application.Current.CloseWindow(currentWindow);
                        }
                        await Task.Delay(50); 

                        var customAlert = new CustomAlertPopup();
                        customAlert.SetMessage("Model Not available in Database, Please connect to GALDATRA Server & get the latest Update by pressing \"UPDATE Button", "Missing File");
                        mainPage.ShowModalOverlay();
                        try
                        {
                            await mainPage.ShowPopupAsync(customAlert);
                        }
                        finally
                        {
                            mainPage.HideModalOverlay();
                        }
                    });
                    return;
                }
                
                // --- Deserialize XML ---
                DeviceRootModel? rootModel = null;
                string? errorMessage = null;

                try
                {
                    // Two failure modes end up in one place. The helper may return null and fill
                    // errorMessage, or it may throw, in which case the exception text replaces the
                    // message.
                    rootModel = XmlHelper.DeserializeXmlFile<DeviceRootModel>(sourcePath, out errorMessage);
                }
                catch (Exception ex)
                {
                    errorMessage = $"Unexpected error while reading XML: {ex.Message}";
                }

                if (rootModel == null)
                {
                    Serilog.Log.Error(errorMessage ?? "Invalid XML file detected");
                    await ShowMainPageWithPopup("Invalid XML", errorMessage ?? "Could not load XML file.");
                    return;
                }

                var sidePanelPage = new SidePanelNavigation(model);
                var homeWindow = new Window(new NavigationPage(sidePanelPage))
                {
                    Title = "Device Home"
                };

                // HandlerChanged fires when the native window is attached. Sizing is applied at
                // that point, and then every other window, the loader included, is closed on the
                // main thread.
                homeWindow.HandlerChanged += (_, __) =>
                {
                    // The event also fires on detach with a null handler, and that case is
                    // ignored.
                    if (homeWindow.Handler == null)
                        return;
                    WindowHelper.ConfigureWindowByType(
                        homeWindow,
                        appWindowType: null,
                        isMaximized: true,
                        isMinimumLayoutEnabled: false,
                        isOverlappedPresenter: false,
                        isCenterScreen: false
                    );


                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        foreach (var window in Application.Current.Windows.Where(w => w != homeWindow).ToList())
                        {
                            Application.Current.CloseWindow(window);
                        }
                        SelectedDeviceContext.CurrentMainWindow = homeWindow;

                    });
                };

                Application.Current.OpenWindow(homeWindow);
                // Set here as well so the context holds the window before the handler callback
                // runs.
                SelectedDeviceContext.CurrentMainWindow = homeWindow;
                return;
            }
            catch (CrcValidationException crcEx)
            {
                Serilog.Log.Error(crcEx, "CRC validation failed while connecting to device.");
                await HandleConnectionFailedAsync("Packet Error, Please retry.", "Connection Failed");
                return;
            }
            finally
            {
                // Closes the port on every exit from the inner block, including the early returns
                // after popups and any thrown exception.
                modbusSerial.Close();
            }
        }
        catch (Exception ex)
        {
            // Open errors, the null-response exception and anything else not handled above are
            // logged here and then fall through to the generic popup below.
            string errMsg = $"Connection Failed: {ex.Message}";
            Serilog.Log.Error(ex, errMsg);
        }

        // This line runs only after the outer catch; every other path has already returned.
        await HandleConnectionFailedAsync("Could not connect. Please try again.\nerr: The write timed out.", "Connection Failed");
    }

    /// <summary>
    /// Builds an image file stem from lowercase ASCII letters and digits and makes sure it begins
    /// and ends with a letter. For example, "AB-12" becomes "ab_12" and then "ab_12a", and "9X"
    /// becomes "a9x". A blank name returns "device".
    /// </summary>
    private string SanitizeModelName(string modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName))
            return "device";

        // ToLower runs before the replace, so uppercase ASCII survives, while every other
        // character, including non-ASCII letters, becomes an underscore.
        string safe = Regex.Replace(modelName.ToLower(), @"[^a-z0-9]", "_");

        if (!char.IsLetter(safe.First()))
            safe = "a" + safe;

        if (!char.IsLetter(safe.Last()))
            safe += "a";

        return safe;
    }
    

    /// <summary>
    /// Shared failure display. It opens a new main page, closes the loader window and shows a popup
    /// whose overlay is always cleared afterwards.
    /// </summary>
    private async Task ShowMainPageWithPopup(string title, string message)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var selectionVM = MauiProgram.ServiceProvider.GetRequiredService<QuickConnectViewModel>();
            var mainPage = new MainPage(selectionVM);
            var mainWindow = new Window(mainPage);
            Application.Current.OpenWindow(mainWindow);

            // The loader window is found by page type, and only the first match is closed.
            var currentWindow = Application.Current.Windows.FirstOrDefault(w => w.Page is LoaderPage);
            if (currentWindow != null)
            {
                 Application.Current.CloseWindow(currentWindow);
            }
            // A short pause after closing the loader and before the popup is shown.
            await Task.Delay(50);

            var customAlert = new CustomAlertPopup();
            customAlert.SetMessage(message, title);
            mainPage.ShowModalOverlay();
            try
            {
                await mainPage.ShowPopupAsync(customAlert);
            }
            finally
            {
                mainPage.HideModalOverlay();
            }
        });
    }

    /// <summary>
    /// A thin wrapper that reorders its arguments into ShowMainPageWithPopup's title-then-message
    /// form.
    /// </summary>
    private async Task HandleConnectionFailedAsync(string message, string title)
    {
        await ShowMainPageWithPopup(title, message);
    }
}
