using DalneVel.Library.Context;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using Xunit;

namespace DalneVel.Tests.Erase;

/// <summary>
/// Erase Records opened from the Device Home side panel: each item's button writes its reset value
/// to its register on the relay and shows the outcome beside the item.
/// </summary>
[Collection("App")]
public class EraseTests(AppFixture app)
{
    [Theory]
    [InlineData("Erase Event Records", 2048, "Erase Completed")]
    [InlineData("Reset Trip Counter", 2050, "Reset Completed")]
    public void Item_WritesItsRegisterOnTheRelay_AndShowsCompleted(string button, int register, string status)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        AppFixture.Screen.Tap("Erase Records");

        AppFixture.Screen.Tap(button);
        AppFixture.WaitForLine(status);

        Assert.Equal(1, relay.Read(register));
    }

    /// <summary>Built while a model with no reset counters was selected, the lists fill on Reset for the next model.</summary>
    [Fact]
    public void Reset_AfterAModelWithoutResetCounters_ListsTheSelectedModelsItems()
    {
        SelectedDeviceContext.SelectedDeviceDbName = "NO-SUCH-MODEL";
        var viewModel = new EraseDataViewModel(new DeviceModelDetailService());
        SelectedDeviceContext.SelectedDeviceDbName = "DVR-9000-SAMPLE";

        viewModel.Reset();

        Assert.Equal(["Event Records", "Fault Records"], viewModel.EraseRecords.Select(r => r.ParameterName));
        Assert.Equal(2, viewModel.ResetCountersData.Count);
    }

    [Fact]
    public void RelayNotAnswering_ShowsResetFailed()
    {
        using var relay = Relay.Silent();
        using var home = new DeviceHome(relay.Path);
        AppFixture.Screen.Tap("Erase Records");

        AppFixture.Screen.Tap("Reset Trip Counter");
        AppFixture.WaitForLine("Reset Failed");
    }

    [Fact]
    public void NoDevice_ShowsDeviceNotConnected_AndWritesNothing()
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(null);
        AppFixture.Screen.Tap("Erase Records");

        AppFixture.Screen.Tap("Reset Trip Counter");
        AppFixture.WaitForLine("Device not connected.");
        AppFixture.Screen.Tap("OK");

        Assert.DoesNotContain(AppFixture.Screen.Render(), l => l.EndsWith("Completed") || l.EndsWith("Failed"));
        Assert.Equal(0, relay.Read(2050));
    }
}
