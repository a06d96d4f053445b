using DalneVel.Library.Context;
using DalneVel.Tests.Support;
using Xunit;

namespace DalneVel.Tests.Records;

/// <summary>
/// Event and fault records opened from the Device Home side panel: record numbers chosen one at a
/// time are read from the relay into table rows in number order, and exported to CSV.
/// </summary>
[Collection("App")]
public class RecordsTests(AppFixture app)
{
    /// <summary>Chooses the record number in the dropdown and taps the read button.</summary>
    static void Read(int number)
    {
        AppFixture.Screen.Tap("RecordNumberButton");
        AppFixture.Screen.Select("RecordNumberList", number.ToString());
        AppFixture.Screen.Tap("Read Record");
    }

    /// <summary>The table rows as shown: each "- n" item with its cells.</summary>
    static List<string> Rows()
    {
        var rows = new List<string>();
        foreach (var line in AppFixture.Screen.Render())
            if (line.StartsWith("- "))
                rows.Add(line[2..]);
            else if (line.StartsWith("  ") && rows.Count > 0)
                rows[^1] += "," + line.Trim();
        return rows;
    }

    [Theory]
    [InlineData("Event Records", 3, 1, -1,
        "1,12/03/2024 09:15:02,Power On,System",
        "3,14/03/2024 16:05:11,Breaker Opened,Breaker",
        "S.No,Date & Time,Event,Category")]
    [InlineData("Fault Records", 2, 1, 1521,
        "1,14/03/2024 16:05:10,I> Trip,Phase Fault,3.45,3.52,3.38",
        "2,02/04/2024 11:42:37,E> Trip,Earth Fault,1.2,1.18,1.25",
        "S.No,Date & Time,Fault,Type,IR (A),IY (A),IB (A)")]
    public void TwoRecords_AreShownInNumberOrder_AndExportedToCsv(string page, int first, int second, int counterRegister,
        string firstRow, string secondRow, string header)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        AppFixture.Screen.Tap(page);

        Read(first);
        Read(second);

        Assert.Equal(new[] { firstRow, secondRow }, Rows());
        Assert.True(SelectedDeviceContext.IsDeviceAvailable);
        if (counterRegister > 0)    // faults write the chosen number before reading the record
            Assert.Equal(second, relay.Read(counterRegister));

        var csv = Path.Combine(Directory.CreateTempSubdirectory("records-csv-").FullName, "records");
        AppFixture.Screen.AnswerFileDialog(csv);
        AppFixture.Screen.Tap("Export");
        AppFixture.WaitForLine("Export completed successfully.");
        AppFixture.Screen.Tap("OK");
        var lines = File.ReadAllLines(csv + ".csv");
        Assert.Equal(header, lines[0]);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith(firstRow.Split(',')[0] + ",", lines[1]);
        Assert.StartsWith(secondRow.Split(',')[0] + ",", lines[2]);

        AppFixture.Screen.AnswerFileDialog(null);   // cancel: nothing written, no message
        AppFixture.Screen.Tap("Export");
        Thread.Sleep(300);
        Assert.DoesNotContain(AppFixture.Screen.Render(), l => l.Contains("Export completed"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(csv)));
    }

    [Theory]
    [InlineData("Event Records")]
    [InlineData("Fault Records")]
    public void NoNumberChosen_ShowsNoSelection_AndAStoppedRelayGoesDisconnected(string page)
    {
        var gone = Relay.Start();
        gone.Dispose();
        using var home = new DeviceHome(gone.Path);
        AppFixture.Screen.Tap(page);

        AppFixture.Screen.Tap("Read Record");
        Assert.Contains(AppFixture.Screen.Render(), l => l.StartsWith("No record selected."));
        Assert.True(SelectedDeviceContext.IsDeviceAvailable);    // nothing was sent

        Read(1);
        Assert.False(SelectedDeviceContext.IsDeviceAvailable);
        Assert.Empty(Rows());
    }
}
