/*
 * Drives the settings screens of Device Home through the text screen and checks what they show
 * against registers read from and written to the relay. Most tests start a relay and a DeviceHome,
 * and Open then walks the side panel to a node and returns its SettingNodeViewModel. Param, Value
 * and Values read the bound parameters, and TapThrough answers each result popup. Register values
 * and shown strings are compared in both directions, so a scale such as I> Pickup 1.5 ↔ 150 is
 * checked on read and on save. The last test pages a ParameterGroup built in memory, with no
 * relay.
 */
using DalneVel.Library.Context;
using DalneVel.Library.Models.Device;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Service.Device;
using DalneVel.Tests.Support;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.ViewModels.SettingViewModels;
using DalneVel.Views.CommonNavigation;
using Microsoft.Maui.Controls;
using WindowsAppSdk.Host;
using Xunit;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Settings;

/// <summary>
/// Settings on Device Home against the relay stand-in (sample model DVR-9000-SAMPLE): a node read
/// when chosen and on Retrieve → Device, edit and Save → Device, Save → File and Retrieve → Disk with
/// the load to the device, and their failure paths.
/// </summary>
[Collection("App")]
public class SettingsTests(AppFixture app)
{
    /// <summary>
    /// Shorthand for the shared text screen that all taps, renders and file-dialog answers go
    /// through.
    /// </summary>
    static TextScreen Screen => AppFixture.Screen;

    [Fact]
    public void Retrieve_DecodesScaledLookupExitAndOutOfRangeValues()
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        var node = Open(home, "Protection", "Over Current");
        // Before any write, the relay's own value for I> Pickup shows as "1", and the page lists
        // all four parameters of the node.
        Assert.Equal("1", Value(node, "I> Pickup"));
        Assert.Contains("Showing 4 of 4 entries", Screen.Render());

        // I> Pickup 5 is below MinValue 10, curve 2 is a CurveTable label, I>> Pickup 4000 is
        // MaxValue with IsExit, the 4-byte limit is 0x0001_86A0.
        foreach (var (address, raw) in new[] { (256, 5), (257, 2), (258, 25), (259, 4000), (260, 1), (261, 0x86A0) })
            relay.Write(address, raw);
        // Retrieve re-reads every register of the open node, so the six writes above become
        // visible only after this popup is closed.
        DeviceHome.TapThrough("Settings have been successfully retrieved from the device.", "Retrieve", "Retrieve from Device");

        // Raw 5 is below the minimum and is shown as an empty value rather than as 0.05.
        Assert.Equal("", Value(node, "I> Pickup"));
        Assert.Equal("Extremely Inverse", Value(node, "I> Curve"));
        // Raw 25 shows as "0.25", a divisor of 100, which is the same scale that turns 1.5 into
        // 150 on save.
        Assert.Equal("0.25", Value(node, "I> Time Multiplier"));
        Assert.Equal("Off", Value(node, "I>> Pickup"));
        // The two registers combine high word first: 1 × 65536 + 0x86A0 (34464) = 100000.
        Assert.Equal("100000", Value(node, "Breaker Operations Limit"));

        // Register 273 is read only when the Earth Fault node is opened below, so this write needs
        // no Retrieve.
        relay.Write(273, 0);
        Assert.Equal("Disabled", Value(Open(home, "Protection", "Earth Fault"), "E> Function"));
    }

    [Fact]
    public void Save_WritesOnlyTheChangedValue_ThatTheRelayKeeps()
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        var node = Open(home, "Protection", "Over Current");
        // Changed on the relay behind the app's back: an unchanged parameter must not overwrite it.
        relay.Write(258, 20);

        // The picker popup is opened from the parameter's row, and the wait makes sure its list is
        // on screen before an option is tapped.
        Screen.Tap("I> Curve");
        AppFixture.WaitForLine("SELECT SETTING VALUE TO SET IN IED");
        Screen.Tap("Very Inverse");
        // The list stays open after the first choice. The test expects Very Inverse to stick,
        // while the later Definite Time pick is discarded by Cancel.
        Assert.Contains("- Definite Time", Screen.Render());
        Screen.Tap("Definite Time");
        Screen.Tap("Cancel");
        // I> Pickup is chosen the same way: its current value "1" is tapped first, then "1.5", and
        // Set Value confirms it.
        Screen.Tap("I> Pickup");
        Screen.Tap("1");
        Screen.Tap("1.5");
        Screen.Tap("Set Value");
        Assert.Equal("Very Inverse", Value(node, "I> Curve"));
        Assert.Equal("1.5", Value(node, "I> Pickup"));
        // A 4-byte value takes both its registers, high word first.
        AppFixture.OnUi(() => Param(node, "Breaker Operations Limit").SelectedValue = "100000");

        DeviceHome.TapThrough("Settings have been successfully saved to the device.", "Save", "Save to Device");
        // 1.5 is written as 150, and Very Inverse as option index 1, matching raw 2 reading as
        // Extremely Inverse above.
        Assert.Equal(150, relay.Read(256));
        Assert.Equal(1, relay.Read(257));
        // Register 258 still holds the 20 written behind the app's back, so the unchanged time
        // multiplier was not sent.
        Assert.Equal(20, relay.Read(258));
        Assert.Equal((1, 0x86A0), (relay.Read(260), relay.Read(261)));

        var again = Open(home, "Protection", "Over Current");
        Assert.Equal("1.5", Value(again, "I> Pickup"));
        // Reopening reads from the relay again, and the 20 left on the relay now shows as "0.2".
        Assert.Equal("0.2", Value(again, "I> Time Multiplier"));
        // A second save straight after a successful one finds no modified values and sends
        // nothing.
        DeviceHome.TapThrough("No parameter values have been modified to save.", "Save", "Save to Device");
    }

    /// <summary>The port goes with the relay right after the first of two writes: the save fails.</summary>
    [Fact]
    public void Save_PortLostAfterTheFirstWrite_Fails()
    {
        // No using here: the relay is disposed from the progress callback in the middle of the
        // save.
        var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        var node = Open(home, "Protection", "Over Current");
        AppFixture.OnUi(() =>
        {
            Param(node, "I> Pickup").SelectedValue = "1.5";
            // OnUi needs a result, so the second assignment's value is returned.
            return Param(node, "I> Time Multiplier").SelectedValue = "0.2";
        });

        // The save is awaited on the test thread with an OnReport, so the first progress report
        // after a write kills the relay and the next write meets a missing port.
        var result = node.SaveSettingsToDeviceAsync(new OnReport(relay.Dispose)).Result;

        Assert.False(result.Success);
        Assert.Equal("Failed to save settings to the device. Please check your connection and try again.", result.ErrorMessage);
    }

    sealed class OnReport(Action action) : IProgress<double>
    {
        /// <summary>
        /// Every report runs the action, whatever the progress value.
        /// </summary>
        public void Report(double value) => action();
    }

    [Fact]
    public void SaveToFile_ThenRetrieveFromDisk_LoadsTheSameValuesToTheRelay()
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        var node = Open(home, "Protection", "Over Current");
        AppFixture.OnUi(() => Param(node, "I> Pickup").SelectedValue = "2.5");
        // Snapshot of all the node's values, joined with "|", taken after the edit so that the
        // file load can be compared against it.
        var saved = AppFixture.OnUi(() => Values(node));
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalnevel-settings-").FullName, "settings.xml");

        Screen.AnswerFileDialog(path);
        DeviceHome.TapThrough("Settings have been successfully saved to file.", "Save", "Save to File");
        // Retrieving from the device brings back the relay's "1", so a correct load from the file
        // must visibly change the value again.
        DeviceHome.TapThrough("successfully retrieved", "Retrieve", "Retrieve from Device");
        Assert.Equal("1", Value(node, "I> Pickup"));

        Screen.AnswerFileDialog(path);
        Screen.Tap("Retrieve");
        Screen.Tap("Retrieve from Disk");
        // The load first asks for confirmation with the file's name, and OK on the success popup
        // completes the import.
        AppFixture.WaitForLine("Import the settings from \"settings.xml\"");
        DeviceHome.TapThrough("File Load Success !!", "OK");

        Assert.Equal(saved, AppFixture.OnUi(() => Values(node)));
        // 2.5 reaches register 256 as 250, so loading from the file also writes the values to the
        // device.
        Assert.Equal(250, relay.Read(256));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a settings file")]
    public void RetrieveFromDisk_InvalidOrEmptyFile_Fails(string content)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        Open(home, "Protection", "Over Current");
        // GetTempFileName creates the file, which is then overwritten with either an empty text or
        // text that is not XML.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);

        Screen.AnswerFileDialog(path);
        DeviceHome.TapThrough("Failed to load settings. The file is invalid or empty.", "Retrieve", "Retrieve from Disk");
    }

    [Fact]
    public void LoadFromDisk_Offline_SaysDeviceNotConnected()
    {
        // A null port makes DeviceHome mark the device unavailable with an empty port.
        using var home = new DeviceHome(null);
        Open(home, "Protection", "Over Current");
        var path = Path.GetTempFileName();
        // The file is well-formed, so the failure comes from the missing connection, not from
        // parsing, which gives a different message.
        File.WriteAllText(path, "<SettingsFile><ParamValueList><Param Address=\"256\" Value=\"1.5\" /></ParamValueList></SettingsFile>");

        Screen.AnswerFileDialog(path);
        Screen.Tap("Retrieve");
        Screen.Tap("Retrieve from Disk");
        AppFixture.WaitForLine("Import the settings from");
        DeviceHome.TapThrough("Device not connected.", "OK");
    }

    [Fact]
    public void Retrieve_RelayStopped_Fails()
    {
        var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        Open(home, "Protection", "Over Current");
        relay.Dispose();

        // A port that is gone (IOException) first says the device is not connected.
        Screen.Tap("Retrieve");
        Screen.Tap("Retrieve from Device");
        // Waits until either message is on screen and keeps that render, so the branch below can
        // tell which popup came first.
        var lines = AppFixture.WaitFor(() => Screen.Render() is var l && l.Any(t => t.StartsWith("Device not connected.") || t.StartsWith("Failed to retrieve")) ? l : null);
        if (lines.Any(t => t.StartsWith("Device not connected.")))
            Screen.Tap("OK");
        // With no targets, TapThrough only waits for the failure popup and closes it.
        DeviceHome.TapThrough("Failed to retrieve settings. Please check your connection and try again.");
    }

    [Fact]
    public void ParameterGroup_ShowsEightAPage()
    {
        var group = new ParameterGroup("H", Enumerable.Range(0, 17).Select(i => new SettingParameter { ParameterName = $"P{i}" }));
        // 17 parameters at 8 a page make 3 pages of 8, 8 and 1.
        Assert.Equal(("Showing 8 of 17 entries", 3), (group.EntrySummary, group.PageNumbers.Count));
        group.NextPage();
        group.SetPage(3);
        // NextPage moves to page 2, SetPage jumps to 3, and the NextPage on the last page leaves
        // it there, so only P16 is in view.
        group.NextPage();
        Assert.Equal("Showing 1 of 17 entries", group.EntrySummary);
        Assert.Equal("P16", group.PagedParameters.Single().ParameterName);
        // PageNumbers[2] is page 3, the page in view, and it is disabled.
        Assert.False(group.PageNumbers[2].IsEnabled);
    }

    /// <summary>
    /// Single throws when the name is missing or appears in more than one group, which keeps a typo
    /// from silently matching the wrong parameter.
    /// </summary>
    static SettingParameter Param(SettingNodeViewModel node, string name) =>
        node.GroupedParameters.SelectMany(g => g.Parameters).Single(p => p.ParameterName == name);

    static string Value(SettingNodeViewModel node, string name) => AppFixture.OnUi(() => Param(node, name).SelectedValue);

    /// <summary>
    /// Reads bound properties without going to the UI thread, so its callers wrap it in OnUi.
    /// </summary>
    static string Values(SettingNodeViewModel node) =>
        string.Join("|", node.GroupedParameters.SelectMany(g => g.Parameters).Select(p => p.SelectedValue));

    /// <summary>Chooses a node in Device Home's side panel as a user does and returns it.</summary>
    static SettingNodeViewModel Open(DeviceHome home, string category, string node)
    {
        // The page's binding context is the side panel's view model; the cast fails for any other
        // type.
        var vm = (SidePanelNavigationViewModel)AppFixture.OnUi(() => home.Page.BindingContext);
        // Settings and the category are tapped only when they are not yet expanded, so a section
        // left open by an earlier call stays open.
        if (!AppFixture.OnUi(() => vm.IsSettingsExpanded))
            Screen.Tap("Settings");
        if (!AppFixture.OnUi(() => vm.SettingCategories.Single(c => c.CategoryName == category).IsExpanded))
            Screen.Tap(category);
        Screen.Tap(node);
        // Opening is asynchronous; WaitFor treats null as not yet, and returns once the selected
        // node carries the tapped name.
        return AppFixture.WaitFor(() => vm.SelectedNode?.NodeName == node ? vm.SelectedNode : null);
    }
}
