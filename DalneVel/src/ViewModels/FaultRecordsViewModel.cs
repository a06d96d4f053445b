/*
 * Reads fault records from the selected device over a Modbus serial link and shows them as a table
 * whose layout comes from the device configuration node named "Fault Records". The constructor and
 * Reset load that node into _faultNode and its column definitions into Columns.
 * ShowSelectedRecordAsync adds a record number to SelectedRecordNumbers, and
 * RefreshFaultRecordsAsync then reads that record's registers. The register bytes go through
 * CreateAddressDataMap, ExtractParameterValue and AssignValueToRecordDynamic, and each decoded
 * record is merged into AllRecords by FaultNumber. The selected records are then filtered into
 * FilteredRecords, and UpdatePagedRecords rebuilds Rows through BuildRows. ExportAsync writes
 * SelectedRecords to a CSV file using the same columns.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using DalneVel.Library.Context;
using DalneVel.Library.Exceptions;
using DalneVel.Library.Models.Event;
using DalneVel.Library.Models.Fault;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Messages;
using DalneVel.Platforms.Windows;
using DalneVel.ViewModels.Base;
using DalneVel.Views;
using DalneVel.Helper;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Views.CommonNavigation;
using System.Threading.Tasks;

namespace DalneVel.ViewModels;

public partial class FaultRecordsViewModel : BasePaginationViewModel<FaultRecordModel>
{
    /// <summary>
    /// Supplies the loaded device configuration, the records nodes and the lookup labels used when
    /// decoding ShowList values.
    /// </summary>
    private readonly IDeviceModelDetailService _deviceDetailService;
    /// <summary>
    /// Record numbers the user has asked to view. ShowSelectedRecordAsync adds no duplicates, and
    /// RefreshFaultRecordsAsync keeps only records whose FaultNumber is in this list.
    /// </summary>
    public ObservableCollection<int> SelectedRecordNumbers => _selectedRecordNumbers;

    private readonly ObservableCollection<int> _selectedRecordNumbers = new();

    public ObservableCollection<string> ColumnHeaders { get; set; } = new ObservableCollection<string>();
    /// <summary>
    /// Column definitions copied from the fault node. Their order sets both the cell order in each
    /// row and the column order in the CSV export.
    /// </summary>
    public ObservableCollection<RecordColumnsModel> Columns { get; } = new();
    /// <summary>
    /// One row per filtered record, with one cell per entry in Columns. Rebuilt whenever the paged
    /// records are updated.
    /// </summary>
    public ObservableCollection<DynamicFaultRow> Rows { get; } = new();
    /// <summary>
    /// Configuration node for fault records. It stays null when the configuration has no node with
    /// that exact name, and then refresh and row building do nothing.
    /// </summary>
    private RecordNodeModel? _faultNode;


    /// <summary>
    /// Configuration is loaded at construction from SelectedDeviceContext.SelectedDeviceDbName, so
    /// a device must already be chosen when this view model is created.
    /// </summary>
    public FaultRecordsViewModel(IDeviceModelDetailService deviceDetailService)
    {
        _deviceDetailService = deviceDetailService;
        LoadFaultRecordsFromXML();
    }


    /// <summary>
    /// Loads fault records configuration or data from XML or device model service.
    /// </summary>
    private void LoadFaultRecordsFromXML()
    {
        // The configuration must be loaded before GetDataRecords is called, so that the records
        // node reflects the currently selected device.
        _deviceDetailService.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        var dataRecords = _deviceDetailService.GetDataRecords();
        _faultNode = dataRecords?.RecordsNodes?.FirstOrDefault(n => n.NodeName == "Fault Records");

        // Columns is cleared first so that Reset, which calls this method again, does not append a
        // second copy of every column.
        Columns.Clear();
        if (_faultNode?.RecordsColumns != null)
        {
            foreach (var col in _faultNode.RecordsColumns)
                Columns.Add(col);
            OnPropertyChanged(nameof(Columns));
        }

        if (_faultNode != null)
        {
            // Record count options are only loaded when the node exists. Without the node they are
            // left as they were.
            LoadRecordCountOptions(_faultNode.RecordsCount);
        }
    }

    /// <summary>
    /// Fault records are matched and numbered by FaultNumber for the base pagination logic.
    /// </summary>
    protected override bool MatchesSelectedNumber(FaultRecordModel item, int selectedNumber)
    {
        return item.FaultNumber == selectedNumber;
    }

    protected override int GetItemNumber(FaultRecordModel item)
    {
        return item.FaultNumber;
    }

    /// <summary>
    /// Built as a new collection on every get, in AllRecords order, so a change to the selection
    /// only shows after a property-changed notification for this property.
    /// </summary>
    public ObservableCollection<FaultRecordModel> FilteredFaultRecords =>
    new ObservableCollection<FaultRecordModel>(AllRecords.Where(r => SelectedRecordNumbers.Contains(r.FaultNumber)));


    /// <summary>
    /// The RelayCommand attribute generates a ShowSelectedRecordCommand that runs this method.
    /// </summary>
    [RelayCommand]
    private async Task ShowSelectedRecordAsync()
    {
        // A missing or non-positive number shows the no-selection state and reads nothing from the
        // device.
        if (SelectedRecordNumber == null || SelectedRecordNumber <= 0)
        {
            IsNoSelectionVisible = true;
            return;
        }

        // A number already in the list is not added again, but the record is still read again and
        // replaces the stored copy.
        if (!SelectedRecordNumbers.Contains(SelectedRecordNumber.Value))
            SelectedRecordNumbers.Add(SelectedRecordNumber.Value);

        // The refresh reads the record addressed by SelectedRecordNumber and rebuilds the filtered
        // list and rows.
        await RefreshFaultRecordsAsync();

        UpdatePagination();
    }

    /// <summary>
    /// Clears every record collection and the selection, returns to a single empty page, and
    /// reloads the fault node and columns from the current device's configuration.
    /// </summary>
    public void Reset()
    {
        AllRecords.Clear();
        FilteredRecords.Clear();
        SelectedRecords.Clear();
        Rows.Clear();
        SelectedRecordNumbers.Clear();
        SelectedRecordNumber = null;

        CurrentPage = 1;
        TotalPages = 1;
        IsDropdownVisible = false;
        IsNoSelectionVisible = true;
        // These properties are computed and raise no notifications on their own, so the view is
        // told explicitly to read them again.
        OnPropertyChanged(nameof(PaginationButtonStates));
        OnPropertyChanged(nameof(FilteredFaultRecords));
        _deviceDetailService.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadFaultRecordsFromXML();
    }

    /// <summary>
    /// Writes a record number into the node's counter register using Modbus function 06 (write
    /// single register). Returns true only when the device replies with the same function code.
    /// </summary>
    [RelayCommand]
    private async Task<bool> WriteSelectedRecordNumberAsync(int recordNumber)
    {

        // Without a selected port the method returns false and never touches the serial line.
        if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
        {
            return false;
        }


        // If the node was not found at load time, it is looked up again from the configuration
        // that is already loaded.
        if (_faultNode == null)
        {
            _faultNode = _deviceDetailService.GetDataRecords()?.RecordsNodes?.FirstOrDefault(n => n.NodeName == "Fault Records");
        }

        if (_faultNode == null)
        {
            Serilog.Log.Error("No Fault Records node found in device configuration.");
            return false;
        }

        int counterAddress = _faultNode.CounterRegAddress;
        byte functionCode = 0x06;
        // The frame holds the device address, the function code, the register address high byte
        // then low byte, and the value high byte then low byte. For example, counter 0x0123 and
        // record 5 give 64 06 01 23 00 05. A negative record number wraps through the ushort cast,
        // so -1 becomes FF FF.
        var command = new byte[]
        {
            0x64,
            functionCode,
            (byte)(counterAddress >> 8), 
            (byte)(counterAddress & 0xFF), 
            (byte)((ushort)recordNumber >> 8), 
            (byte)((ushort)recordNumber & 0xFF) 
        };

        // A new port service is created for every call with 9600 baud, 8 data bits, no parity and
        // one stop bit. It is opened inside try and closed in finally, so every return path
        // releases the port.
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
            byte[] response = modbusService.SendCommandWithRetries(command);
            // A Modbus exception reply sets the high bit of the function code, for example 0x86,
            // so it fails this check just like a missing reply.
            if (response == null || response[1] != functionCode)
            {
                DeviceStatusNotifier.SetDisconnected();
                return false;
            }

            DeviceStatusNotifier.SetConnected();
            return true;
        }
        catch (CrcValidationException ex)
        {
            Serilog.Log.Error(ex, "CRC validation failed while reading metering values.");
            DeviceStatusNotifier.SetDisconnected();
            await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error while writing fault record.");
            DeviceStatusNotifier.SetDisconnected();
            return false;
        }
        finally
        {
            modbusService.Close();
        }
    }

    /// <summary>
    /// Reads one fault record with Modbus function 04 (read input registers), decodes it, merges it
    /// into AllRecords and refreshes the filtered list and rows. It returns silently when there is
    /// no port or no node with parameters.
    /// </summary>
    public async Task RefreshFaultRecordsAsync()
    {

        if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
        {
            return;
        }


        if (_faultNode == null || _faultNode.Parameters == null)
        {
            return;
        }

        // Parameters are sorted by register address. The length is the sum of each parameter's
        // register count, with bytes rounded up to whole registers. For example, parameters of 1,
        // 2 and 4 bytes take 1 + 1 + 2 = 4 registers, which is 8 bytes.
        var parameters = _faultNode.Parameters.OrderBy(p => p.Address).ToList();
        if (!parameters.Any()) return;

        ushort lengthRegisters = (ushort)parameters.Sum(p => (p.DataBytes + 1) / 2);

        int dataPacketCount = _faultNode.DataPacketCount;
        int selectedRecordIndex = SelectedRecordNumber ?? 1;
        // Records lie one after another, DataPacketCount registers apart. For example,
        // StartAddress 1000, DataPacketCount 20 and record 3 give 1000 + 2 * 20 = 1040. When no
        // number is selected, record 1 is read.
        ushort startAddr = (ushort)(_faultNode.StartAddress + (selectedRecordIndex - 1) * dataPacketCount);

        var command = new byte[]
        {
            0x64, 0x04,
            (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
            (byte)(lengthRegisters >> 8), (byte)(lengthRegisters & 0xFF)
        };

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
            byte[] response = modbusService.SendCommandWithRetries(command);
            if (response == null)
            {
                Serilog.Log.Error("Fault Records read failed: No response or CRC failed.");
                DeviceStatusNotifier.SetDisconnected();
                return;
            }
            DeviceStatusNotifier.SetConnected();
            // A read reply holds the address, the function code, the byte count and then the data,
            // so the data starts at index 3 and is cut to the byte count, which leaves out the
            // trailing check bytes.
            byte byteCount = response[2];
            byte[] cleanData = response.Skip(3).Take(byteCount).ToArray();
            int totalBytes = lengthRegisters * 2;
            // The number of records is the data length divided by the bytes per record, but never
            // less than one. Reading exactly lengthRegisters normally gives 8 / 8 = 1.
            int recordsParsed = cleanData.Length / totalBytes;
            if (recordsParsed <= 0) recordsParsed = 1;

            var faults = new List<FaultRecordModel>();
            var addressedData = CreateAddressDataMap(cleanData, startAddr);

            for (int rec = 0; rec < recordsParsed; rec++)
            {
                var record = new FaultRecordModel();

                foreach (var param in parameters)
                {
                    // Every parameter is decoded and stored first. The run-time branch below then
                    // overwrites both the value and the display text for that one parameter.
                    double computedValue = ExtractParameterValue(addressedData, param, rec, lengthRegisters);
                    AssignValueToRecordDynamic(record, param, computedValue);
                    // Motor Run Time is taken as minutes and replaced by hours and minutes, for
                    // example 135 becomes "02:15". This replaces any ShowList or IsExit result set
                    // just before.
                    if (param.ParameterName == "Motor Run Time")
                    {
                        int totalMinutes = (int)computedValue;
                        int hours = totalMinutes / 60;
                        int minutes = totalMinutes % 60;
                        string formattedTime = $"{hours:D2}:{minutes:D2}";
                        record.SetValue(param.ParameterName, formattedTime);
                        record.SetValue(param.ParameterName + "_display", formattedTime);
                    }
                }

                // When a number is selected, it becomes the FaultNumber of every parsed record.
                // The fallback of rec + 1 only applies when nothing is selected.
                record.FaultNumber = SelectedRecordNumber ?? (rec + 1);
                faults.Add(record);
            }

            // A record with the same FaultNumber is replaced in place and keeps its position.
            // Otherwise the new record is appended.
            foreach (var rec in faults)
            {
                var existing = AllRecords.FirstOrDefault(r => r.FaultNumber == rec.FaultNumber);
                if (existing != null)
                {
                    int idx = AllRecords.IndexOf(existing);
                    AllRecords[idx] = rec;
                }
                else
                {
                    AllRecords.Add(rec);
                }
            }

            // Only the selected numbers are kept, sorted in ascending order, and SelectedRecords
            // is refilled with the same list for the export.
            var filteredList = AllRecords
                .Where(r => SelectedRecordNumbers.Contains(r.FaultNumber))
                .OrderBy(r => r.FaultNumber)
                .ToList();

            FilteredRecords = new ObservableCollection<FaultRecordModel>(filteredList);
            SelectedRecords.Clear();
            foreach (var rec in filteredList)
                SelectedRecords.Add(rec);

            CurrentPage = 1;
            TotalPages = 1;
            IsDropdownVisible = false;           
            // This uses the rows from before the rebuild. UpdatePagedRecords rebuilds Rows on the
            // next line and then sets this flag again.
            IsNoSelectionVisible = Rows.Count == 0;
            UpdatePagedRecords();
            OnPropertyChanged(nameof(PaginationButtonStates));
        }
        catch (CrcValidationException ex)
        {
            Serilog.Log.Error(ex, "CRC validation failed while reading metering values.");
            DeviceStatusNotifier.SetDisconnected();
            await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
            return;
        }
        catch (IOException ex)
        {
            DeviceStatusNotifier.SetDisconnected();
            Serilog.Log.Error(ex, "Device disconnected.");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error while refreshing fault records: {Message}", ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns inside try.
            modbusService.Close();
        }
    }

    /// <summary>
    /// Assembles dynamic table rows from filtered fault records for display.
    /// </summary>
    private void BuildRows(List<FaultRecordModel> records, RecordNodeModel faultNode)
    {
        // Rows are cleared even when the node is null, so the table is left empty rather than
        // stale.
        Rows.Clear();
        if (faultNode == null) return;

        // Maps each parameter index to its name. A duplicate ParmIndex makes ToDictionary throw an
        // ArgumentException.
        var indexToKey = (faultNode.Parameters ?? new List<RecordParamModel>())
            .ToDictionary(p => p.ParmIndex, p => p.ParameterName);

        foreach (var rec in records)
        {
            var row = new DynamicFaultRow();

            // Each column gives one cell, chosen by ColDataType: SN shows the record number, DT
            // shows a date and time, DV and DC show table lookups, and any other type shows the
            // joined display values.
            foreach (var colModel in Columns)
            {
                string text = string.Empty;
                string datatype = (colModel.ColDataType ?? string.Empty).Trim();
                string indexString = (colModel.ColDataParamIndex ?? string.Empty).Trim();
                if (string.Equals(datatype, "SN", StringComparison.OrdinalIgnoreCase))
                {
                    // Reads the value stored under the key FaultNumber. When that value is null,
                    // the cell is left empty.
                    text = rec.GetValue("FaultNumber")?.ToString() ?? string.Empty;
                }
                else if (string.Equals(datatype, "DT", StringComparison.OrdinalIgnoreCase))
                {
                    // The column lists parameter indexes separated by commas, such as "3,4,5".
                    // Entries that do not parse, or that name an unknown index, are skipped.
                    var pieces = indexString.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();

                    int? dayValue = null;
                    int? monthValue = null;
                    int? yearValue = null;
                    int? hourValue = null;
                    int? minuteValue = null;
                    int? secondValue = null;
                    int? millisecondValue = null;
                    var stringParts = new List<string>();

                    foreach (var p in pieces)
                    {
                        if (int.TryParse(p, out var idx) && indexToKey.TryGetValue(idx, out var key))
                        {
                            int? num = rec.GetIntValue(key);
                            if (num.HasValue)
                            {
                                string lower = key.ToLowerInvariant();
                                // Each date-time part is picked by a substring of the parameter
                                // name, and only the first match for each part counts. Branch
                                // order matters: a name with "date" is taken as the day before
                                // "min" or "sec" are checked, and "millisecond", which contains
                                // "sec", is checked before "sec".
                                if (lower.Contains("date") && !dayValue.HasValue)
                                    dayValue = num.Value;
                                else if (lower.Contains("month") && !monthValue.HasValue)
                                    monthValue = num.Value;
                                else if (lower.Contains("year") && !yearValue.HasValue)
                                    yearValue = num.Value;
                                else if (lower.Contains("hour") && !hourValue.HasValue)
                                    hourValue = num.Value;
                                else if (lower.Contains("min") && !minuteValue.HasValue)
                                    minuteValue = num.Value;
                                else if (lower.Contains("millisecond") && !millisecondValue.HasValue)
                                    millisecondValue = num.Value;
                                else if (lower.Contains("sec") && !secondValue.HasValue)
                                    secondValue = num.Value;
                            }

                            // Display strings are gathered for every known parameter, whether or
                            // not it held a number. They are the fallback text when no valid date
                            // can be built.
                            string dispRaw = rec.GetDisplayValue(key);
                            if (!string.IsNullOrEmpty(dispRaw))
                                stringParts.Add(dispRaw);
                        }
                    }

                    // A DateTime is only built when year, month and day are all present. Month and
                    // day are clamped, so month 13 becomes 12 and day 0 becomes 1. A date such as
                    // 31 April, or an hour of 25, still throws and falls back to the display
                    // strings.
                    if (yearValue.HasValue && monthValue.HasValue && dayValue.HasValue)
                    {
                        try
                        {
                            var dt = new DateTime(
                                year: yearValue.Value,
                                month: Math.Clamp(monthValue.Value, 1, 12),
                                day: Math.Clamp(dayValue.Value, 1, 31),
                                hour: hourValue ?? 0,
                                minute: minuteValue ?? 0,
                                second: secondValue ?? 0,
                                millisecond: millisecondValue ?? 0
                            );
                            text = FaultRecordModel.FormatValue(dt);
                        }
                        catch
                        {
                            text = stringParts.Count > 0 ? string.Join(" ", stringParts) : string.Empty;
                        }
                    }
                    else
                    {
                        text = stringParts.Count > 0 ? string.Join(" ", stringParts) : string.Empty;
                    }
                }
                else if (string.Equals(datatype, "DV", StringComparison.OrdinalIgnoreCase) || string.Equals(datatype, "DC", StringComparison.OrdinalIgnoreCase))
                {
                    // DV and DC take a single parameter index. Its integer value is matched to the
                    // table's DataKey as a string, so raw 3 matches key "3". DV then shows
                    // DataValue and DC shows DataCategory.
                    if (int.TryParse(indexString, out var paramIdx) && indexToKey.TryGetValue(paramIdx, out var key))
                    {
                        int? rawVal = rec.GetIntValue(key);
                        if (rawVal != null && faultNode.RecordsTable != null)
                        {
                            var tableRow = faultNode.RecordsTable.FirstOrDefault(t => t.DataKey == rawVal.Value.ToString());
                            if (tableRow != null)
                            {
                                text = string.Equals(datatype, "DV", StringComparison.OrdinalIgnoreCase)
                                     ? tableRow.DataValue
                                     : tableRow.DataCategory;
                            }
                        }
                        // When there is no value, no table, no matching key or an empty table
                        // entry, the parameter's own display text is used instead.
                        if (string.IsNullOrEmpty(text))
                        {
                            text = rec.GetDisplayValue(key) ?? string.Empty;
                        }
                    }
                }
                else
                {
                    // Any other column type joins the display values of its listed parameters with
                    // spaces. Missing or empty values are left out.
                    var pieces = indexString.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();

                    if (pieces.Count == 0)
                    {
                        text = string.Empty;
                    }
                    else
                    {
                        var combined = new List<string>();
                        foreach (var p in pieces)
                        {
                            if (int.TryParse(p, out var paramIdx)
                                && indexToKey.TryGetValue(paramIdx, out var key))
                            {
                                string disp = rec.GetDisplayValue(key);
                                if (!string.IsNullOrEmpty(disp))
                                    combined.Add(disp);
                            }
                        }
                        text = string.Join(" ", combined);
                    }
                }
                // Each cell carries the column's width so that the view can line up cells with the
                // headers.
                row.Cells.Add(new CellVm { Text = text, ColWidth = colModel.ColWidth });
            }
            Rows.Add(row);
        }
        OnPropertyChanged(nameof(Rows));
    }

    /// <summary>
    /// Sets a parameter's value and display string on a <see cref="FaultRecordModel"/> based on computed raw value,
    /// applying ShowList or Exit logic as needed.
    /// </summary>
    private void AssignValueToRecordDynamic(FaultRecordModel record, RecordParamModel param, double computedValue)
    {
        // Every parameter stores two entries: its value under its name, and its text under the
        // name with "_display" added.
        string paramName = param.ParameterName ?? string.Empty;

        // A parameter with IsExit set to 1 always shows "Off", whatever its decoded value.
        if (param.IsExit == 1)
        {
            record.SetValue(paramName, "Off");
            record.SetValue(paramName + "_display", "Off");
            return;
        }

        if (!string.IsNullOrWhiteSpace(param.ShowList))
        {
            // A list separated by '#' is indexed by the value minus MinValue, with any fraction
            // dropped toward zero. For example, "Stop#Run#Trip" with MinValue 0 and value 2 gives
            // "Trip". An out-of-range index falls through to the named lookup.
            if (param.ShowList.Contains("#"))
            {
                string[] parts = param.ShowList.Split(new[] { '#' }, StringSplitOptions.None);
                int listIndex = (int)(computedValue - param.MinValue);

                if (listIndex >= 0 && listIndex < parts.Length)
                {
                    string label = parts[listIndex];
                    record.SetValue(paramName, label);
                    record.SetValue(paramName + "_display", label);
                    return;
                }
            }
            // Otherwise ShowList is treated as the name of a lookup. The numeric value is kept,
            // and the resolved label becomes the display text.
            var lookupLabel = _deviceDetailService.ResolveLookupLabel(param.ShowList, (int)computedValue);
            if (!string.IsNullOrEmpty(lookupLabel))
            {
                record.SetValue(paramName, computedValue);
                record.SetValue(paramName + "_display", lookupLabel);
                return;
            }

            // When no label resolves, the display text becomes the ShowList text itself.
            record.SetValue(paramName, computedValue);
            record.SetValue(paramName + "_display", param.ShowList);
            return;
        }

        record.SetValue(paramName, computedValue);
        // Plain values show at most two decimals in invariant culture, so 3.0 shows as "3" and
        // 12.5 shows as "12.5".
        record.SetValue(paramName + "_display", computedValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Converts a contiguous block of register bytes into a dictionary mapping each 16-bit register address to its two-byte data.
    /// </summary>
    /// <param name="data">The raw byte array of register values.</param>
    /// <param name="startAddress">The starting register address corresponding to the first two bytes of <paramref name="data"/>.</param>
    /// <returns>
    /// A <see cref="Dictionary{TKey, TValue}"/> where each key is a register address (incrementing by one for each 2-byte pair),
    /// and each value is the corresponding pair of bytes.
    /// </returns>
    private Dictionary<int, byte[]> CreateAddressDataMap(byte[] data, int startAddress)
    {
        // Pairs the bytes two by two under consecutive addresses. For example, bytes A, B, C at
        // address 100 give 100 → A B and 101 → C 0, so an odd trailing byte is padded with zero.
        var dict = new Dictionary<int, byte[]>();
        for (int i = 0; i < data.Length; i += 2)
        {
            int addr = startAddress + i / 2;
            var pair = new byte[2];
            if (i < data.Length) pair[0] = data[i];
            if (i + 1 < data.Length) pair[1] = data[i + 1];
            dict[addr] = pair;
        }
        return dict;
    }

    /// <summary>
    /// Extracts and scales a single parameter's value from the raw byte map for a specific record.
    /// </summary>
    /// <param name="addressDataMap">
    /// A dictionary mapping absolute register addresses to their raw data bytes.
    /// </param>
    /// <param name="param">
    /// The parameter metadata (address offset, data length, factor).
    /// </param>
    /// <param name="recordIndex">
    /// The zero-based index of the fault record.
    /// </param>
    /// <param name="recordCount">
    /// The number of registers per fault record.
    /// </param>
    /// <returns>
    /// A <see cref="double"/> representing the parameter's scaled physical value.
    /// </returns>
    private double ExtractParameterValue(
        Dictionary<int, byte[]> addressDataMap,
        RecordParamModel param,
        int recordIndex,
        int recordCount)
    {
        int addressOffset = param.Address;
        int dataBytes = param.DataBytes;
        double factor = param.Factor;
        double offset = param.Offset;
        double divisor = param.Divison;
        // The smallest key is the address the block was read from. Parameter addresses are offsets
        // from the node's StartAddress, so StartAddress 1000, a block read at 1040 and parameter
        // address 1002 give 1042. An empty map makes Min throw an InvalidOperationException.
        int startRegister = addressDataMap.Keys.Min();
        int paramStartAddr = startRegister + (addressOffset - _faultNode!.StartAddress);

        var raw = new byte[dataBytes];
        if (dataBytes == 1)
        {
            // A one-byte value is the low byte of its register.
            if (addressDataMap.ContainsKey(paramStartAddr))
                raw[0] = addressDataMap[paramStartAddr][1];
        }
        else if (dataBytes == 2)
        {
            if (addressDataMap.ContainsKey(paramStartAddr))
            {
                var bHigh = addressDataMap[paramStartAddr];
                raw[0] = bHigh[0];
                raw[1] = bHigh[1];
            }
        }
        else if (dataBytes == 4)
        {
            // A four-byte value spans two consecutive registers, high word first. A register
            // missing from the map leaves its two bytes at zero.
            if (addressDataMap.ContainsKey(paramStartAddr))
            {
                var b1 = addressDataMap[paramStartAddr];
                raw[0] = b1[0]; raw[1] = b1[1];
            }
            if (addressDataMap.ContainsKey(paramStartAddr + 1))
            {
                var b2 = addressDataMap[paramStartAddr + 1];
                raw[2] = b2[0]; raw[3] = b2[1];
            }
        }

        uint rawUInt;

        if (dataBytes == 1)
        {
            rawUInt = raw[0];
        }
        else if (dataBytes == 2)
        {
            // Register bytes are big-endian, so the bytes 0x12 and 0x34 give 4660. A one-byte
            // parameter in that same register reads 0x34, which is 52.
            rawUInt = (uint)((raw[0] << 8) | raw[1]);
        }
        else if (dataBytes == 4)
        {
            rawUInt = (uint)((raw[0] << 24) | (raw[1] << 16) | (raw[2] << 8) | raw[3]);
        }
        else
        {
            // Only 1-, 2- and 4-byte parameters are decoded. Any other size reads as raw 0 and
            // still goes through offset and scaling.
            rawUInt = 0;
        }

        // Scaling is (raw + Offset) * Factor / Divison. For example, raw 2305 with offset 0,
        // factor 1 and divisor 10 gives 230.5. Because this is double arithmetic, a zero divisor
        // gives infinity or NaN rather than an exception.
        return (rawUInt + offset) * factor / divisor;
    }

    /// <summary>
    /// Computes the total byte count for all fault parameters.
    /// </summary>
    private int GetTotalParameterSize()
    {
        // Sums the byte sizes of the visible parameters only. It reads the node again from the
        // service instead of using _faultNode, and returns 0 when the node or its parameters are
        // missing.
        var faultNode = _deviceDetailService.GetDataRecords()?
                        .RecordsNodes?
                        .FirstOrDefault(n => n.NodeName == "Fault Records");
        if (faultNode?.Parameters == null) return 0;
        return faultNode.Parameters.Where(p => p.IsVisible).ToList()
                                   .Sum(p => p.DataBytes);
    }

    protected override void UpdatePagedRecords()
    {
        // Rows are rebuilt from FilteredRecords after the base update, and the no-selection state
        // follows whether any row was built.
        base.UpdatePagedRecords();

        Rows.Clear();
        if (_faultNode != null && FilteredRecords.Any())
        {
            BuildRows(FilteredRecords.ToList(), _faultNode);
        }
        IsNoSelectionVisible = Rows.Count == 0; 
    }

    public void SyncSelectionState()
    {
        // The no-selection message shows when Rows is null or empty.
        IsNoSelectionVisible = !(Rows?.Count > 0);
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The save dialog needs the main window. Without a window, or when the dialog is
        // cancelled, nothing is written.
        var window = SelectedDeviceContext.CurrentMainWindow;
        if (window == null)
            return;


        string fileName = await CsvFileSaveHelper.ShowEventFaultCsvSaveDialogAsync(window);

        if (string.IsNullOrWhiteSpace(fileName))
            return;

        if (!fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            fileName += ".csv";

        try
        {
            var csvLines = new List<string>();

            // Header names are joined as they are, without the quoting that cell values get.
            if (Columns.Any())
            {
                var header = string.Join(",", Columns.Select(c => c.ColHeader));
                csvLines.Add(header);
            }

            // One line is written per entry in SelectedRecords, the list filled by the last
            // refresh.
            foreach (var record in SelectedRecords)
            {
                var rowValues = new List<string>();

                foreach (var col in Columns)
                {
                    string text = "";

                    // Only SN columns are treated specially here. DT, DV and DC columns export the
                    // joined display values of their parameters, so their text can differ from the
                    // on-screen cells.
                    if (string.Equals(col.ColDataType, "SN", StringComparison.OrdinalIgnoreCase))
                    {
                        text = record.FaultNumber.ToString();
                    }
                    else
                    {
                        var parts = (col.ColDataParamIndex ?? "")
                                      .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                      .Select(t => t.Trim());

                        var strBuilder = new List<string>();
                        foreach (var part in parts)
                        {
                            if (!int.TryParse(part, out int idx))
                                continue;

                            var param = _faultNode?.Parameters?
                                         .FirstOrDefault(p => p.ParmIndex == idx);

                            if (param == null) continue;

                            string disp = record.GetDisplayValue(param.ParameterName);

                            if (!string.IsNullOrEmpty(disp))
                                strBuilder.Add(disp);
                        }

                        text = string.Join(" ", strBuilder);
                    }

                    // Text containing a comma or a quote is wrapped in quotes, with inner quotes
                    // doubled, so a"b,c becomes "a""b,c".
                    if (text.Contains(",") || text.Contains("\""))
                        text = "\"" + text.Replace("\"", "\"\"") + "\"";

                    rowValues.Add(text);
                }

                csvLines.Add(string.Join(",", rowValues));
            }

            // WriteAllLinesAsync replaces any existing file with the same name.
            await File.WriteAllLinesAsync(fileName, csvLines);
            var completedMessage = new CustomAlertPopup();
            completedMessage.SetMessage("Export completed successfully.", "Success");
            // The overlay is shown before the popup, and every way of closing the popup hides it
            // again.
            SidePanelNavigation.Instance?.ShowModalOverlay();
            completedMessage.OkClicked = () =>
            {
                SidePanelNavigation.Instance?.HideModalOverlay();
            };
            completedMessage.CancelClicked = completedMessage.OkClicked;
            completedMessage.ClosedClicked = completedMessage.OkClicked;
            await SidePanelNavigation.Instance.ShowPopupAsync(completedMessage);
        }
        catch (Exception ex)
        {
            // Any failure, including the file write, is logged and reported to the user with the
            // exception message.
            Serilog.Log.Error(ex, "Error during CSV export");
            await DevicePopupHelper.ShowAlertAsync("Error", "Export failed: " + ex.Message);
        }
    }
}
