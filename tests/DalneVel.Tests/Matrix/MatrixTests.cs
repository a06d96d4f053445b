using DalneVel.Library.Json.JModel;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalneVel.Tests.Matrix;

/// <summary>
/// BO and BI matrix on Device Home against the relay stand-in: Retrieve → Device sets the cells
/// from each row's register bits, Save → Device writes the toggled rows' words, nothing changed
/// says so, and a stopped relay fails the retrieve.
/// </summary>
[Collection("App")]
public class MatrixTests(AppFixture app)
{
    /// <summary>Registers: DO 770 (E> Trip) = 0x0005, 771 (Trip Circuit Fail) = 0x0020; DI 785 (CB Closed Status) = 0x0002.</summary>
    [Theory]
    [InlineData("BO", "[x] E> Trip 1", "[ ] E> Trip 2", "[x] E> Trip 3", "[x] Trip Circuit Fail 6")]
    [InlineData("BI", "[ ] CB Closed Status 1", "[x] CB Closed Status 2", "[ ] CB Closed Status 3", "[x] Remote Reset 3")]
    public void Retrieve_SetsCellsFromRegisterBits(string matrix, params string[] cells)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);

        var lines = DeviceHome.TapThrough($"{matrix} Matrix has been successfully retrieved from the device.",
            $"{matrix} Matrix", "Retrieve", "Retrieve from Device");

        foreach (var cell in cells)
            Assert.Contains("  " + cell, lines);
    }

    [Theory]
    [InlineData("BO", "E> Trip 2", 770, 0x0007)]
    [InlineData("BI", "Remote Trip 4", 784, 0x0009)]
    public void Save_WritesTheToggledWord_ThatARetrieveReturns(string matrix, string cell, int address, int word)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        DeviceHome.TapThrough("successfully retrieved", $"{matrix} Matrix", "Retrieve", "Retrieve from Device");

        AppFixture.Screen.Tap(cell);
        DeviceHome.TapThrough($"{matrix} Matrix has been successfully saved to the device.", "Save", "Save to Device");
        Assert.Equal(word, relay.Read(address));

        // Reset clears every cell; a retrieve brings the saved one back.
        AppFixture.OnUi(() =>
        {
            if (matrix == "BO") MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>().Reset();
            else MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>().Reset();
            return matrix;
        });
        Assert.Contains("  [ ] " + cell, AppFixture.Screen.Render());
        var lines = DeviceHome.TapThrough("successfully retrieved", "Retrieve", "Retrieve from Device");
        Assert.Contains("  [x] " + cell, lines);
    }

    /// <summary>
    /// A DI matrix of 33 columns: a row's word has 16 bits, so column 33 is no bit at all, not bit
    /// 0 (Remote Trip 784 = 0x0001, CB Closed Status 785 = 0x0002).
    /// </summary>
    [Fact]
    public void BI_ColumnsPastTheWordsBits_ReadUnchecked_AndSaveNoBit()
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        AppFixture.Screen.Tap("BI Matrix");
        var rows = AppFixture.OnUi(() =>
        {
            var parameters = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>().VisibleParameters.ToList();
            foreach (var parm in parameters)
                while (parm.BoAssignments.Count < 33)
                    parm.BoAssignments.Add(new BOAssignment { Index = parm.BoAssignments.Count + 1 });
            return parameters;
        });

        DeviceHome.TapThrough("successfully retrieved", "Retrieve", "Retrieve from Device");
        Assert.True(rows[0].BoAssignments[0].IsChecked);
        Assert.False(rows[0].BoAssignments[32].IsChecked);

        AppFixture.OnUi(() => rows[1].BoAssignments[32].IsChecked = true);
        DeviceHome.TapThrough("BI Matrix has been successfully saved to the device.", "Save", "Save to Device");
        Assert.Equal(0x0002, relay.Read(785));
    }

    [Theory]
    [InlineData("BO")]
    [InlineData("BI")]
    public void Save_WithNothingChanged_SaysSo(string matrix)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);

        DeviceHome.TapThrough($"No {matrix} matrix values have been modified to save.", $"{matrix} Matrix", "Save", "Save to Device");
    }

    [Theory]
    [InlineData("BO")]
    [InlineData("BI")]
    public void Retrieve_RelayStopped_Fails(string matrix)
    {
        var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        relay.Dispose();

        DeviceHome.TapThrough("Device not connected.", $"{matrix} Matrix", "Retrieve", "Retrieve from Device");
        DeviceHome.TapThrough($"Failed to retrieve {matrix} Matrix. Please check your connection and try again.");
    }
}
