using DalneVel.Library.Context;
using DalneVel.Library.Models.Device;
using DalneVel.Views.CommonNavigation;
using Microsoft.Maui.Controls;
using WindowsAppSdk.Host;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Support;

/// <summary>
/// Device Home for the sample model, opened as LoaderPage opens it after a connect (a "Device Home"
/// window around SidePanelNavigation), or offline with no port; closed again at the end of a test.
/// </summary>
public sealed class DeviceHome : IDisposable
{
    readonly Window _window;

    public SidePanelNavigation Page { get; }

    public DeviceHome(string port)
    {
        SelectedDeviceContext.SelectedPort = port ?? string.Empty;
        SelectedDeviceContext.IsDeviceAvailable = port != null;
        SelectedDeviceContext.SelectedDeviceDbName = SelectedDeviceContext.SelectedDeveiceModelName = "DVR-9000-SAMPLE";
        SelectedDeviceContext.ResetData = true;
        (_window, Page) = AppFixture.OnUi(() =>
        {
            var page = new SidePanelNavigation((DeviceDetailModel)null);
            var window = new Window(new NavigationPage(page)) { Title = "Device Home" };
            MauiApp.Current.OpenWindow(window);
            SelectedDeviceContext.CurrentMainWindow = window;
            return (window, page);
        });
        AppFixture.WaitFor(() => WindowManager.Current.Top == _window);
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

    public void Dispose() => AppFixture.OnUi(() =>
    {
        if (MauiApp.Current.Windows.Count > 1)
            MauiApp.Current.CloseWindow(_window);
        return _window;
    });
}
