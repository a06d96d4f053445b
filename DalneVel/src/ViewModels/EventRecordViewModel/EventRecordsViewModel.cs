/*
 * Reads event records from a serial device and turns them into text rows for a grid and a CSV
 * export. The layout comes from the device configuration node named "Events Records": its columns
 * set up the grid, and its parameters say where each value sits in the registers. A chosen record
 * number is added to SelectedRecordNumbers. RefreshEventRecordsAsync then reads that record's
 * registers with a function 0x04 request, decodes each parameter into an EventRecordModel and
 * merges it into AllRecords, and UpdatePagedRecords rebuilds Rows through BuildRows. The cached
 * _eventNode is shared by all these steps, so nothing is read until LoadEventRecordsFromXml has
 * found it. ExportAsync writes the current Rows to CSV without touching the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Context;
using DalneVel.Library.Models.Event;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.ViewModels.Base;
using DalneVel.Views.CommonNavigation;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using DalneVel.Helper;
using DalneVel.Library.Exceptions;
using DalneVel.Library.Models.Fault;
using DalneVel.Library.Service.Device;
using DalneVel.Messages;
using DalneVel.Platforms.Windows;
using DalneVel.Views;

namespace DalneVel.ViewModels.EventRecordViewModel
{
    public partial class EventRecordsViewModel : BasePaginationViewModel<EventRecordModel>
    {
        /// <summary>
        /// Supplies the loaded device configuration. Its data records give the event node, and
        /// ResolveLookupLabel turns ShowList text into labels.
        /// </summary>
        private readonly IDeviceModelDetailService _deviceDetailService;
        /// <summary>
        /// The "Events Records" node cached by LoadEventRecordsFromXml. Its StartAddress,
        /// DataPacketCount, Parameters, RecordsTable and RecordsColumns drive reading, decoding and
        /// row building. While it is null, RefreshEventRecordsAsync does nothing and
        /// UpdatePagedRecords builds no rows.
        /// </summary>
        private RecordNodeModel? _eventNode;

        /// <summary>
        /// Numbers of the records the user has asked for. Only records whose EventNumber is in this
        /// list reach FilteredRecords and so the grid. WriteEventRecord adds each number only once.
        /// </summary>
        public ObservableCollection<int> SelectedRecordNumbers { get; } = new(); // For dropdown multi-select
        
        public ObservableCollection<RecordNodeModel> AllRecordNodes { get; set; } = new();
        public ObservableCollection<string> ColumnHeaders { get; set; } = new();
        /// <summary>
        /// One row per shown record, with one cell per entry in Columns in the same order.
        /// ExportAsync writes exactly these rows.
        /// </summary>
        public ObservableCollection<DynamicFaultRow> Rows { get; } = new();
        /// <summary>
        /// Column definitions copied from the event node. Their ColDataType and ColDataParamIndex
        /// tell BuildRows how to fill each cell, and their ColHeader gives the CSV header.
        /// </summary>
        public ObservableCollection<RecordColumnsModel> Columns { get; } = new();
        
        public EventRecordsViewModel(IDeviceModelDetailService deviceDetailService)
        {
            _deviceDetailService = deviceDetailService;
            // Runs in the constructor so the node and columns are ready before the first read. A
            // configuration with no "Events Records" node leaves Columns empty and skips
            // LoadRecordCountOptions.
            LoadEventRecordsFromXml();
        }
        
        private void LoadEventRecordsFromXml()
        {
            // The selected device's configuration is loaded before GetDataRecords is asked for the
            // node. The node is then found by its exact, case-sensitive name.
            _deviceDetailService.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);

            var allRecords = _deviceDetailService.GetDataRecords();
            _eventNode = allRecords?.RecordsNodes?.FirstOrDefault(n => n.NodeName == "Events Records");

            // --- bind column headers to model and notify when Columns changes ---
            Columns.Clear();

            // Columns was cleared just above, so a reload from Reset replaces the columns rather
            // than appending to them. Without a column list it stays empty, and every row built
            // later has no cells.
            if (_eventNode?.RecordsColumns != null)
            {
                foreach (var col in _eventNode.RecordsColumns)
                    Columns.Add(col);

                OnPropertyChanged(nameof(Columns));
            }

            // Initialize pagination
            if (_eventNode != null)
            {
                // The node's RecordsCount is handed to the base class to set up the record number
                // options.
                LoadRecordCountOptions(_eventNode.RecordsCount);
            }
        }
        
        /// <summary>
        /// These two overrides make EventNumber the number that the base pagination matches and
        /// reports for each record.
        /// </summary>
        protected override bool MatchesSelectedNumber(EventRecordModel item, int selectedNumber) =>
            item.EventNumber == selectedNumber;

        protected override int GetItemNumber(EventRecordModel item) => item.EventNumber;

        /// <summary>
        /// Exposes records filtered by SelectedRecordNumbers from dropdown for binding
        /// </summary>
        public ObservableCollection<EventRecordModel> FilteredEventRecords =>
            new ObservableCollection<EventRecordModel>(
                AllRecords.Where(r => SelectedRecordNumbers.Contains(r.EventNumber))
            );

        /// <summary>
        /// Reset the component and clear data
        /// </summary>
        public void Reset()
        {
            // Clears everything read so far and returns paging to a single empty page.
            AllRecords.Clear();
            FilteredRecords.Clear();
            SelectedRecords.Clear();
            SelectedRecordNumbers.Clear();
            SelectedRecordNumber = null;
            CurrentPage = 1;
            TotalPages = 1;
            IsDropdownVisible = false;
            IsNoSelectionVisible = true;
            Rows.Clear();
            OnPropertyChanged(nameof(PaginationButtonStates));
            // FilteredEventRecords builds a new collection on every get, so bindings only see the
            // cleared state after this notification.
            OnPropertyChanged(nameof(FilteredEventRecords));
            
            // Reloading the node and columns lets a newly selected device bring its own layout.
            // The read data was cleared above, so nothing decoded with the old layout survives.
            _deviceDetailService.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
            LoadEventRecordsFromXml();
        }
        
        /// <summary>
        /// Command for the write button - reads and processes selected event record
        /// </summary>
        [RelayCommand]
        private async Task WriteEventRecord()
        {
            // Zero and negative numbers count as no selection: the placeholder is shown and
            // nothing is read.
            if (SelectedRecordNumber == null ||  SelectedRecordNumber <= 0)
            {
                IsNoSelectionVisible = true;
                return;
            }

            // Ensure added
            if (!SelectedRecordNumbers.Contains(SelectedRecordNumber.Value))
                SelectedRecordNumbers.Add(SelectedRecordNumber.Value);
            
            // The read uses SelectedRecordNumber, not the list, so each press fetches one record.
            // Records read earlier stay in AllRecords and remain shown, because their numbers are
            // still in SelectedRecordNumbers.
            await RefreshEventRecordsAsync();
            UpdatePagination();
        }
        private async Task<bool> WriteSelectedRecordNumberAsync(int recordNumber)
        {
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
                return false;

            if (_eventNode == null)
            {
                _eventNode = _deviceDetailService.GetDataRecords()?.RecordsNodes?
                    .FirstOrDefault(n => n.NodeName == "Events Records");
            }

            if (_eventNode == null)
            {
                Log.Error("No Events Records node found in device configuration.");
                return false;
            }

            var registerAddress = _eventNode.CounterRegAddress;
            const byte functionCode = 0x06; // Preset Single Register
            ushort registerValue = (ushort)recordNumber;

            var frame = new byte[]
            {
                100, functionCode,
                (byte)(registerAddress >> 8), (byte)(registerAddress & 0xFF),
                (byte)(registerValue >> 8), (byte)(registerValue & 0xFF)
            };

            var modbus = new ModbusSerialService(
                SelectedDeviceContext.SelectedPort,
                9600,
                Parity.None,
                8,
                StopBits.One);

            try
            {
                modbus.Open();
                var response = modbus.SendCommandWithRetries(frame);

                if (response != null && response[1] == functionCode)
                {
                    DeviceStatusNotifier.SetConnected();
                    return true;
                }

                DeviceStatusNotifier.SetDisconnected();
                return false;
            }
            catch (CrcValidationException ex)
            {
                Log.Error(ex, "CRC validation failed while reading metering values.");
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
                return false;
            }
            catch (System.IO.IOException ex)
            {
                DeviceStatusNotifier.SetDisconnected();
                Log.Error(ex, "Device disconnected during event write.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while writing event record.");
                return false;
            }
            finally
            {
                modbus.Close();
            }
        }


        /// <summary>
        /// Override UpdatePagedRecords to also parse event records for display
        /// </summary>
        protected override void UpdatePagedRecords()
        {
            // After the base update, Rows is rebuilt from the whole of FilteredRecords rather than
            // from one page of it.
            base.UpdatePagedRecords();

            Rows.Clear();

            // Without a node there is no column or parameter layout, so the grid is left empty.
            if (_eventNode != null && FilteredRecords.Any())
            {
                BuildRows(FilteredRecords.ToList(), _eventNode);
            }

            // The placeholder follows the rebuilt rows: it is visible exactly when no row was
            // built.
            IsNoSelectionVisible = Rows.Count == 0;
        }

        /// <summary>
        /// Refresh event records from the device based on SelectedRecordNumber
        /// </summary>
        public async Task RefreshEventRecordsAsync()
        {
            // With no port, or no parameter list, the refresh returns silently and leaves the
            // existing rows untouched.
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
                return;

            if (_eventNode == null || _eventNode.Parameters == null)
                return;

            // Sorted by address so decoding walks the record's registers in order. An empty list
            // means there is nothing to request.
            var parameters = _eventNode.Parameters.OrderBy(p => p.Address).ToList();
            if (!parameters.Any())
                return;

            // Register count of one record: each parameter's byte width is rounded up to whole
            // 16-bit registers. Example: widths 1, 2 and 4 give 1 + 1 + 2 = 4 registers.
            ushort registerCount = (ushort)parameters.Sum(p => (p.DataBytes + 1) / 2);
            int dataPacketCount = _eventNode.DataPacketCount;

            int recordIndex = SelectedRecordNumber ?? 1;
            // Records lie DataPacketCount registers apart from StartAddress, and numbering starts
            // at 1. Example: StartAddress 200, DataPacketCount 10 and record 3 give start register
            // 200 + 2 × 10 = 220. With no selection, record 1 is read.
            ushort startRegister = (ushort)(_eventNode.StartAddress + (recordIndex - 1) * dataPacketCount);

            // Read Input Registers request (function 0x04) to unit 100, carrying the start
            // register and the register count, each high byte first.
            var frame = new byte[]
            {
                100, 0x04,
                (byte)(startRegister >> 8), (byte)(startRegister & 0xFF),
                (byte)(registerCount >> 8), (byte)(registerCount & 0xFF)
            };

            // A new port connection is opened for each refresh and closed in the finally block,
            // whatever the outcome.
            var modbusService = new ModbusSerialService(
                SelectedDeviceContext.SelectedPort,
                9600,
                Parity.None,
                8,
                StopBits.One
            );

            try
            {
                modbusService.Open();

                var response = modbusService.SendCommandWithRetries(frame);

                // A null response is treated as a lost device: it is logged, the status is set to
                // disconnected and the current rows are kept.
                if (response == null)
                {
                    Log.Error("Event Records read failed: No response or CRC failed.");
                    DeviceStatusNotifier.SetDisconnected();
                    return;
                }
                
                DeviceStatusNotifier.SetConnected();

                // In the reply, byte 2 is the data byte count and register data starts at byte 3,
                // so Take keeps only the data bytes.
                byte byteCount = response[2];
                var data = response.Skip(3).Take(byteCount).ToArray();

                // The reply normally holds exactly one record, since registerCount registers were
                // asked for. Example: 4 registers give 8 bytes per record, and an 8-byte reply
                // gives 1 record. A short reply still gives one record, whose missing registers
                // decode as zero.
                int bytesPerRecord = registerCount * 2;
                int totalRecords = data.Length / bytesPerRecord;
                if (totalRecords <= 0)
                    totalRecords = 1;

                var records = new List<EventRecordModel>();
                // Data words are keyed by absolute register address, starting at startRegister.
                var addressDataMap = CreateAddressDataMap(data, startRegister);

                // With a selection, every decoded record takes the selected number. Positions
                // counted from 1 are used only when nothing is selected.
                for (int recIdx = 0; recIdx < totalRecords; recIdx++)
                {
                    var record = new EventRecordModel();

                    foreach (var param in parameters)
                    {
                        // Each parameter is decoded from the map and stored on the record under
                        // its parameter name, with a display text alongside.
                        double computedValue = ExtractParameterValue(addressDataMap, param, recIdx, registerCount);
                        AssignValueToRecordDynamic(record, param, computedValue);
                    }

                    // Explicitly assign record number
                    record.EventNumber = SelectedRecordNumber ?? (recIdx + 1);
                    records.Add(record);
                }
        
                foreach (var rec in records)
                {
                    // A record already read under the same number is replaced in place. Re-reading
                    // an event therefore refreshes its values without adding a duplicate or
                    // changing its position.
                    var existing = AllRecords.FirstOrDefault(r => r.EventNumber == rec.EventNumber);
                    if (existing != null)
                    {
                        int index = AllRecords.IndexOf(existing);
                        AllRecords[index] = rec;
                    }
                    else
                    {
                        AllRecords.Add(rec);
                    }
                }

                // Only numbers the user has picked are shown, in ascending order, whatever order
                // they were read in.
                var selected = AllRecords.Where(r => SelectedRecordNumbers.Contains(r.EventNumber))
                                         .OrderBy(r => r.EventNumber)
                                         .ToList();


                // FilteredRecords is replaced with a new collection, while SelectedRecords is
                // refilled in place.
                FilteredRecords = new ObservableCollection<EventRecordModel>(selected);
                SelectedRecords.Clear();
                foreach (var item in selected)
                    SelectedRecords.Add(item);

                // Everything selected is kept on one page. The IsNoSelectionVisible value set here
                // comes from the old Rows; UpdatePagedRecords sets it again after rebuilding.
                CurrentPage = 1;
                TotalPages = 1;
                IsDropdownVisible = false;
                IsNoSelectionVisible = Rows.Count == 0;

                UpdatePagedRecords();
                OnPropertyChanged(nameof(PaginationButtonStates));
            }
            
            catch (CrcValidationException ex)
            {
                // A CRC failure also raises a popup for the user. The IO and other errors below
                // are only logged.
                Log.Error(ex, "CRC validation failed while reading metering values.");
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                DeviceStatusNotifier.SetDisconnected();
                Log.Error(ex, "Device disconnected.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while refreshing event records: {Message}", ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return for a null response.
                modbusService.Close();
            }
        }

        /// <summary>
        /// Create a dictionary mapping addresses to their corresponding 2-byte data blocks
        /// </summary>
        private Dictionary<int, byte[]> CreateAddressDataMap(byte[] data, int startAddress)
        {
            // Pairs bytes into 16-bit words, high byte first as received, one per register from
            // startAddress upward. An odd final byte gets 0 as its low half. Example: five bytes
            // starting at 220 give keys 220, 221 and 222, the last holding [b4, 0]. Empty data
            // gives an empty map.
            var map = new Dictionary<int, byte[]>();

            for (int i = 0; i < data.Length; i += 2)
            {
                int address = startAddress + (i / 2);
                byte[] word = new byte[2];

                if (i < data.Length) word[0] = data[i];
                if (i + 1 < data.Length) word[1] = data[i + 1];

                map[address] = word;
            }

            return map;
        }
        
        /// <summary>
        /// Extract the value for a specific parameter from the address-data map
        /// </summary>
        private double ExtractParameterValue(Dictionary<int, byte[]> addressDataMap, RecordParamModel param, int recordIndex, int recordCount)
        {
            int address = param.Address;
            int bytes = param.DataBytes;
            double factor = param.Factor;
            double divisor = param.Divison;
            int offset = param.Offset;

            // Parameter addresses describe record 1, so their offset from StartAddress is applied
            // to the lowest key in the map, which is startRegister. Example: StartAddress 200,
            // parameter 203 and record 3 starting at 220 give register 223. An empty map makes
            // Keys.Min throw, and the general catch in RefreshEventRecordsAsync logs that.
            int absoluteAddress = addressDataMap.Keys.Min() + (address - _eventNode!.StartAddress);
            byte[] buffer = new byte[bytes];

            // 1-, 2- and 4-byte widths are decoded; a 1-byte value is the low byte of its
            // register. Any other width gives a raw value of 0, so the result is just
            // offset * factor / divisor.
            if (bytes == 1)
            {
                // A register missing from the map leaves the buffer at zero, so absent data
                // decodes as 0 rather than failing.
                if (addressDataMap.ContainsKey(absoluteAddress))
                    buffer[0] = addressDataMap[absoluteAddress][1];
            }
            else if (bytes == 2)
            {
                if (addressDataMap.ContainsKey(absoluteAddress))
                {
                    var word = addressDataMap[absoluteAddress];
                    buffer[0] = word[0];
                    buffer[1] = word[1];
                }
            }
            else if (bytes == 4)
            {
                if (addressDataMap.ContainsKey(absoluteAddress))
                {
                    var w1 = addressDataMap[absoluteAddress];
                    buffer[0] = w1[0];
                    buffer[1] = w1[1];
                }

                // A 4-byte value spans two registers; the one at the parameter's address holds the
                // high word.
                if (addressDataMap.ContainsKey(absoluteAddress + 1))
                {
                    var w2 = addressDataMap[absoluteAddress + 1];
                    buffer[2] = w2[0];
                    buffer[3] = w2[1];
                }
            }

            // Bytes are combined big-endian. Example: a 2-byte value of 0x01 0xF4 is 500.
            uint rawValue = bytes == 2
                ? (UInt16)((buffer[0] << 8) | buffer[1])
                : bytes == 4
                    ? (UInt32)((buffer[0] << 24) | (buffer[1] << 16) | (buffer[2] << 8) | buffer[3])
                    : bytes == 1 ? buffer[0] : 0u;

            // The offset is added before scaling. Example: raw 500, offset 0, factor 1 and divisor
            // 10 give 50. The arithmetic is double, so a divisor of 0 yields infinity or NaN
            // instead of throwing.
            return (rawValue + offset) * factor / divisor;
        }
        
        /// <summary>
        /// Calculate total size of all parameters in bytes
        /// </summary>
        private int GetTotalParameterSize()
        {
            var allRecords = _deviceDetailService.GetDataRecords();
            var eventNode = allRecords?.RecordsNodes?.FirstOrDefault(n => n.NodeName == "Events Records");
            
            if (eventNode?.Parameters == null)
            {
                Log.Warning("No parameters found for Metering Values.");
                return 0;
            }
            
            return eventNode.Parameters.Where(p => p.IsVisible).Sum(p => p.DataBytes);
        }

        /// <summary>
        /// Build rows for binding to the faults DataGrid using the configured XML columns.
        /// The ColDataParamIndex refers to ParameterIndex or a comma-separated list of ParameterIndex values.
        /// </summary>
        private void BuildRows(List<EventRecordModel> records, RecordNodeModel? eventNode)
        {
            // Rows is cleared even when no node is given, so a missing node leaves an empty grid.
            Rows.Clear();
            // A null node stops here. Otherwise the map below resolves each column's parameter
            // indexes to names, and ToDictionary throws ArgumentException if two parameters share
            // a ParmIndex.
            if (eventNode == null) return;

            // Build a quick map from ParameterIndex -> ParameterName
            var paramNameByIndex = (eventNode.Parameters ?? new List<RecordParamModel>())
                .ToDictionary(p => p.ParmIndex, p => p.ParameterName);

            foreach (var record in records)
            {
                // Each record gets one cell per column, so every row has as many cells as Columns
                // and lines up with the CSV header.
                var rowVm = new DynamicFaultRow();

                foreach (var col in Columns)
                {
                    string text = string.Empty;
                    // Null type or index text is treated as empty. Type checks ignore case, and an
                    // unknown type uses the default branch.
                    var dataType = (col.ColDataType ?? "").Trim();
                    var dataParamIndex = (col.ColDataParamIndex ?? "").Trim();

                    // Special case: SN = SerialNumber / record number
                    if (string.Equals(dataType, "SN", StringComparison.OrdinalIgnoreCase))
                    {
                        // The SN column shows the value stored under "EventNumber" rather than a
                        // configured parameter.
                        text = record.GetValue("EventNumber")?.ToString() ?? string.Empty;
                    }
                    // Special case: DT = DateTime
                    else if (string.Equals(dataType, "DT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Parse the DataParamIndex (comma-separated parameter indexes)
                        var paramIndexes = dataParamIndex
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim())
                            .ToList();

                        // A part never filled stays null. Hour, minute, second and millisecond
                        // later default to 0, but year, month and day are all required.
                        int? day = null, month = null, year = null;
                        int? hour = null, minute = null, second = null, ms = null;

                        // Store order-specific display values (can mix date/time later)
                        var partsInOrder = new List<string>();

                        foreach (var item in paramIndexes)
                        {
                            // Tokens that are not integers, or that name no known parameter, are
                            // skipped silently, so a bad index just drops that part.
                            if (!int.TryParse(item, out int pIndex)) continue;
                            if (!paramNameByIndex.TryGetValue(pIndex, out var paramName)) continue;

                            // Raw numeric value
                            var raw = record.GetIntValue(paramName);
                            // A parameter with no integer value sets no date part but can still
                            // add its display text below.
                            if (raw.HasValue)
                            {
                                var lower = paramName.ToLowerInvariant();
                                // A date part is picked by a substring of the parameter name, and
                                // the first match wins. The order matters: a "millisecond" name
                                // contains "sec", so it is checked before "sec". The day part is
                                // matched by "date".
                                if (lower.Contains("date") && day == null) day = raw.Value;
                                else if (lower.Contains("month") && month == null) month = raw.Value;
                                else if (lower.Contains("year") && year == null) year = raw.Value;
                                else if (lower.Contains("hour") && hour == null) hour = raw.Value;
                                else if (lower.Contains("min") && minute == null) minute = raw.Value;
                                else if (lower.Contains("millisecond") && ms == null) ms = raw.Value;
                                else if (lower.Contains("sec") && second == null) second = raw.Value;
                            }

                            // Display value (prefer "_display" from ShowList or DataTable)
                            var displayValue = record.GetDisplayValue(paramName);
                            // Display texts are kept in column order, leaving out blanks and "-".
                            // They are the fallback whenever no valid date can be built.
                            if (!string.IsNullOrWhiteSpace(displayValue) && displayValue != "-")
                                partsInOrder.Add(displayValue);
                        }

                        // Try to assemble DateTime if all date parts available
                        if (year.HasValue && month.HasValue && day.HasValue)
                        {
                            try
                            {
                                // Month and day are clamped into 1–12 and 1–31. A day past the
                                // month's end, a year outside 1–9999, or an hour, minute, second
                                // or millisecond out of range still makes the constructor throw,
                                // and the catch then uses the joined display texts. Example: day
                                // 31 with month 2 falls back.
                                var combined = new DateTime(
                                    year.Value,
                                    Math.Clamp(month.Value, 1, 12),
                                    Math.Clamp(day.Value, 1, 31),
                                    hour ?? 0,
                                    minute ?? 0,
                                    second ?? 0,
                                    ms ?? 0);

                                text = EventRecordModel.FormatValue(combined);
                            }
                            catch
                            {
                                // Fallback: just concat all parts
                                text = partsInOrder.Count > 0
                                    ? string.Join(" ", partsInOrder)
                                    : string.Empty;
                            }
                        }
                        else
                        {
                            // Date incomplete → show concatenated display
                            text = partsInOrder.Count > 0
                                ? string.Join(" ", partsInOrder)
                                : string.Empty;
                        }
                    }
                    // Special case: DV = DataValue or DC = DataCategory from DataTable column list
                    else if (string.Equals(dataType, "DV", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(dataType, "DC", StringComparison.OrdinalIgnoreCase))
                    {
                       
                        // For DV and DC, each listed parameter's stored value is turned into text
                        // and looked up in RecordsTable by DataKey. DV takes the entry's DataValue
                        // and DC its DataCategory. Example: a stored value of 3 gives key "3". A
                        // fractional value, or one already replaced by ShowList text, only matches
                        // a key written the same way.
                        var paramIndexes = dataParamIndex
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim())
                            .ToList();

                        if (paramIndexes.Count == 0)
                        {
                            text = string.Empty;
                        }
                        else
                        {
                            var displayValues = new List<string>();

                            foreach (var item in paramIndexes)
                            {
                                if (!int.TryParse(item, out int pIndex)) continue;
                                if (!paramNameByIndex.TryGetValue(pIndex, out var paramName)) continue;

                                var value = record.GetValue(paramName);
                                var key = value?.ToString() ?? string.Empty;

                                var table = eventNode.RecordsTable;
                                var tableEntry = table?.FirstOrDefault(t => t.DataKey == key);

                                if (tableEntry != null)
                                {
                                    displayValues.Add(
                                        string.Equals(dataType, "DV", StringComparison.OrdinalIgnoreCase)
                                            ? tableEntry.DataValue
                                            : tableEntry.DataCategory);
                                }
                                else
                                {
                                    // With no table entry, the parameter's display text is used,
                                    // and empty texts are dropped.
                                    var fallback = record.GetDisplayValue(paramName);
                                    if (!string.IsNullOrEmpty(fallback))
                                        displayValues.Add(fallback);
                                }
                            }

                            // Parts are joined by single spaces. An index list that resolves to
                            // nothing gives an empty cell.
                            text = string.Join(" ", displayValues);
                        }
                    }
                    // Default: data type not specified → give priority to _display or ShowList value
                    else
                    {
                        // With no recognised type, the cell joins the display texts of the listed
                        // parameters and skips empty ones.
                        var paramIndexes = dataParamIndex
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim())
                            .ToList();

                        if (paramIndexes.Count == 0)
                        {
                            text = string.Empty;
                        }
                        else
                        {
                            var displayValues = new List<string>();

                            foreach (var item in paramIndexes)
                            {
                                if (!int.TryParse(item, out int pIndex)) continue;
                                if (!paramNameByIndex.TryGetValue(pIndex, out var paramName)) continue;

                                // Always use display name if available
                                var display = record.GetDisplayValue(paramName);
                                if (!string.IsNullOrEmpty(display))
                                    displayValues.Add(display);
                            }

                            text = string.Join(" ", displayValues);
                        }
                    }

                    // Each cell carries its column's width along with its text.
                    rowVm.Cells.Add(new CellVm
                    {
                        Text = text,
                        ColWidth = col.ColWidth
                    });
                }

                Rows.Add(rowVm);
            }

            OnPropertyChanged(nameof(Rows));
        }
        
        /// <summary>
        /// Assigns the computed numeric value to the EventRecordModel with proper display lookup.
        /// Prioritizes ShowList from device config.
        /// </summary>
        private void AssignValueToRecordDynamic(EventRecordModel record, RecordParamModel param, double computedValue)
        {
            // Every branch stores a value under the parameter name and a text under the same name
            // with "_display" added. The display text is what the DT and default columns show.
            var paramName = param.ParameterName ?? string.Empty;

            // --- If IsExit=1, always show "Off"
            if (param.IsExit == 1)
            {
                // An IsExit of 1 overrides every other rule, including ShowList, and stores the
                // text "Off" as the value too.
                record.SetValue(paramName, "Off");
                record.SetValue(paramName + "_display", "Off");
                return;
            }

            // --- ShowList handling ---
            if (!string.IsNullOrWhiteSpace(param.ShowList))
            {
                // Check if ShowList has "#" (list separator)
                if (param.ShowList.Contains("#"))
                {
                    // A '#'-separated ShowList is indexed by the value minus MinValue, truncated
                    // toward zero. Example: "Off#On#Trip" with MinValue 0 and value 1 gives "On".
                    // The text replaces the number as the stored value, so DV and DC lookups then
                    // use that text as the key.
                    var showListItems = param.ShowList.Split('#');
                    int index = (int)(computedValue - param.MinValue);
                    if (index >= 0 && index < showListItems.Length)
                    {
                        var displayText = showListItems[index];
                        record.SetValue(paramName, displayText);
                        record.SetValue(paramName + "_display", displayText);
                        return;
                    }
                }

                // Otherwise, fallback to the range lookup (e.g. "0-Off;1-On")
                var rangeDisplay = _deviceDetailService.ResolveLookupLabel(param.ShowList, (int)computedValue);
                if (!string.IsNullOrEmpty(rangeDisplay))
                {
                    record.SetValue(paramName, computedValue);
                    record.SetValue(paramName + "_display", rangeDisplay);
                    return;
                }

                // If no match found, fallback to raw display
                record.SetValue(paramName, computedValue);
                // No label matched, so the whole ShowList text is shown for this value.
                record.SetValue(paramName + "_display", param.ShowList);
                return;
            }

            // --- Event Type special lookup ---
            if (param.ParameterName?.Equals("Event Type", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Only a parameter named "Event Type" (in any case) and without a ShowList reaches
                // this lookup. It is keyed by the truncated integer value, and the entry's
                // category is also stored under "_category".
                if (_eventNode?.RecordsTable != null && _eventNode.RecordsTable.Any())
                {
                    var key = ((int)computedValue).ToString();
                    var match = _eventNode.RecordsTable.FirstOrDefault(t => t.DataKey == key);
                    if (match != null)
                    {
                        record.SetValue(paramName, computedValue);
                        record.SetValue(paramName + "_display", match.DataValue);
                        record.SetValue(paramName + "_category", match.DataCategory);
                        return;
                    }
                }
            }

            // --- Default fallback
            record.SetValue(paramName, computedValue);
            // Plain values show at most two decimals, with a dot separator whatever the user's
            // culture. Example: 3.14159 shows as "3.14" and 7 as "7".
            record.SetValue(paramName + "_display", computedValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Call this whenever your date filter is applied so the Export button
        /// can be enabled/disabled based on whether there are rows shown.
        /// </summary>
        public void SyncSelectionState()
        {
            // A null or empty Rows shows the placeholder.
            IsNoSelectionVisible = !(Rows?.Count > 0);
        }

        [RelayCommand]
        private async Task ExportAsync()
        {
            // The save dialog is given the main window. Without a window, or when no path comes
            // back, nothing is written.
            var window = SelectedDeviceContext.CurrentMainWindow;
            if (window == null)
                return;

            var savePath = await CsvFileSaveHelper.ShowEventFaultCsvSaveDialogAsync(window);
            if (string.IsNullOrWhiteSpace(savePath))
                return;

            // A missing .csv extension is appended. The check ignores case, so "Events.CSV" is
            // kept as it is.
            if (!savePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                savePath += ".csv";

            try
            {
                var csvLines = new List<string>();
                
                // 1. Prepare header written (one time)
                if (Columns.Any())
                {
                    // The header uses each ColHeader as written, in column order, so it lines up
                    // with the cells of each row.
                    string headerLine = string.Join(",", Columns.Select(c => c.ColHeader));
                    csvLines.Add(headerLine);
                }

                // 2. Prepare rows (pure writes, no device reads)
                foreach (var row in Rows)
                {
                    var cellTexts = new List<string>();
                    foreach (var cell in row.Cells)
                    {
                        var text = cell.Text ?? "";
                        // A cell containing a comma or a quote is wrapped in quotes, with its
                        // inner quotes doubled. Example: a "b",c becomes "a ""b"",c".
                        if (text.Contains(",") || text.Contains("\""))
                            text = "\"" + text.Replace("\"", "\"\"") + "\"";

                        cellTexts.Add(text);
                    }

                    csvLines.Add(string.Join(",", cellTexts));
                }

                // 3. Write CSV Export
                await File.WriteAllLinesAsync(savePath, csvLines);

                // The success popup shows over a modal overlay. OK, Cancel and close all run the
                // same handler, so the overlay is hidden however the popup is dismissed.
                var popup = new CustomAlertPopup();
                popup.SetMessage("Export completed successfully.", "Success");
                
                SidePanelNavigation.Instance?.ShowModalOverlay();
                popup.OkClicked = () => SidePanelNavigation.Instance?.HideModalOverlay();
                popup.CancelClicked = popup.OkClicked;
                popup.ClosedClicked = popup.OkClicked;
                await SidePanelNavigation.Instance.ShowPopupAsync(popup);

            }
            catch (Exception ex)
            {
                // Any failure while building or writing the file is logged and shown in an alert;
                // nothing is retried.
                Log.Error(ex, "Error during CSV export");
                await DevicePopupHelper.ShowAlertAsync("Error", "Export failed: " + ex.Message);
            }
        }

    }
    
}
