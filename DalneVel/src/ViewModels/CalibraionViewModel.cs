/*
 * Builds the calibration certificate from the Calibration record of the selected model's
 * configuration. Each visible parameter gets a display value and goes into one or more of three
 * lists: settings, measurements and results. The constructor and Reset both load the configuration
 * before building the groups, because LoadCalibration reads the record from what was last loaded.
 * Editable measured-trip-time entries recalculate their group's result whenever the user changes
 * them. SetValues sends a group through the trip certificate view model's save, using the side
 * panel page's loader, progress and popup.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Models.Trip;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.ViewModels.TripCertificateViewModel;
using DalneVel.Views.CommonNavigation;
using Serilog;

namespace DalneVel.ViewModels;

/// <summary>
/// The calibration certificate: the model's Calibration section grouped by heading as the trip
/// certificate groups the Trip section, with the same results and the same writes.
/// </summary>
public partial class CalibraionViewModel : ObservableObject
{
    /// <summary>
    /// Holds the configuration that was last loaded. GetCalibrationRecord reads from it, so
    /// LoadDeviceConfiguration must run before every LoadCalibration.
    /// </summary>
    private readonly IDeviceModelDetailService _deviceModelDetail;

    /// <summary>
    /// The view binds to this collection; each LoadCalibration replaces it with a new one.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TripGroupModel> _tripGroups;

    [ObservableProperty] private string _categoryName;

    public CalibraionViewModel(IDeviceModelDetailService deviceModelDetail)
    {
        _deviceModelDetail = deviceModelDetail;
        // The configuration is loaded first so the calibration record exists when LoadCalibration
        // runs.
        _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadCalibration();
    }

    private void LoadCalibration()
    {
        // A null at any level (record, address group, category list, nodes or parameter lists)
        // counts as empty. A model with no Calibration section therefore yields no groups instead
        // of throwing.
        var allParams = _deviceModelDetail.GetCalibrationRecord()?.TripGroupRegAddress?.SettingCategory?
            .SelectMany(cat => cat.SettingNode ?? new List<TripNodeModel>())
            .SelectMany(node => node.ParmList ?? new List<TripParamModel>())
            .ToList() ?? new List<TripParamModel>();

        // Grouping and groupParams both use this key, so a blank-headed parameter lands in the
        // same "No Heading" group either way.
        static string HeadingOf(TripParamModel p) => string.IsNullOrWhiteSpace(p.Heading) ? "No Heading" : p.Heading;

        // Only visible parameters are grouped and formatted. The final filter drops any heading
        // whose settings, measurements and results lists all come out empty.
        TripGroups = new ObservableCollection<TripGroupModel>(allParams
            .Where(p => p.IsVisible)
            .GroupBy(HeadingOf)
            .Select(g =>
            {
                // This takes every parameter with the heading, hidden ones included. So the result
                // recalculation and AllParameters see the whole group, not just the visible rows.
                var groupParams = allParams.Where(p => HeadingOf(p) == g.Key).ToList();
                foreach (var p in g)
                {
                    p.DisplayValue = CalculateDisplayValue(p);
                    // Only names containing "Measured Trip Time" are editable; every other
                    // parameter is read-only.
                    p.IsEditable = p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase);
                    if (p.IsEditable)
                    {
                        // The user's entry starts at the device value. Every later change
                        // recalculates the group's result from the scaled values of all its
                        // parameters.
                        p.UserValue = p.Value;
                        p.UserValueChanged += (s, e) => CertificateResultCalculator.RecalculateResult(groupParams, CertificateResultCalculator.GetScaledValue);
                    }
                    else if (p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase))
                        p.DisplayValue = string.Empty;
                }

                // One parameter can appear in several lists. Settings takes any address other than
                // "0" or "00". Measurements takes R/Y/B phase currents. Results takes actual trip
                // times, editable entries, empty or "CAL" values and the Result row.
                return new TripGroupModel
                {
                    Heading = g.Key,
                    Settings = new ObservableCollection<TripParamModel>(g.Where(p => p.Address != "00" && p.Address != "0")),
                    Measurements = new ObservableCollection<TripParamModel>(g.Where(p =>
                        p.ParameterName.Contains("R-PhaseCurrent", StringComparison.OrdinalIgnoreCase) ||
                        p.ParameterName.Contains("Y-PhaseCurrent", StringComparison.OrdinalIgnoreCase) ||
                        p.ParameterName.Contains("B-PhaseCurrent", StringComparison.OrdinalIgnoreCase))),
                    Results = new ObservableCollection<TripParamModel>(g.Where(p =>
                        p.ParameterName.Contains("Actual Trip Time", StringComparison.OrdinalIgnoreCase) ||
                        p.IsEditable ||
                        string.IsNullOrWhiteSpace(p.Value) ||
                        p.Value.Equals("CAL", StringComparison.OrdinalIgnoreCase) ||
                        p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase))),
                    AllParameters = groupParams
                };
            })
            .Where(g => g.Settings.Any() || g.Measurements.Any() || g.Results.Any()));
    }

    /// <summary>
    /// "Off" for IsExit, a ShowList label by index (or the fixed label), else the scaled value
    /// with its unit.
    /// </summary>
    private static string CalculateDisplayValue(TripParamModel param)
    {
        // An IsExit of 1 overrides both the label list and the number.
        if (param.IsExit == 1)
            return "Off";
        if (!string.IsNullOrWhiteSpace(param.ShowList))
        {
            // A ShowList without '#' is a fixed label, shown whatever the value is.
            if (!param.ShowList.Contains('#'))
                return param.ShowList;
            // The value is an index into the '#'-separated labels. For example, "Off#On" with
            // Value "1" gives "On". A non-numeric or out-of-range value falls through to the
            // scaled number.
            var parts = param.ShowList.Split('#');
            if (int.TryParse(param.Value, out int index) && index >= 0 && index < parts.Length)
                return parts[index];
        }

        double scaled = CertificateResultCalculator.GetScaledValue(param.Value, param.Factor, param.Divison, param.Offset);
        // The format keeps at most two decimals, so 12.5 with unit "ms" shows "12.5 ms". Trim
        // drops the trailing space when Unit is empty.
        return $"{scaled:0.##} {param.Unit}".Trim();
    }

    [RelayCommand]
    private async Task SetValues(TripGroupModel group)
    {
        // A null group, for example a command fired without a parameter, does nothing.
        if (group == null)
            return;

        // The loader, progress and popups belong to the side panel page; without that page or its
        // loader nothing is written.
        var page = SidePanelNavigation.Instance;
        if (page?.Loader == null)
            return;
        page.Loader.IsVisible = true;
        // Awaiting after showing the loader yields the UI thread so it can draw the loader before
        // the write begins.
        await Task.Delay(500);
        try
        {
            // Progress is reported through the page, tied to its side panel view model.
            var progress = page.DisplayProgressPercentage(page.BindingContext as SidePanelNavigationViewModel);
            // The write is the trip certificate's: the group's addressed parameters, one 0x06 each.
            var writer = MauiProgram.ServiceProvider.GetRequiredService<TripCertificateViewModels>();
            // Task.Run keeps the device write off the UI thread. A false result shows the error
            // popup, but an exception is only logged and no popup appears.
            bool success = await Task.Run(() => writer.SaveTripToDeviceAsync(group, progress));
            await page.ShowSuccessPopupWithOverlayAsync(success
                    ? $"Values for '{group.Heading}' saved to device."
                    : $"Failed to save values for '{group.Heading}'. Please check your connection and try again.",
                success ? "Success" : "Error");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while saving calibration values.");
        }
        finally
        {
            // Runs on success, failure and exception alike, so the loader never stays up and the
            // next save starts from zero progress.
            page.Loader.IsVisible = false;
            page.Loader.Progress = 0;
        }
    }

    [RelayCommand]
    private void ClearValues()
    {
        // Only the editable result entries are emptied; device values and display values stay as
        // they are.
        foreach (var param in TripGroups.SelectMany(g => g.Results).Where(p => p.IsEditable))
            param.UserValue = string.Empty;
    }

    [RelayCommand]
    private void ResetValues()
    {
        // Rebuilds from the configuration already loaded, without reloading it, so user entries
        // return to the device values.
        LoadCalibration();
    }

    /// <summary>
    /// Called by the side panel when the selected model changes. It reloads the configuration for
    /// the newly selected database and then rebuilds the groups.
    /// </summary>
    public void Reset()
    {
        TripGroups.Clear();
        CategoryName = string.Empty;
        _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadCalibration();
    }
}
