/*
 * Drives the quick connect screen through the UI harness. One test types a padded site name and
 * checks that Proceed stays disabled until a device availability choice is made. It then proceeds
 * and checks that the device list window opens with the trimmed name in SelectedDeviceContext. The
 * other test starts from Device Home and checks that Quick Connect clears the selected port and
 * leaves a single MainPage window. Both depend on the static SelectedDeviceContext and on the
 * windows open in MauiApp.Current.
 */
using DalneVel.Library.Context;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using DalneVel.Views;
using Microsoft.Maui.Controls;
using Xunit;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Device;

/// <summary>
/// Quick connect (MainPage, QuickConnectViewModel) and a new quick connect from Device Home.
/// </summary>
[Collection("App")]
public class QuickConnectTests(AppFixture app)
{
    [Fact]
    public void Proceed_IsDisabledUntilAChoice_ThenNotAvailableOpensTheDeviceListWithTheTrimmedSite()
    {
        var viewModel = new QuickConnectViewModel();
        // Creating the window and calling OpenWindow must run on the UI thread, so both go through
        // AppFixture.OnUi, which returns the window so it can be closed at the end.
        var window = AppFixture.OnUi(() =>
        {
            var w = new Window(new MainPage(viewModel));
            MauiApp.Current.OpenWindow(w);
            return w;
        });
        AppFixture.WaitForLine("(Proceed) (disabled)");
        var screen = AppFixture.Screen;
        screen.Type("SiteNameEntry", "  Site B  ");
        Assert.False(viewModel.ProceedCommand.CanExecute(null));
        // The harness throws when a disabled control is tapped, so this shows that the site name
        // alone does not enable Proceed.
        Assert.Throws<InvalidOperationException>(() => screen.Tap("Proceed"));

        screen.Tap("Device Not Available");
        screen.Tap("Proceed");

        var list = AppFixture.WaitFor(() => MauiApp.Current.Windows.FirstOrDefault(w => w.Page is DevicePage));
        // The entry held "  Site B  ", and the context receives it with both ends trimmed.
        Assert.Equal("Site B", SelectedDeviceContext.SiteName);
        Assert.False(SelectedDeviceContext.IsDeviceAvailable);
        Assert.False(viewModel.IsLoading);
        AppFixture.OnUi(() =>
        {
            MauiApp.Current.CloseWindow(list);
            MauiApp.Current.CloseWindow(window);
            return true;
        });
    }

    [Fact]
    public void QuickConnect_FromDeviceHome_ClearsThePortAndReplacesDeviceHome()
    {
        var home = DeviceListTests.OpenDeviceHome();
        SelectedDeviceContext.SelectedPort = "/dev/ttyS0";

        AppFixture.Screen.Tap("Quick Connect");

        // Waits until exactly one window is open and it shows MainPage, which means the new window
        // replaced Device Home rather than opening beside it.
        var quickConnect = AppFixture.WaitFor(() => MauiApp.Current.Windows.Count == 1 && MauiApp.Current.Windows[0].Page is MainPage ? MauiApp.Current.Windows[0] : null);
        Assert.NotSame(home, quickConnect);
        Assert.Equal(string.Empty, SelectedDeviceContext.SelectedPort);
        AppFixture.WaitForLine("(Proceed) (disabled)");
    }
}
