/*
 * Builds the trip-certificate screen for the selected device and writes edited trip values back to
 * it over a serial Modbus link. The constructor loads the device configuration and then calls
 * LoadTrip, which flattens the trip record's categories and nodes into visible parameters and
 * groups them by heading into settings, measurements and results. Editable measured trip times
 * trigger a recalculation of the group's result through CertificateResultCalculator. SetValues
 * shows the shared side-panel loader and runs SaveTripToDeviceAsync off the UI thread, which sends
 * one write-single-register request per parameter and reports progress. ClearValues, ResetValues
 * and Reset work on the same TripGroups collection that LoadTrip replaces.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Models;
using DalneVel.Library.Models.Trip;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Messages;
using DalneVel.Views.CommonNavigation;
using Serilog;
using System.Collections.ObjectModel;
using System.IO.Ports;

namespace DalneVel.ViewModels.TripCertificateViewModel
{
    public partial class TripCertificateViewModels : ObservableObject
    {
        /// <summary>
        /// Source of both the device configuration and the trip record; Reset reloads its
        /// configuration before rebuilding the groups.
        /// </summary>
        private readonly IDeviceModelDetailService _deviceModelDetail;

        /// <summary>
        /// Replaced as a whole by each LoadTrip call and emptied by Reset; holds only groups that
        /// have at least one setting, measurement or result.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TripGroupModel> _tripGroups;

        /// <summary>
        /// Only Reset writes to this property in the code shown, setting it to an empty string.
        /// </summary>
        [ObservableProperty]
        private string _categoryName;

        public TripCertificateViewModels(IDeviceModelDetailService deviceModelDetail)
        {
            // Configuration for the selected device database is loaded before LoadTrip, which then
            // reads the trip record from this same service.
            _deviceModelDetail = deviceModelDetail;

            _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName, null);
            LoadTrip();
        }

        private void LoadTrip()
        {
            // A null record, or null categories, nodes or parameter lists at any level, leaves
            // allParams empty, and TripGroups then ends up as an empty collection.
            var trip = _deviceModelDetail.GetTripRecord();

            var allParams = trip?.TripGroupRegAddress?.SettingCategory?
                .SelectMany(cat => cat.SettingNode ?? new List<TripNodeModel>())
                .SelectMany(node => node.ParmList ?? new List<TripParamModel>())
                .ToList() ?? new List<TripParamModel>();

            // Hidden parameters are left out of the three display collections, but they stay in
            // allParams and so in each group's AllParameters. Blank or whitespace headings all
            // fall into one group keyed "No Heading".
            var flatList = allParams
                .Where(p => p.IsVisible)
                .GroupBy(p => string.IsNullOrWhiteSpace(p.Heading) ? "No Heading" : p.Heading)
                .Select(g =>
                {
                    // The same parameter object can land in more than one collection. Initializers
                    // run in order, so Results is built last and its DisplayValue assignment
                    // overwrites the one set for Settings.
                    var group = new TripGroupModel
                    {
                        Heading = g.Key,
                        Settings = new ObservableCollection<TripParamModel>(
                            g.Where(p => p.Address != "00" && p.Address != "0")
                             .Select(p =>
                             {
                                 // Settings holds every visible parameter of the heading except
                                 // those at address "0" or "00".
                                 p.DisplayValue = CalculateDisplayValue(p);
                                 return p;
                             })
                        ),
                        Measurements = new ObservableCollection<TripParamModel>(
                            g.Where(p =>
                                p.ParameterName.Contains("R-PhaseCurrent", StringComparison.OrdinalIgnoreCase) ||
                                p.ParameterName.Contains("Y-PhaseCurrent", StringComparison.OrdinalIgnoreCase) ||
                                p.ParameterName.Contains("B-PhaseCurrent", StringComparison.OrdinalIgnoreCase))
                             .Select(p =>
                             {
                                 // Measurements are picked only by a phase-current name, whatever
                                 // their address.
                                 p.DisplayValue = CalculateDisplayValue(p);
                                 return p;
                             })
                        ),
                        Results = new ObservableCollection<TripParamModel>(
                            g.Where(p =>
                                p.ParameterName.Contains("Actual Trip Time", StringComparison.OrdinalIgnoreCase) ||
                                p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase) ||
                                string.IsNullOrWhiteSpace(p.Value) ||
                                p.Value.Equals("CAL", StringComparison.OrdinalIgnoreCase) ||
                                p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase))
                             .Select(p =>
                             {
                                 // Results take measured and actual trip times, anything with a
                                 // blank value or a value of "CAL", and the "Result" entry itself.
                                 // Measured trip times become user-editable, seeded from the
                                 // device value.
                                 if (p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase))
                                 {
                                     p.IsEditable = true;
                                     p.UserValue = p.Value;
                                     // Subscribe to changes in UserValue for recalculation
                                     p.UserValueChanged += (s, e) => {
                                         // Find the group's parameters
                                         var groupParams = allParams.Where(ap => ap.Heading == g.Key || (string.IsNullOrWhiteSpace(ap.Heading) && g.Key == "No Heading")).ToList();
                                         // The handler filters allParams again each time it fires,
                                         // so it sees the captured list, not a later reload.
                                         RecalculateResult(groupParams);
                                     };
                                 }
                                 else if (p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase))
                                 {
                                     // The result text stays empty until RecalculateResult fills
                                     // it.
                                     p.DisplayValue = string.Empty;
                                     p.IsEditable = false;
                                 }
                                 else
                                 {
                                     p.DisplayValue = CalculateDisplayValue(p);
                                     p.IsEditable = false;
                                 }
                                 return p;
                             })
                        )
                    };
                    // Matches headings the same way as the grouping, so a blank-heading parameter
                    // joins "No Heading". This list, not Settings, is what SaveTripToDeviceAsync
                    // writes.
                    group.AllParameters = allParams.Where(ap => ap.Heading == g.Key || (string.IsNullOrWhiteSpace(ap.Heading) && g.Key == "No Heading")).ToList();
                    return group;
                })
                .Where(g => g.Settings.Any() || g.Measurements.Any() || g.Results.Any())
                .ToList();

            TripGroups = new ObservableCollection<TripGroupModel>(flatList);
        }

        private string CalculateDisplayValue(TripParamModel param)
        {
            // An IsExit of 1 shows "Off" whatever the stored value is.
            if (param.IsExit == 1)
            {
                return "Off";
            }
            if (string.IsNullOrWhiteSpace(param.ShowList))
            {
                // Use factor, divison, and offset to calculate value
                double scaled = CertificateResultCalculator.GetScaledValue(param.Value, param.Factor, param.Divison, param.Offset);
                // With no option list the raw value is scaled by factor, division and offset, and
                // formatted with at most two decimals. The trailing space is trimmed when the unit
                // is empty.
                return $"{scaled:0.##} {param.Unit}".Trim();
            }

            if (!param.ShowList.Contains("#"))
            {
                // An option list without '#' is a single fixed label shown as is.
                return param.ShowList;
            }

            var parts = param.ShowList.Split('#');
            // With ShowList "Low#Mid#High", Value "2" shows "High". Value "5", "-1" or "abc" fails
            // the range or parse check and falls through to the scaled number.
            if (int.TryParse(param.Value, out int index) && index >= 0 && index < parts.Length)
                return parts[index];

            // If ShowList is present but not indexable, fall back to scaled value
            double fallback = CertificateResultCalculator.GetScaledValue(param.Value, param.Factor, param.Divison, param.Offset);
            return $"{fallback:0.##} {param.Unit}".Trim();
        }

        /// <summary>
        /// Recalculates the Result parameter for a group.
        /// </summary>
        private void RecalculateResult(List<TripParamModel> groupParams)
        {
            // Passes GetScaledValue as the scaling function so the result uses the same scaling as
            // the displayed values.
            CertificateResultCalculator.RecalculateResult(groupParams, CertificateResultCalculator.GetScaledValue);
        }

        [RelayCommand]
        private async Task SetValues(TripGroupModel group)
        {

            // Returns before the loader is shown when no group is passed or the side panel has no
            // loader.
            if (group == null)
                return;

            // Gather all parameters to write (settings, measurements, results)
            var allParamsToWrite = group.Settings.Concat(group.Measurements).Concat(group.Results).ToList();
            SidePanelNavigation page = SidePanelNavigation.Instance;
            if (page?.Loader == null) { return; }
            page.Loader.IsVisible = true;
            // Waits half a second after showing the loader before the save starts.
            await Task.Delay(500); 
            try
            {
                var viewModel = page.BindingContext as DalneVel.ViewModels.NavigationViewModels.SidePanelNavigationViewModel;
                var progress = page.DisplayProgressPercentage(viewModel);

                // Task.Run moves the serial writes off the UI thread. The popup reflects only the
                // returned flag, which is true once any single write gets a response.
                bool success = await Task.Run(() => SaveTripToDeviceAsync(group, progress));
                await page.ShowSuccessPopupWithOverlayAsync(success ? $"Values for '{group.Heading}' saved to device." : $"Failed to save values for '{group.Heading}'. Please check your connection and try again.",success ? "Success" : "Error");
            }
            catch (Exception ex)
            {
                // An exception here is logged only and no popup is shown. The finally block still
                // hides the loader and zeroes its progress.
                Log.Error(ex, "Error while saving group values.");
            }
            finally
            {
                page.Loader.IsVisible = false;
                page.Loader.Progress = 0;
            }
        }

        public async Task<bool> SaveTripToDeviceAsync(TripGroupModel group, IProgress<double> progress = null)
        {
            // Returns false without opening a port when no port is selected or the group has no
            // settings, even though the parameters written come from AllParameters.
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
                return false;

            if (group == null || group.Settings == null || !group.Settings.Any())
                return false;

            var parameters = group.AllParameters
                .Where(p => p.Address != "0" && p.Address != "00")
                .ToList();
            if (!parameters.Any())
                return false;

            // The port is opened at 9600 baud, 8 data bits, no parity and one stop bit.
            var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort, 9600, Parity.None, 8, StopBits.One);
            try
            {
                bool anySuccess = false;
                int total = parameters.Count;
                int sentCount = 0;
                try
                {
                    modbusService.Open();
                    foreach (var param in parameters)
                    {
                        // Blank values are skipped without being counted, as are unparsable
                        // addresses and values. Progress is measured against every parameter, so
                        // skips keep it short of 100.
                        if (string.IsNullOrWhiteSpace(param.Value))
                            continue;

                        // Addresses are read as decimal text, so "300" becomes register 300, which
                        // is sent as bytes 0x01 and 0x2C.
                        if (!ushort.TryParse(param.Address, out ushort registerAddress))
                        {
                            Log.Warning("Skipping invalid address '{Address}' for parameter {Name}", param.Address, param.ParameterName);
                            continue;
                        }

                        ushort value;

                        if (param.IsExit == 1 && param.Value.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                        {
                            // A disabled exit parameter is written as 0xFFFF.
                            value = 0xFFFF;
                        }
                        else if (!string.IsNullOrWhiteSpace(param.ShowList))
                        {
                            // Value holds the option's index as the model stores it, or its label.
                            var options = param.ShowList.Split('#');
                            // A label is encoded as its position: with "Low#High", Value "High"
                            // writes 1. Text that is not a label but parses as a number is written
                            // as that number without a range check, and anything else writes 0.
                            int index = Array.IndexOf(options, param.Value);
                            value = (ushort)(index >= 0 ? index : ushort.TryParse(param.Value, out var rawIndex) ? rawIndex : 0);
                        }
                        else if (!ushort.TryParse(param.Value, out value))
                        {
                            if (double.TryParse(param.Value, out double parsed))
                            {
                                // Non-integer text is rounded after clamping to 0–65535: "12.6"
                                // writes 13, "-3" writes 0, and "70000" writes 65535.
                                value = (ushort)Math.Round(Math.Max(0, Math.Min(ushort.MaxValue, parsed)));
                            }
                            else
                            {
                                Log.Warning("Could not parse value '{Val}' for parameter {Name}", param.Value, param.ParameterName);
                                continue;
                            }
                        }

                        // Build Modbus command to write the value to the register
                        byte slaveId = 100; // Adjust as needed
                        // A Modbus write-single-register request is slave id, function code, then
                        // the register address and the value, each high byte first.
                        byte functionCode = 6; // Write Single Holding Register
                        byte[] command = {
                            slaveId,
                            functionCode,
                            (byte)(registerAddress >> 8), 
                            (byte)(registerAddress & 0xFF),
                            (byte)(value >> 8), 
                            (byte)(value & 0xFF)
                        };

                        // A null response counts as a failed write and marks the device
                        // disconnected. Any non-null response marks it connected and makes the
                        // whole save report success.
                        var response = modbusService.SendCommandWithRetries(command);
                        if (response != null)
                        {
                            anySuccess = true;
                            DeviceStatusNotifier.SetConnected();
                            Log.Information("Wrote value {Value} to address {Address}.", value, registerAddress);
                        }
                        else
                        {
                            Log.Warning("Write failed for address {Address}.", registerAddress);
                            DeviceStatusNotifier.SetDisconnected();
                        }

                        sentCount++;
                        progress?.Report((double)sentCount / total * 100);
                        // Each sent write is followed by a 200 ms pause before the next one.
                        await Task.Delay(200);
                    }
                }
                catch (IOException ioEx)
                {
                    // An I/O error stops the loop. The save then returns false even if earlier
                    // writes succeeded.
                    DeviceStatusNotifier.SetDisconnected();
                    Log.Error(ioEx, "Device disconnected.");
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
                    // The port is closed whether the loop finished or threw. The outer finally
                    // then disposes the service if it is disposable.
                    modbusService.Close();
                }

                return anySuccess;
            }
            finally
            {
                (modbusService as IDisposable)?.Dispose();
            }
        }

        [RelayCommand]
        private void ClearValues()
        {
            foreach (var group in TripGroups)
            {
                // Only measured trip times are cleared; they are the user-editable results, each
                // hooked by LoadTrip to recalculate its group's result.
                foreach (var param in group.Results.Where(p => p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase)))
                {
                    param.UserValue = string.Empty;
                }
            }
        }

        [RelayCommand]
        private void ResetValues()
        {
            // Rebuilds the groups from the trip record already loaded, which discards user edits,
            // without reloading the device configuration.
            LoadTrip();
        }

        public void Reset()
        {
            // Unlike ResetValues, this reloads the configuration for the currently selected device
            // database before rebuilding, so it picks up a change of device.
            TripGroups.Clear();
            CategoryName = string.Empty;
            _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName, null);
            LoadTrip();
        }
    }
}
