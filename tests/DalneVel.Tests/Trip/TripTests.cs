/*
 * Checks the trip time test, trip certificate and calibration certificate views on Device Home
 * against a relay, and also checks their result calculator and entry handlers directly. Groups
 * maps a view's heading to the TripGroups of its view model in MauiProgram's service provider. The
 * UI tests edit the first group's settings through that collection, type a measured time on the
 * text screen, and then read the registers that Set Values wrote. The calculator and entry tests
 * build rows or views in memory, and call the views' private handlers by reflection on the UI
 * thread.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using DalneVel.Helper;
using DalneVel.Library.Helper.MasterConverter;
using DalneVel.Library.Models.Trip;
using DalneVel.Tests.Support;
using DalneVel.ViewModels;
using DalneVel.ViewModels.TripCertificateViewModel;
using DalneVel.Views.MasterView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;
using CalibrationView = DalneVel.Views.CalibrationCertificateView.CalibrationCertificateView;

namespace DalneVel.Tests.Trip;

/// <summary>
/// Trip time test, trip certificate and calibration certificate on Device Home against the relay
/// stand-in: a typed measured time recomputes the group's results, Set Values writes the group's
/// settings, a stopped relay fails it; CertificateResultCalculator and the entries' input rules.
/// </summary>
[Collection("App")]
public class TripTests(AppFixture app)
{
    /// <summary>
    /// Any name other than the first two falls through to the calibration view model.
    /// </summary>
    static ObservableCollection<TripGroupModel> Groups(string view) => view switch
    {
        "Trip Time Test" => MauiProgram.ServiceProvider.GetRequiredService<TripViewModel>().TripGroups,
        "Trip Certificate" => MauiProgram.ServiceProvider.GetRequiredService<TripCertificateViewModels>().TripGroups,
        _ => MauiProgram.ServiceProvider.GetRequiredService<CalibraionViewModel>().TripGroups
    };

    /// <summary>
    /// Actual trip times: 3 s, 1.5 s, 1 s; limits 5 % / 0.04 s, 5 % / 0.04 s, 2 % / 0.02 s. The
    /// second setting is a list setting holding its option's index, as the model stores it.
    /// </summary>
    [Theory]
    [InlineData("Trip Time Test", "I> Trip Time Test", 1536, "3.10", "PASS")]
    [InlineData("Trip Certificate", "I> Trip Certificate", 1552, "1.70", "FAIL")]
    [InlineData("Calibration Certificate", "Phase Current Calibration", 1792, "1.01", "PASS")]
    public void SetValues_WritesTheGroupToTheRelay(string view, string heading, int address, string measured, string result)
    {
        using var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        AppFixture.Screen.Tap(view);
        AppFixture.Screen.Tap(heading);
        AppFixture.OnUi(() =>
        {
            var settings = Groups(view)[0].Settings;
            // Setting 0 is sent as its raw value 321 to the group's first address.
            settings[0].Value = "321";
            // A list is supplied only when the model has none, with options separated by "#", so
            // that index 2 has an option to name.
            if (string.IsNullOrEmpty(settings[1].ShowList))
                settings[1].ShowList = "R Phase#Y Phase#B Phase";
            return settings[1].Value = "2";
        });

        AppFixture.Screen.Type("MeasuredTripTime", measured);
        var lines = AppFixture.Screen.Render();
        Assert.Contains("    [MeasuredTripTime] " + measured, lines);
        // The line after "  - Result" holds the result. Case 1: |3.10 − 3| = 0.10 s, 3.3 % within
        // 5 %, so PASS. Case 2: 0.20 s and 13.3 % are over both limits, so FAIL. Case 3: 0.01 s
        // and 1 % are within both, so PASS.
        Assert.Equal(result, lines[lines.ToList().IndexOf("  - Result") + 1].Trim());

        DeviceHome.TapThrough($"Values for '{heading}' saved to device.", "Set Values");
        Assert.Equal(321, relay.Read(address));
        Assert.Equal(2, relay.Read(address + 1));

        // Clear empties the measured time entry, leaving only its label.
        AppFixture.Screen.Tap("Clear");
        Assert.Contains("    [MeasuredTripTime] ", AppFixture.Screen.Render());
    }

    [Theory]
    [InlineData("Trip Time Test", "I> Trip Time Test")]
    [InlineData("Trip Certificate", "I> Trip Certificate")]
    [InlineData("Calibration Certificate", "Phase Current Calibration")]
    public void SetValues_RelayStopped_Fails(string view, string heading)
    {
        var relay = Relay.Start();
        using var home = new DeviceHome(relay.Path);
        // The relay is stopped after Device Home opens, so the device is still marked available
        // but its port is gone.
        relay.Dispose();
        AppFixture.Screen.Tap(view);
        AppFixture.Screen.Tap(heading);

        DeviceHome.TapThrough($"Failed to save values for '{heading}'. Please check your connection and try again.", "Set Values");
    }

    /// <summary>Actual 2.00 s (raw 200 / 100), limits 5 % and 0.05 s: either within its limit passes.</summary>
    [Theory]
    [InlineData("2.08", "4 %", "0.08 s", "PASS", "#1D5F45", "#E5F6F0")]
    [InlineData("1.95", "2.5 %", "0.05 s", "PASS", "#1D5F45", "#E5F6F0")]
    [InlineData("2.2", "10 %", "0.2 s", "FAIL", "#B42318", "#FFECEC")]
    [InlineData("2.1", "5 %", "0.1 s", "PASS", "#1D5F45", "#E5F6F0")]
    public void CertificateResultCalculator_ComputesErrorsAndResult(string measured, string errorPercent, string errorSeconds, string result, string text, string background)
    {
        // Local row builder; Divison defaults to "1", meaning an unscaled value.
        TripParamModel Row(string name, string value, string unit = null, string division = "1") =>
            new() { ParameterName = name, Value = value, Unit = unit, Divison = division };
        // The calculator reads rows 0, 1, 4 and 5 and fills in rows 2, 3 and 6.
        var rows = new List<TripParamModel>
        {
            Row("Actual Trip Time", "200", "s", "100"), Row("Measured Trip Time", "", "s"), Row("Error", "", "%"), Row("Error", "", "s"),
            Row("Error Percent Limit", "5", "%"), Row("Error Second Limit", "5", "s", "100"), Row("Result", "")
        };
        rows[1].UserValue = measured;

        CertificateResultCalculator.RecalculateResult(rows, CertificateResultCalculator.GetScaledValue);

        // Case 1: 2.08 − 2.00 = 0.08 s exceeds 5 / 100 = 0.05 s, but 4 % is within 5 %, so PASS.
        // Case 4: 5 % equals the limit and still passes.
        Assert.Equal([errorPercent, errorSeconds, result], rows.Skip(2).Take(2).Append(rows[6]).Select(r => r.DisplayValue));
        Assert.Equal(Color.FromArgb(text), new ResultTextColorConverter().Convert(result, typeof(Color), null, CultureInfo.InvariantCulture));
        Assert.Equal(Color.FromArgb(background), new ResultBackgroundColorConverter().Convert(result, typeof(Color), null, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Each view's entry rules: while typing, digits and one dot, 3 whole digits, 2 decimals (6
    /// digits without a dot); on leaving, clamped to 999.99 / 999999 and formatted. typed null: the
    /// text is there without typing (as "1000000" can only be). culture: the UI culture, where a
    /// comma is the decimal separator, the dot still is; the result calculator reads what is left.
    /// </summary>
    [Theory]
    [MemberData(nameof(EntryCases))]
    public void Entry_KeepsItsInputRules(Type view, string typed, string text, string left, string culture)
    {
        DalneVel.Library.Context.SelectedDeviceContext.SelectedDeviceDbName = "DVR-9000-SAMPLE";
        var content = AppFixture.OnUi(() => (ContentView)MauiProgram.ServiceProvider.GetRequiredService(view));
        var entry = AppFixture.OnUi(() => new Entry { Text = text });
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // CurrentCulture belongs to a thread, so it is read and changed on the UI thread, where
        // the handlers run.
        var uiCulture = AppFixture.OnUi(() => CultureInfo.CurrentCulture);
        AppFixture.OnUi(() => CultureInfo.CurrentCulture = culture == null ? uiCulture : new CultureInfo(culture));
        try
        {
            if (typed != null)
            {
                // The handler is attached before Text is set, so setting the typed text runs
                // OnUserValueChanged, which rewrites the text.
                entry.TextChanged += (s, e) => view.GetMethod("OnUserValueChanged", flags).Invoke(content, [s, e]);
                AppFixture.OnUi(() => entry.Text = typed);
                Assert.Equal(text, AppFixture.OnUi(() => entry.Text));
            }
            // The void handler's Invoke returns null; "?? entry" gives the lambda a non-null
            // result.
            AppFixture.OnUi(() => view.GetMethod("OnUserValueUnfocused", flags).Invoke(content, [entry, new FocusEventArgs(entry, false)]) ?? entry);
            Assert.Equal(left, AppFixture.OnUi(() => entry.Text));
            // Whatever is left after leaving the entry must parse to the same number through the
            // calculator's own parsing.
            Assert.Equal(double.Parse(left, CultureInfo.InvariantCulture), AppFixture.OnUi(() => CertificateResultCalculator.GetScaledValue(entry.Text, "1", "1", "0")));
        }
        finally
        {
            // Restoring the culture in finally keeps a failed assert from leaving de-DE on the UI
            // thread for the other tests in the collection.
            AppFixture.OnUi(() => CultureInfo.CurrentCulture = uiCulture);
        }
    }

    public static TheoryData<Type, string, string, string, string> EntryCases()
    {
        var data = new TheoryData<Type, string, string, string, string>();
        foreach (var view in new[] { typeof(TripTimeTest), typeof(TripView), typeof(CalibrationView) })
        {
            // Case 1: of "12345" only "123" is kept, and of "678" only "67" is kept. Case 2: the
            // letter and the second dot are dropped.
            data.Add(view, "12345.678", "123.67", "123.67", null);
            data.Add(view, "a1.2.3", "1.23", "1.23", null);
            data.Add(view, "1234567", "123456", "123456", null);
            // A trailing dot survives typing and is formatted to two decimals on leaving;
            // "1000000" cannot be typed, so it starts as the text and is clamped to 999999.
            data.Add(view, "5.", "5.", "5.00", null);
            data.Add(view, null, "1000000", "999999", null);
            data.Add(view, "1.5", "1.5", "1.50", "de-DE");
        }
        return data;
    }
}
