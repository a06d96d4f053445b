/*
 * Opens the device list window over the first window, chooses models through DeviceViewModel's
 * command as the list's buttons do, and waits for a new Device Home window to be the only one
 * left. It then checks the text screen and the view models resolved from the app's container.
 * Helpers set SelectedDeviceContext's static values for the offline path first, since earlier
 * tests may have changed them. Tests that write their own model files under Resources/Pdb delete
 * them in finally, so no later test finds them. OpenDeviceHome is internal so that other test
 * classes can reuse it.
 */
using System.Xml.Linq;
using DalneVel.Library.Context;
using DalneVel.Library.Models.Device;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.Views;
using DalneVel.Views.CommonNavigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Xunit;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Device;

/// <summary>
/// The offline device list (DevicePage, DeviceViewModel) and the Device Home window a model choice opens.
/// </summary>
[Collection("App")]
public class DeviceListTests(AppFixture app)
{
    /// <summary>
    /// Holds the model files in the output folder; each test names its file after the DbName it
    /// chooses, for example DVR-TEST-BROKEN.xml for DVR-TEST-BROKEN.
    /// </summary>
    static readonly string PdbFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb");

    static T Get<T>() => MauiProgram.ServiceProvider.GetRequiredService<T>();

    /// <summary>Leaves the first window open and opens the device list over it, as Proceed does offline.</summary>
    static void OpenDeviceList()
    {
        AppFixture.OnUi(() =>
        {
            // Skip(1) keeps the first window. ToList copies the window list first, because closing
            // a window changes the collection being enumerated.
            foreach (var window in MauiApp.Current.Windows.Skip(1).ToList())
                MauiApp.Current.CloseWindow(window);
            MauiApp.Current.OpenWindow(new Window(Get<DevicePage>()) { Title = "Device List" });
            return true;
        });
        // The Feeder Protection group button on screen shows the list has been drawn.
        AppFixture.WaitForLine("(Feeder Protection)");
    }

    /// <summary>Chooses a model as its button does; a choice that ends in an alert runs on until the alert is answered.</summary>
    static void ChooseModel(string dbName) =>
        AppFixture.OnUi(() => Get<DeviceViewModel>().ModelSelectedCommand.ExecuteAsync(new DeviceModel { ModelName = dbName, DbName = dbName }));

    /// <summary>Waits for a new Device Home window to be the only one left.</summary>
    static Window WaitForDeviceHome(IReadOnlyList<Window> before) =>
        AppFixture.WaitFor(() => MauiApp.Current.Windows.Count == 1 && MauiApp.Current.Windows[0].Title == "Device Home" && !before.Contains(MauiApp.Current.Windows[0]) ? MauiApp.Current.Windows[0] : null);

    static IReadOnlyList<Window> Windows() => AppFixture.OnUi(() => MauiApp.Current.Windows.ToList());

    /// <summary>Opens Device Home for a model offline, as choosing it in the device list does.</summary>
    internal static Window OpenDeviceHome(string dbName = "DVR-9000-SAMPLE")
    {
        SelectedDeviceContext.IsDeviceAvailable = false;
        SelectedDeviceContext.SelectedPort = string.Empty;
        SelectedDeviceContext.ResetData = true;
        // The snapshot lets WaitForDeviceHome tell a new Device Home apart from one an earlier
        // test left open under the same title.
        var before = Windows();
        ChooseModel(dbName);
        var home = WaitForDeviceHome(before);
        // Callers get the window only once the side panel's Change Password button is on screen.
        AppFixture.WaitForLine("(Change Password)");
        return home;
    }

    [Fact]
    public void DeviceList_GroupsExpandAndCollapse_AndAModelChoiceOpensDeviceHome()
    {
        SelectedDeviceContext.SiteName = "Site D";
        SelectedDeviceContext.IsDeviceAvailable = false;
        SelectedDeviceContext.SelectedPort = string.Empty;
        OpenDeviceList();
        var screen = AppFixture.Screen;
        // Groups start collapsed: a group header shows, but a model inside it does not.
        Assert.Contains("(Motor Protection)", screen.Render());
        Assert.DoesNotContain("(DVR-9000 Lite)", screen.Render());

        // The first tap on a header expands only that group. The second tap on the same header
        // collapses it again.
        screen.Tap("Feeder Protection");
        var lines = screen.Render();
        Assert.Contains("(DVR-9000-SAMPLE)", lines);
        Assert.Contains("(DVR-9000 Lite)", lines);
        Assert.DoesNotContain("(DVM-5000-MOTOR0)", lines);
        screen.Tap("Feeder Protection");
        Assert.DoesNotContain("(DVR-9000 Lite)", screen.Render());

        // The group is expanded once more so its model button can be tapped.
        screen.Tap("Feeder Protection");
        var before = Windows();
        screen.Tap("DVR-9000 Lite");
        var home = WaitForDeviceHome(before);

        // Device Home hosts a NavigationPage whose current page is the side panel.
        Assert.IsType<SidePanelNavigation>(AppFixture.OnUi(() => ((NavigationPage)home.Page).CurrentPage));
        Assert.Same(home, SelectedDeviceContext.CurrentMainWindow);
        Assert.Equal("DVR-9000 Lite", SelectedDeviceContext.SelectedDeveiceModelName);
        var detail = Get<DeviceDetailViewModel>();
        // The list entry's name, DVR-9000 Lite, differs from the model name in the loaded details.
        Assert.Equal("DVR-9000-SAMPLE", detail.Device.ModelName);
        Assert.Equal("1.0", detail.Device.FirmwareVersion);
        // The Offline line shows the details page has been drawn before its site name is checked.
        AppFixture.WaitForLine("Offline");
        Assert.Equal("Site D", detail.SiteName);
        Assert.Contains("Site D", screen.Render());
    }

    [Theory]
    [InlineData(null, "Missing File")]
    [InlineData("<Device><DeviceDetail>", "Invalid XML")]
    public void ModelWithoutAReadableFile_ShowsAnAlertAndNoDeviceHome(string fileText, string title)
    {
        // A null fileText means the file is never written, which gives Missing File. The cut-off
        // XML gives Invalid XML.
        var file = Path.Combine(PdbFolder, "DVR-TEST-BROKEN.xml");
        if (fileText != null)
            File.WriteAllText(file, fileText);
        try
        {
            OpenDeviceList();
            // Kept so the test can show that a failed choice leaves the main window unchanged.
            var home = SelectedDeviceContext.CurrentMainWindow;
            ChooseModel("DVR-TEST-BROKEN");
            AppFixture.WaitForLine($"** {title} **");

            // With no file the device list window is gone, while with an unreadable file it stays
            // open.
            Assert.Equal(fileText != null, AppFixture.OnUi(() => MauiApp.Current.Windows.Any(w => w.Page is DevicePage)));
            Assert.Same(home, SelectedDeviceContext.CurrentMainWindow);
            AppFixture.Screen.Tap("OK");
        }
        finally
        {
            // File.Delete does not throw when the file does not exist, so the Missing File case
            // needs no check here.
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("MatrixNode", "DI Matrix", "BI Matrix")]
    [InlineData("RecordNode", "Fault Records", "Fault Records")]
    public void SidePanel_HidesAFeatureTheModelLacks(string element, string nodeName, string button)
    {
        var model = XDocument.Load(Path.Combine(PdbFolder, "DVR-9000-SAMPLE.xml"));
        // The cast gives null for an element without NodeName, so only elements with that exact
        // name are removed.
        model.Descendants(element).Where(e => (string)e.Attribute("NodeName") == nodeName).Remove();
        var file = Path.Combine(PdbFolder, "DVR-TEST-LACKING.xml");
        model.Save(file);
        try
        {
            OpenDeviceHome("DVR-TEST-LACKING");

            var lines = AppFixture.Screen.Render();
            Assert.DoesNotContain($"({button})", lines);
            // BO Matrix and Event Records still showing proves that only the one removed feature
            // was hidden.
            Assert.Contains("(BO Matrix)", lines);
            Assert.Contains("(Event Records)", lines);
            var sidePanel = Get<SidePanelNavigationViewModel>();
            Assert.False(button == "BI Matrix" ? sidePanel.IsBIMatrixAvailable : sidePanel.IsFaultAvailable);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("Event Records")]
    [InlineData("Fault Records")]
    public void RecordsOffline_SayDeviceNotConnected_ThenOpenAfterOk(string button)
    {
        OpenDeviceHome();
        var sidePanel = Get<SidePanelNavigationViewModel>();

        // Offline, a records button first raises an alert instead of selecting its page.
        AppFixture.Screen.Tap(button);
        AppFixture.WaitForLine("Please connect to device.");
        Assert.False(sidePanel.IsEventSelected || sidePanel.IsFaultSelected);
        AppFixture.Screen.Tap("OK");

        // After OK, the same records page is selected anyway and opens with no record read.
        AppFixture.WaitFor(() => button == "Event Records" ? sidePanel.IsEventSelected : sidePanel.IsFaultSelected);
        AppFixture.WaitForLine("No record selected. Choose a record number and tap Read Record.");
    }
}
