/*
 * Opens Metering from Device Home against a relay and checks three things: the values shown as
 * text, a relay that does not answer, and a refresh with nothing to read. Card finds a parameter's
 * heading in the rendered screen and returns the indented lines beneath it. Reopening Metering
 * reads the relay again, so a register written in between shows up on screen.
 */
using DalneVel.Library.Context;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using Xunit;

namespace DalneVel.Tests.Metering;

/// <summary>
/// Metering opened from the Device Home side panel reads the visible parameters from the relay in
/// one request and shows each scaled value with its unit.
/// </summary>
[Collection("App")]
public class MeteringTests(AppFixture app)
{
    static string[] Card(string name)
    {
        var lines = AppFixture.Screen.Render().ToList();
        // Headings render as "- name". The card's lines follow, indented by two spaces, and the
        // first line without that indent ends the card.
        int i = lines.IndexOf("- " + name);
        Assert.True(i >= 0, name + " is not shown");
        return lines.Skip(i + 1).TakeWhile(l => l.StartsWith("  ")).Select(l => l.Trim()).ToArray();
    }

    [Fact]
    public void Metering_ShowsScaledValuesAndUnits_AndReadsAgainOnReopening()
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);

        AppFixture.Screen.Tap("Metering");

        Assert.Equal(new[] { "2.45", "A" }, Card("R-Phase Current"));   // 2 bytes, 245 / 100
        Assert.Equal(new[] { "12345", "kWh" }, Card("Active Energy"));  // 4 bytes, words 0 and 12345
        Assert.Equal(new[] { "Closed" }, Card("Breaker Status"));       // ShowList "Open#Closed"

        // Writing 310 to register 1024 should show 3.1 on reopening: the same divisor of 100 is
        // applied and the trailing zero is dropped.
        relay.Write(1024, 310);
        AppFixture.Screen.Tap("Metering");
        Assert.Equal(new[] { "3.1", "A" }, Card("R-Phase Current"));
    }

    [Fact]
    public void Metering_NoAnswer_LeavesValuesBlankAndGoesDisconnected()
    {
        using var relay = Relay.Silent();
        using var home = new DeviceHome(relay.Path);

        AppFixture.Screen.Tap("Metering");

        AppFixture.WaitForLine("Device not connected.");
        AppFixture.Screen.Tap("OK");
        // With no answer, the value line is left out and only the unit remains.
        Assert.Equal(new[] { "A" }, Card("R-Phase Current"));
        Assert.False(SelectedDeviceContext.IsDeviceAvailable);
    }

    [Fact]
    public void Refresh_WithNoVisibleParameters_ReadsNothing()
    {
        SelectedDeviceContext.SelectedDeviceDbName = "NO-SUCH-MODEL";
        var viewModel = new MeteringViewModel(new DeviceModelDetailService());
        SelectedDeviceContext.SelectedPort = "/dev/ttyS0";

        // The model name matches no model, so no parameters are visible and the refresh returns
        // false even though a port is set.
        Assert.False(viewModel.RefreshMeteringValuesAsync().Result);
    }
}
