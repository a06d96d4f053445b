/*
 * Backs the device settings screens. A category wraps its nodes, and each node keeps only its
 * visible parameters, grouped by heading into groups that page through eight parameters at a time.
 * A node reads all its parameters from the serial port named in SelectedDeviceContext in one
 * Modbus read of holding registers, then writes each changed value back in its own request. The
 * parameters' SelectedValue and OriginalValue connect these steps: the read sets both, edits
 * change SelectedValue, HasPendingChanges compares the two, and each acknowledged write copies
 * SelectedValue into OriginalValue.
 */
using DalneVel.Library.Context;
using System;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Collections.Generic;
using CommunityToolkit.Maui.Core;
using DalneVel.Library.Models.Setting;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DalneVel.Library.Exceptions;
using DalneVel.Messages;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Models.Common;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Helper;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.CompilerServices;

namespace DalneVel.ViewModels.SettingViewModels
{
    public partial class ParameterGroup : ObservableObject
    {
        public string Heading { get; set; }
        public ObservableCollection<SettingParameter> Parameters { get; set; }

        /// <summary>
        /// Number of parameters per page. TotalPages, PagedParameters and the page buttons all
        /// derive from it, so changing it repages every group.
        /// </summary>
        private const int PageSize = 8;


        [ObservableProperty]
        private int currentPage = 1;

        /// <summary>
        /// Rounds up, so 17 parameters give 3 pages. An empty group has 0 pages, which produces no
        /// buttons and makes NextPage and SetPage do nothing.
        /// </summary>
        public int TotalPages => (int)Math.Ceiling(Parameters.Count / (double)PageSize);


        /// <summary>
        /// A new collection is built on each read, holding the slice for CurrentPage. On page 3 of
        /// 17 parameters it skips 16 and takes the last 1. Views see it change only through the
        /// notification raised in OnCurrentPageChanged.
        /// </summary>
        public ObservableCollection<SettingParameter> PagedParameters =>
            new ObservableCollection<SettingParameter>(
                Parameters.Skip((CurrentPage - 1) * PageSize).Take(PageSize));

        /// <summary>
        /// Replaced as a whole by GeneratePageButtons rather than edited in place, so the generated
        /// setter raises the change notice.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PaginationModel> pageNumbers = new ObservableCollection<PaginationModel>();


        /// <summary>
        /// Raises change notices for PagedParameters and EntrySummary, which are computed and have
        /// no setter of their own, then rebuilds the buttons so the current page shows as selected.
        /// </summary>
        partial void OnCurrentPageChanged(int oldValue, int newValue)
        {
            OnPropertyChanged(nameof(PagedParameters));
            OnPropertyChanged(nameof(EntrySummary));
            GeneratePageButtons();
        }

        /// <summary>
        /// Counts only the current slice, for example "Showing 1 of 17 entries" on page 3 of 17.
        /// </summary>
        public string EntrySummary => $"Showing {PagedParameters.Count} of {Parameters.Count} entries";

        /// <summary>
        /// Builds one button per page. The current page's button is marked current and disabled, so
        /// selecting the page already shown cannot be issued again.
        /// </summary>
        private void GeneratePageButtons()
        {
            var pageButtons = new ObservableCollection<PaginationModel>();

            for (int i = 1; i <= TotalPages; i++)
            {
                pageButtons.Add(new PaginationModel
                {
                    PageNumber = i,
                    IsEnabled = i != CurrentPage,
                    IsCurrent = i == CurrentPage
                });
            }

            PageNumbers = pageButtons;
        }

        /// <summary>
        /// Each read of these properties creates a new command bound to the paging methods below.
        /// </summary>
        public ICommand GoToPreviousPageCommand => new Microsoft.Maui.Controls.Command(PreviousPage);
        public ICommand GoToNextPageCommand => new Microsoft.Maui.Controls.Command(NextPage);
        public ICommand GoToPageCommand => new Microsoft.Maui.Controls.Command<int>(SetPage);

        public ParameterGroup(string heading, IEnumerable<SettingParameter> parameters)
        {
            Heading = heading;
            Parameters = new ObservableCollection<SettingParameter>(parameters);
            // Needed here because CurrentPage starts at 1 without a change notification, so
            // OnCurrentPageChanged never builds the first set of buttons.
            GeneratePageButtons();
        }

        public void NextPage()
        {
            // Stops at the last page, so NextPage on the final page leaves CurrentPage unchanged
            // and raises nothing.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
            }
        }

        public void PreviousPage()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
            }
        }

        /// <summary>
        /// Page numbers outside 1 to TotalPages are ignored, so a stale button number cannot select
        /// an empty page.
        /// </summary>
        public void SetPage(int page)
        {
            if (page >= 1 && page <= TotalPages)
            {
                CurrentPage = page;
            }
        }
    }

    public partial class SettingCategoryViewModel : ObservableObject
    {
        public string CategoryName { get; }

        [ObservableProperty]
        private ObservableCollection<SettingNodeViewModel> nodes;

        [ObservableProperty]
        private bool isExpanded;

        [ObservableProperty]
        private bool isSelected;

        /// <summary>
        /// Shows the down arrow while collapsed and the up arrow while expanded.
        /// OnIsExpandedChanged raises its change notice because the property has no setter.
        /// </summary>
        public string NodeArrowIcon
        {
            get
            {
                return IsExpanded == false ? "arrow_down.png" : "arrow_up.png";
            }
        }

        public SettingCategoryViewModel(SettingCategory category)
        {
            CategoryName = category.CategoryName;
            // Wraps each SettingNode in a SettingNodeViewModel, so each node builds its parameter
            // groups and resolves its service when the category is built.
            Nodes = new ObservableCollection<SettingNodeViewModel>(
                category.Node.Select(node => new SettingNodeViewModel(node)));
            IsExpanded = false;
            isSelected = false;
        }

        partial void OnIsExpandedChanged(bool value)
        {
            OnPropertyChanged(nameof(NodeArrowIcon));
        }
    }

    public partial class SettingNodeViewModel : ObservableObject
    {
        public string NodeName { get; }

        [ObservableProperty]
        private ObservableCollection<ParameterGroup> groupedParameters;


        [ObservableProperty]
        private bool isNodeSelected;

        /// <summary>
        /// Resolved from the application's service provider in the constructor. It maps ShowList
        /// lookup keys to labels when reading and from labels to values when writing.
        /// </summary>
        private readonly IDeviceModelDetailService _deviceModelDetail;

        public SettingNodeViewModel(SettingNode node)
        {
            _deviceModelDetail = MauiProgram.ServiceProvider.GetRequiredService<IDeviceModelDetailService>();

            NodeName = node.NodeName;

            // A null parameter list becomes an empty group list. Hidden parameters are dropped
            // before grouping, so a heading whose parameters are all hidden gets no group.
            var visibleParameters = node.Parameters?.Where(p => p.IsVisible) ?? Enumerable.Empty<SettingParameter>();

            GroupedParameters = new ObservableCollection<ParameterGroup>(
                visibleParameters
                    .GroupBy(p => p.Heading)
                    .Select(g => new ParameterGroup(g.Key, g)));
        }

        /// <summary>
        /// Returns true once a response has been parsed, even if some parameters lay outside the
        /// payload and kept their previous values. Every failure path returns false.
        /// </summary>
        public async Task<bool> ReadSettingsFromDeviceAsync()
        {
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort)) return false;

            var allParams = GroupedParameters
                .SelectMany(g => g.Parameters)
                .Where(p => p.IsVisible)
                .ToList();

            if (!allParams.Any()) return false;

            // Opened at 9600 baud, no parity, 8 data bits and 1 stop bit. The service is disposed
            // at the end of the method and closed in the finally block.
            using var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort, 9600, Parity.None, 8, StopBits.One);

            try
            {
                modbusService.Open();

                int startAddress = allParams.Min(p => p.Address);
                // The read spans from the lowest address to the end of the highest parameter. With
                // a 2-byte parameter at 100 and a 4-byte one at 102, the end is 102 + 2 = 104, so
                // 4 registers are read starting at 100.
                int regCount = allParams.Max(p => p.Address + p.DataBytes / 2) - startAddress;

                byte id = 0x64;
                byte func = 0x03;

                // The request holds unit id 0x64, function 03, then the start address and register
                // count, each sent high byte first.
                byte[] request = new byte[]
                {
                    id, func,
                    (byte)(startAddress >> 8), (byte)(startAddress & 0xFF),
                    (byte)(regCount >> 8), (byte)(regCount & 0xFF)
                };

                var requestHex = string.Join(" ", request.Select(b => b.ToString("X2")));
                Serilog.Log.Error($"[Modbus Request] StartAddress: {startAddress}, RegisterCount: {regCount}, Bytes: {requestHex}");

                // A null expected length is passed here, unlike the fixed 8 used when writing.
                var response = modbusService.SendCommandWithRetries(request, null, shouldThrowIfNoResponse: true);
                if (response == null || response.Length < 5)
                {
                    Serilog.Log.Warning("Settings read failed: No response or CRC error.");
                    DeviceStatusNotifier.SetDisconnected();
                    await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                    return false;
                }
                DeviceStatusNotifier.SetConnected();
                var responseHex = string.Join(" ", response.Select(b => b.ToString("X2")));
                Serilog.Log.Error($"[Modbus Response] StartAddress: {startAddress}, Bytes: {responseHex}");


                // The reply is id, function and byte count, followed by the data, so the payload
                // begins at index 3 and is byteCount bytes long.
                int byteCount = response[2];
                byte[] payload = response.Skip(3).Take(byteCount).ToArray();

                foreach (var param in allParams)
                {
                    // Each register is two bytes, so a parameter at address 102 with a start of
                    // 100 begins at payload byte 4.
                    int relIndex = (param.Address - startAddress) * 2;
                    if (relIndex >= 0 && relIndex + param.DataBytes <= payload.Length)
                    {
                        byte[] valueBytes = payload.Skip(relIndex).Take(param.DataBytes).ToArray();

                        // A 2-byte value reads big-endian as 0 to 65535. A 4-byte value is
                        // reversed before BitConverter, which on a little-endian host reads it as
                        // a signed big-endian int. Any other size yields 0.
                        int raw = param.DataBytes switch
                        {
                            2 => valueBytes[0] << 8 | valueBytes[1],
                            4 => BitConverter.ToInt32(valueBytes.Reverse().ToArray(), 0),
                            _ => 0
                        };

                        double display = raw * param.Factor / param.Division + param.Offset;

                        Serilog.Log.Error($"[Parameter] Name: {param.ParameterName}, Address: {param.Address}, Raw: {raw}, Display: {display}");

                        // Range checks use the raw register value, not the scaled one. An
                        // out-of-range value shows blank and leaves OriginalValue untouched, and
                        // HasPendingChanges and the save skip blank values, so it is never written
                        // back.
                        if (raw < param.MinValue || raw > param.MaxValue)
                        {
                            param.SelectedValue = string.Empty;
                            continue;
                        }
                        else if (param.IsExit == 1 && raw == param.MaxValue)
                        {
                            // A raw value equal to MaxValue is shown as "Off" when IsExit is 1.
                            // SaveSettingsToDeviceAsync maps "Off" back to MaxValue.
                            param.SelectedValue = "Off";
                            param.OriginalValue = param.SelectedValue;
                        }
                        else if (!string.IsNullOrWhiteSpace(param.ShowList))
                        {
                            // Setting OriginalValue to the same text marks the value as unchanged,
                            // so it is not written unless edited.
                            param.SelectedValue = GetLabelFromShowList(param, raw);
                            param.OriginalValue = param.SelectedValue;
                        }
                        else
                        {
                            // The value is formatted with at most two decimals, so a scaled 12.5
                            // shows as "12.5" and 12 shows as "12".
                            param.SelectedValue = display.ToString("0.##");
                            param.OriginalValue = param.SelectedValue;
                        }
                    }
                }

                return true;
            }
            catch (CrcValidationException ex)
            {
                // Unlike the IO branch, this path does not return here and reaches the final
                // return false after the port is closed.
                Serilog.Log.Error(ex, "CRC validation failed while reading metering values.");
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                Serilog.Log.Error(ex, "Device disconnected.");
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error while reading settings from device.");
                return false;
            }
            finally
            {
                modbusService.Close();
            }
            return false;
        }

        private string GetLabelFromShowList(SettingParameter param, int value)
        {
            if (string.IsNullOrWhiteSpace(param.ShowList)) return value.ToString();

            // The service lookup wins. Only when it returns null or empty is ShowList treated as a
            // '#'-separated list indexed by the raw value.
            var resolved = _deviceModelDetail.ResolveLookupLabel(param.ShowList, value);
            if (!string.IsNullOrEmpty(resolved))
            {
                return resolved;
            }

            var options = param.ShowList.Split('#');
            // For "Low#Mid#High", a value of 1 gives "Mid", and a value of 5 or -1 falls back to
            // the number's text.
            return value >= 0 && value < options.Length ? options[value] : value.ToString();
        }

        /// <summary>
        /// Uses the same test as the save loop: a visible parameter whose non-blank SelectedValue
        /// differs ordinally from OriginalValue.
        /// </summary>
        public bool HasPendingChanges()
        {
            var allParams = GroupedParameters.SelectMany(g => g.Parameters).Where(p => p.IsVisible);
            return allParams.Any(p => !string.IsNullOrWhiteSpace(p.SelectedValue) && !string.Equals(p.SelectedValue, p.OriginalValue, StringComparison.Ordinal));
        }

        /// <summary>
        /// Writes each changed parameter separately, updating OriginalValue after each acknowledged
        /// write. Progress is reported as a percentage of the changed values.
        /// </summary>
        public async Task<SaveResponseHelper> SaveSettingsToDeviceAsync(IProgress<double>? progress = null)
        {
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
                return SaveResponseHelper.Failed("Connection Error", "No port selected");

            var allParams = GroupedParameters.SelectMany(g => g.Parameters).Where(p => p.IsVisible).ToList();
            if (!allParams.Any())
                return SaveResponseHelper.Failed("Error", "No parameters to save");

            using var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort, 9600, Parity.None, 8, StopBits.One);

            // This stays false when no value has changed, because nothing is sent, so that case
            // also returns the connection-error failure.
            bool anySuccess = false;
            // Progress counts the changed values only, the ones that are written.
            int total = allParams.Count(p => !string.IsNullOrWhiteSpace(p.SelectedValue) && !string.Equals(p.SelectedValue, p.OriginalValue, StringComparison.Ordinal));
            int sentCount = 0;

            try
            {
                modbusService.Open();

                foreach (var param in allParams)
                {
                    if (string.IsNullOrWhiteSpace(param.SelectedValue) || string.Equals(param.SelectedValue, param.OriginalValue, StringComparison.Ordinal))
                        continue;

                    ushort address = (ushort)param.Address;
                    int writeValue;

                    // Reverses the "Off" mapping made when reading, writing MaxValue for a
                    // parameter whose IsExit is 1.
                    if (param.IsExit == 1 && param.SelectedValue.Equals("Off", StringComparison.OrdinalIgnoreCase))
                    {
                        writeValue = param.MaxValue;
                    }
                    else if (!string.IsNullOrWhiteSpace(param.ShowList))
                    {
                        // For a '#' list, the label's index is written, and an unknown label
                        // becomes 0. Otherwise the service lookup is used. When it finds no value
                        // (a negative result), 1 is written if the label equals ShowList itself
                        // and 0 otherwise.
                        writeValue = (ushort)(param.ShowList.Contains("#")
                            ? Math.Max(Array.IndexOf(param.ShowList.Split('#'), param.SelectedValue), 0)
                            : (_deviceModelDetail.ResolveLookupValue(param.ShowList, param.SelectedValue) >= 0
                                ? _deviceModelDetail.ResolveLookupValue(param.ShowList, param.SelectedValue)
                                : (param.SelectedValue.Equals(param.ShowList, StringComparison.OrdinalIgnoreCase) ? 1 : 0))); 
                    }
                    else
                    {

                        if (!double.TryParse(param.SelectedValue, out var settingValue)) continue;
                        // This inverts the read scaling, display = raw * Factor / Division +
                        // Offset, and rounds to the nearest integer. Text that does not parse is
                        // skipped without counting toward progress.
                        writeValue = (int)Math.Round((settingValue - param.Offset) * param.Division / param.Factor);
                    }

                    byte id = 0x64;
                    byte func = 0x06;

                    // A 4-byte value fills its two registers, high word first as the read takes
                    // it, in one write multiple registers (function 0x10), so a negative value
                    // keeps its two's complement.
                    byte[] request = param.DataBytes == 4
                        ? new byte[]
                        {
                            id, 0x10,
                            (byte)(address >> 8), (byte)(address & 0xFF), 0, 2, 4,
                            (byte)(writeValue >> 24), (byte)(writeValue >> 16), (byte)(writeValue >> 8), (byte)writeValue
                        }
                        : new byte[]
                        {
                            id, func,
                            (byte)(address >> 8), (byte)(address & 0xFF),
                            (byte)(writeValue >> 8), (byte)(writeValue & 0xFF)
                        };

                    // A function 06 reply echoes the 6 request bytes plus a 2-byte CRC, and a
                    // function 10 reply its first 6, so 8 bytes are expected.
                    var response = modbusService.SendCommandWithRetries(request, 8, shouldThrowIfNoResponse: true);
                    // A failed write keeps the old OriginalValue, so the parameter still counts as
                    // a pending change.
                    if (response != null)
                    {
                        anySuccess = true;
                        param.OriginalValue = param.SelectedValue;
                        DeviceStatusNotifier.SetConnected();
                        Serilog.Log.Information($"Wrote value {writeValue} to address {address}.");
                    }
                    else
                    {
                        Serilog.Log.Warning($"Write failed for address {address}.");
                        DeviceStatusNotifier.SetDisconnected();
                    }

                    sentCount++;
                    // total is at least 1 whenever this runs, because only changed values reach
                    // it. After the 3rd of 4 writes it reports 75.
                    double percent = (double)sentCount / total * 100.0;
                    progress?.Report(percent);

                    // Pauses 200 ms between successive write requests.
                    await Task.Delay(200);
                }
            }
            catch (CrcValidationException ex)
            {
                Serilog.Log.Error(ex, "CRC validation failed while reading metering values.");
                DeviceStatusNotifier.SetDisconnected();
                var result = SaveResponseHelper.Failed("Connection Failed", ex.Message);
                DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
                return result;
            }
            catch (NegativeAcknowledgmentException ex)
            {
                // A negative acknowledgment ends the save at once without marking the device
                // disconnected. Earlier writes in the same call keep their updated OriginalValue.
                Serilog.Log.Error(ex, "Device returned NAK while writing setting values.");
                var result = SaveResponseHelper.Failed("Operation Failed", ex.Message);
                DevicePopupHelper.ShowAlertAsync("Operation Failed", ex.Message);
                return result;
            }
            catch (System.IO.IOException ex)
            {
                DeviceStatusNotifier.SetDisconnected();
                Serilog.Log.Error(ex, "Device disconnected.");
                anySuccess = false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error while writing settings to device.");
                anySuccess = false;
            }
            finally
            {
                modbusService.Close();
            }

            // An IO or other exception ends the loop with changes left unwritten, so the save
            // fails even if earlier writes got a reply.
            if (!anySuccess)
            {
                return SaveResponseHelper.Failed("Connection Error", "Failed to save settings to the device. Please check your connection and try again.");
            }

            return SaveResponseHelper.Successful();
        }
    }
}
