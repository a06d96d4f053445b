using DalneVel.Library.Context;
using DalneVel.Library.Models.Device;
using DalneVel.Library.Service.Device;
using DalneVel.Views.CommonNavigation;
using Microsoft.Maui.Controls;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Support;

/// <summary>
/// For the matrix and trip tests: Device Home for the sample model connected on a port, opened as
/// LoaderPage opens it (a "Device Home" window around SidePanelNavigation), and a register read back.
/// </summary>
public sealed class MatrixTripHome : IDisposable
{
    readonly Window _window;

    public MatrixTripHome(string port)
    {
        SelectedDeviceContext.SelectedPort = port;
        SelectedDeviceContext.IsDeviceAvailable = true;
        SelectedDeviceContext.SelectedDeviceDbName = SelectedDeviceContext.SelectedDeveiceModelName = "DVR-9000-SAMPLE";
        SelectedDeviceContext.ResetData = true;
        _window = AppFixture.OnUi(() =>
        {
            var window = new Window(new NavigationPage(new SidePanelNavigation((DeviceDetailModel)null))) { Title = "Device Home" };
            MauiApp.Current.OpenWindow(window);
            return window;
        });
        AppFixture.WaitFor(() => WindowsAppSdk.Host.WindowManager.Current.Top == _window);
        AppFixture.WaitForLine("(Calibration Certificate)");
    }

    /// <summary>Taps each target in turn, waits for a popup with the text, closes it (OK) and returns the screen.</summary>
    public static IReadOnlyList<string> TapThrough(string text, params string[] targets)
    {
        foreach (var target in targets)
            AppFixture.Screen.Tap(target);
        AppFixture.WaitForLine(text);
        AppFixture.Screen.Tap("OK");
        return AppFixture.WaitFor(() => AppFixture.Screen.Render() is var lines && !lines.Any(l => l.Contains(text)) ? lines : null);
    }

    /// <summary>One holding register read from the relay with function 0x03.</summary>
    public static int ReadRegister(string port, int address)
    {
        using var modbus = new ModbusSerialService(port);
        modbus.Open();
        var reply = modbus.SendCommandWithRetries([0x64, 0x03, (byte)(address >> 8), (byte)address, 0, 1]);
        return (reply[3] << 8) | reply[4];
    }

    public void Dispose() => AppFixture.OnUi(() =>
    {
        if (MauiApp.Current.Windows.Count > 1)
            MauiApp.Current.CloseWindow(_window);
        return _window;
    });
}
