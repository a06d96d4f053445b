/*
 * Builds the trip-test screen from the selected device's configuration and writes its values back
 * to the device over a serial Modbus link. LoadTrip flattens the trip record's categories and
 * nodes into one parameter list, groups the visible parameters by heading and splits each group
 * into settings, phase-current measurements and results, formatting display values on the way.
 * Editing a Measured Trip Time value recalculates the group's Result through
 * CertificateResultCalculator. The SetValues command shows the side panel loader and runs
 * SaveTripToDeviceAsync, which sends one write-single-register frame per parameter with a usable
 * address. The static SelectedDeviceContext supplies the database name and port, and the
 * configuration must be loaded before LoadTrip runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Models.Common;
using DalneVel.Library.Models.Trip;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Library.Service.Device;
using DalneVel.Messages;
using DalneVel.Views.CommonNavigation;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalneVel.ViewModels.NavigationViewModels;

namespace DalneVel.ViewModels;

public partial class TripViewModel : ObservableObject
{
    /// <summary>
    /// Service that loads the device configuration and hands out the trip record that every rebuild
    /// of the groups reads.
    /// </summary>
    private readonly IDeviceModelDetailService _deviceModelDetail;
    public TripViewModel(IDeviceModelDetailService deviceModelDetail)
    {
        _deviceModelDetail = deviceModelDetail;

        // LoadTrip reads the trip record through this same service, so the configuration for the
        // selected device database is loaded first.
        _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadTrip();
    }

    /// <summary>
    /// Set as a whole new collection by each LoadTrip, so the view rebinds to the rebuilt groups
    /// rather than seeing items added one by one.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TripGroupModel> _tripGroups;
    /// <summary>
    /// In the shown code this is only written by Reset, which empties it.
    /// </summary>
    [ObservableProperty] private string _categoryName;

    private void LoadTrip()
        {
            // Get all parameters from the trip test model
            var trip = _deviceModelDetail.GetTripTestRecord();
            // A null record, address block, category list, node list or parameter list at any
            // level yields an empty list, so the page ends up with no groups instead of throwing.
            var allParams = trip?.TripGroupRegAddress?.SettingCategory?
                .SelectMany(cat => cat.SettingNode ?? new List<TripNodeModel>())
                .SelectMany(node => node.ParmList ?? new List<TripParamModel>())
                .ToList() ?? new List<TripParamModel>();

            // Group by Heading and convert to TripGroupModel
            var groupedData = allParams
                .Where(p => p.IsVisible)
                .GroupBy(p => string.IsNullOrWhiteSpace(p.Heading) ? "No Heading" : p.Heading)
                .Select(g => new TripGroupModel
                {
                    Heading = g.Key,
                    Settings = new ObservableCollection<TripParamModel>(g.Where(p => p.Address != "00" && p.Address != "0")
                        .Select(p =>
                        {
                            // Settings drop parameters whose address is "0" or "00". The
                            // initializer runs Settings, then Measurements, then Results, so a
                            // parameter in several lists keeps the display value set by the last
                            // of them.
                            p.DisplayValue = CalculateDisplayValue(p);
                            return p;
                        })),
                    Measurements = new ObservableCollection<TripParamModel>(
                        g.Where(p => p.ParameterName.Contains("R-PhaseCurrent", StringComparison.OrdinalIgnoreCase) ||
                                     p.ParameterName.Contains("Y-PhaseCurrent", StringComparison.OrdinalIgnoreCase) ||
                                     p.ParameterName.Contains("B-PhaseCurrent", StringComparison.OrdinalIgnoreCase))
                            .Select(p =>
                            {
                                // Measurements take only parameters whose names contain the R-, Y-
                                // or B-PhaseCurrent text, matched without regard to case.
                                p.DisplayValue = CalculateDisplayValue(p);
                                return p;
                            }).ToList()),
                    Results = new ObservableCollection<TripParamModel>(
                        g.Where(p => p.ParameterName.Contains("Actual Trip Time", StringComparison.OrdinalIgnoreCase) ||
                                     p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase) ||
                                     string.IsNullOrWhiteSpace(p.Value) || p.Value.Equals("CAL", StringComparison.OrdinalIgnoreCase) || p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase))
                            .Select(p =>
                            {
                                // Results take trip-time parameters, parameters named Result, and
                                // any parameter whose value is blank or "CAL".
                                if (p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Measured Trip Time is the only result the user can edit, and
                                    // it starts from the record's raw value.
                                    p.IsEditable = true;
                                    p.UserValue = p.Value; // For Measured Trip Time, UserValue is entered value.
                                    // Attach an event so changes trigger an update in the corresponding Result parameter.
                                    p.UserValueChanged += (s, e) =>
                                    {
                                        // The handler captures g, so it recalculates over the
                                        // visible parameters of this heading only, not over the
                                        // hidden ones kept in AllParameters.
                                        var groupParams = g.ToList();
                                        RecalculateResult(groupParams);
                                    };
                                }
                                else if (p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Any display value given to this parameter while Settings was
                                    // built is cleared here and left to RecalculateResult.
                                    p.DisplayValue = string.Empty; // Will be recalculated.
                                    p.IsEditable = false;
                                }
                                else
                                {
                                    p.DisplayValue = CalculateDisplayValue(p);
                                    p.IsEditable = false;
                                }
                                // The same parameter object is returned, so these lists share
                                // instances with allParams and with each other.
                                return p;
                            })),
                    AllParameters = allParams.Where(ap => ap.Heading == g.Key || (string.IsNullOrWhiteSpace(ap.Heading) && g.Key == "No Heading")).ToList()
                })
                .Where(g => g.Settings.Any() || g.Measurements.Any() || g.Results.Any())
                .ToList();

            // Update collection
            TripGroups = [.. groupedData];
        }

        /// <summary>
        /// Processes a parameter's raw value to display based on ShowList, Exit status, Factor, Division, Offset, and Unit.
        /// </summary>
        private string CalculateDisplayValue(TripParamModel param)
        {
            // A parameter flagged as exit shows "Disabled" whatever its value or ShowList.
            if (param.IsExit == 1)
                return "Disabled";

            // Without a ShowList the raw value is scaled by factor, division and offset, then
            // printed with up to two decimals. A scaled 1.5 with unit "A" gives "1.5 A", and Trim
            // removes the trailing space when the unit is empty.
            if (string.IsNullOrWhiteSpace(param.ShowList))
            {
                double scaledValue = CertificateResultCalculator.GetScaledValue(param.Value, param.Factor, param.Divison, param.Offset);
                return $"{scaledValue:0.##} {param.Unit}".Trim();
            }

            // A '#'-separated ShowList is read as an option list indexed by the raw value:
            // "Off#On" with value "1" shows "On".
            if (param.ShowList.Contains("#"))
            {
                var values = param.ShowList.Split('#');
                if (int.TryParse(param.Value, out int index) && index >= 0 && index < values.Length)
                    return values[index];
                else
                {
                    // A value that is not a whole number within the list's range falls back to the
                    // scaled numeric text.
                    double scaledValue = CertificateResultCalculator.GetScaledValue(param.Value, param.Factor, param.Divison, param.Offset);
                    return $"{scaledValue:0.##} {param.Unit}".Trim();
                }
            }
            // A ShowList without '#' is shown as is, ignoring the value.
            return param.ShowList;
        }

        /// <summary>
        /// Recalculates the composite “Result” parameter using helper functions.
        /// </summary>
        private void RecalculateResult(List<TripParamModel> groupParams)
        {
            // Passes the same scaling function that CalculateDisplayValue uses.
            CertificateResultCalculator.RecalculateResult(groupParams, CertificateResultCalculator.GetScaledValue);
        }


        // Commands
        [RelayCommand]
    private async Task SetValues(TripGroupModel group)
    {
        if (group == null) return;

        var groupParams = group.Settings.Concat(group.Measurements).Concat(group.Results).ToList();

        var page = SidePanelNavigation.Instance;
        // Without the side panel or its loader the command returns before anything is written to
        // the device.
        if (page?.Loader == null) return;

        page.Loader.IsVisible = true;

        // Optional UI delay to let loader render
        await Task.Delay(500);

        try
        {
            // If the binding context is not a SidePanelNavigationViewModel, null is passed on to
            // DisplayProgressPercentage.
            var viewModel = page.BindingContext as SidePanelNavigationViewModel;
            var progress = page.DisplayProgressPercentage(viewModel);

            // The serial writes and their 200 ms pauses run on a pool thread. The await then
            // returns here, so the popup is shown after the save completes.
            var success = await Task.Run(() => SaveTripToDeviceAsync(group, progress));

            // Safe to update UI now
            await page.ShowSuccessPopupWithOverlayAsync(
                success
                    ? $"Values for '{group.Heading}' saved to device."
                    : $"Failed to save values for '{group.Heading}'. Please check your connection and try again.",
                success ? "Success" : "Error"
            );
        }
        catch (Exception ex)
        {
            // A failure in the save or the popup is only logged, and no error popup is shown to
            // the user.
            Log.Error(ex, "Error while saving group values.");
        }
        finally
        {
            // Runs on every path after the loader was shown, so it never stays visible after an
            // error.
            page.Loader.IsVisible = false;
            page.Loader.Progress = 0;
        }
    }

    public async Task<bool> SaveTripToDeviceAsync(TripGroupModel group, IProgress<double>? progress = null)
    {
        // Returns false without opening a port when no port is selected, or when the group has no
        // settings, even if it has results.
        if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort)) return false;
        if (group == null || group.Settings == null || !group.Settings.Any()) return false;

        // Prepare commands
        var validParams = group.AllParameters
            .Where(p => p.Address != "0" && p.Address != "00")
            .ToList();

        // Writes come from AllParameters, which also holds hidden parameters and results under
        // this heading, not just the visible settings.
        if (!validParams.Any()) return false;

        // The using declaration disposes the service when the method returns, after the finally
        // block has closed it.
        using var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort);
        bool anySuccess = false;

        try
        {
            modbusService.Open();

            int total = validParams.Count;
            int sentCount = 0;

            foreach (var param in validParams)
            {
                // Blank values are skipped without a write or a progress step.
                if (string.IsNullOrWhiteSpace(param.Value))
                    continue;

                // Parse address
                if (!ushort.TryParse(param.Address, out var address))
                {
                    // Addresses are parsed as plain decimal text, so one outside 0–65535 or
                    // containing letters is skipped.
                    Log.Warning($"Skipping invalid address '{param.Address}' for parameter {param.ParameterName}");
                    continue;
                }

                ushort value;

                // Handle "Disabled" logic
                if (param.IsExit == 1 && param.Value.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                {
                    // The raw value is checked for the literal "Disabled" here, unlike
                    // CalculateDisplayValue, which uses the flag alone.
                    value = 0xFFFF; // Disabled = 65535
                }
                // Handle enum mapping via ShowList
                else if (!string.IsNullOrWhiteSpace(param.ShowList))
                {
                    // A ShowList without '#' splits into a one-item array, so only that exact
                    // label maps to index 0.
                    var enumValues = param.ShowList.Split('#');
                    int mappedIndex = Array.IndexOf(enumValues, param.Value);
                    // Value holds the option's index as the model stores it, or its label. A
                    // label that is not in the ShowList writes index 0 rather than skipping the
                    // parameter, so an unmatched value still reaches the device as its first
                    // option.
                    value = (ushort)(mappedIndex >= 0 ? mappedIndex : ushort.TryParse(param.Value, out var rawIndex) ? rawIndex : 0); // Default to 0 if not found
                }
                else if (!ushort.TryParse(param.Value, out value))
                {
                    // Text that is not a whole number in range is clamped to 0–65535 and rounded:
                    // "12.6" writes 13, "-5" writes 0 and "70000" writes 65535. No scaling is
                    // undone, so the register gets the number as stored.
                    if (double.TryParse(param.Value, out double numValue))
                    {
                        value = (ushort)Math.Round(Math.Max(0, Math.Min(65535, numValue)));
                    }
                    else
                    {
                        Log.Warning($"Could not parse value '{param.Value}' for parameter {param.ParameterName}");
                        continue;
                    }
                }

                // Build Modbus frame manually
                byte slaveAddress = 0x64; // 100 (constant)
                // A frame for register 300 and value 5 reads 64 06 01 2C 00 05 in hex.
                byte functionCode = 0x06; // Write single register

                byte[] rawCommand = new byte[] {
                    slaveAddress,
                    functionCode,
                    (byte)(address >> 8),         // High byte of register address
                    (byte)(address & 0xFF),       // Low byte of register address
                    (byte)(value >> 8),           // High byte of value
                    (byte)(value & 0xFF)          // Low byte of value
                };

                // A null response counts as a failed write, but the loop goes on to the next
                // parameter.
                var response = modbusService.SendCommandWithRetries(rawCommand);

                if (response != null)
                {
                    // One acknowledged write is enough to report the whole group as saved,
                    // unless an error ends the loop.
                    anySuccess = true;
                    // Each reply also updates the shared connection status, so the status reflects
                    // the last write attempted.
                    DeviceStatusNotifier.SetConnected();
                    Log.Information($"Wrote value {value} to address {address}.");
                }
                else
                {
                    Log.Warning($"Write failed for address {address}.");
                    DeviceStatusNotifier.SetDisconnected();
                }

                // Report progress
                sentCount++;
                // Gives the percentage of all valid parameters, but skipped ones add no step, so
                // the value can stop below 100.
                progress?.Report((double)sentCount / total * 100);

                // Spaces consecutive frames 200 ms apart on the open port.
                await Task.Delay(200); // Optional: throttle communication
            }
        }
        catch (IOException ex)
        {
            // An I/O error is treated as a lost device and stops the remaining writes.
            DeviceStatusNotifier.SetDisconnected();
            Log.Error(ex, "Device disconnected.");
            // The parameters after the error were never written, so the save fails.
            anySuccess = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while writing trip data to device.");
            anySuccess = false;
        }
        finally
        {
            // Closes the port on every path once it was created, including when Open throws.
            modbusService.Close();
        }

        return anySuccess;
    }


    /// <summary>
    /// Only the user-entered Measured Trip Time values are emptied. Raw values and the other
    /// parameters keep their state.
    /// </summary>
    [RelayCommand]
    private void ClearValues()
    {
        // Clear values in the current view models
        foreach (var group in TripGroups)
        {
            foreach(var results in group.Results.Where(p => p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase)))
            {
                results.UserValue = string.Empty;
            }
        }
    }

    [RelayCommand]
    private void ResetValues()
    {
        // Rebuilds the groups from the current record without reloading the configuration, which
        // Reset does.
        LoadTrip();
    }

    // reset the page
    public void Reset()
    {
        // Empties the bound collection before rebuilding, so the view is cleared even if the
        // reload throws.
        TripGroups.Clear();
        CategoryName = string.Empty;
        // The selected database may have changed since construction, so the configuration is
        // reloaded before the groups are rebuilt.
        _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadTrip();
    }
}
