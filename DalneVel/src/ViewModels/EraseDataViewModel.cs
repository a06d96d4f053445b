/*
 * Loads reset-counter entries from the device settings, splits them into two bindable lists by
 * heading, and writes one entry at a time to the connected device over serial Modbus. The
 * constructor fills the lists. Reset empties them, reloads the configuration for the selected
 * device and fills them again. ExecuteEraseAsync checks that a device is available, builds a
 * six-byte frame from the entry, sends it off the calling thread and records the outcome in the
 * entry's own Status and IsBusy.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Exceptions;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Messages;
using Serilog;

namespace DalneVel.ViewModels;

public partial class EraseDataViewModel : ObservableObject
{
    private readonly IDeviceModelDetailService _deviceModelDetailService;
    
    /// <summary>
    /// The generated property stays null until a settings object with ResetCounters has been
    /// loaded.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ResetCounterModel> eraseRecords;

    [ObservableProperty]
    private ObservableCollection<ResetCounterModel> resetCountersData;

    public EraseDataViewModel(IDeviceModelDetailService deviceModelDetailService)
    {
        _deviceModelDetailService = deviceModelDetailService;
        LoadResetCounters();
    }

    private void LoadResetCounters()
    {
        var settings = _deviceModelDetailService.GetSettings();
        // When settings or its ResetCounters is null, both lists keep their current contents, so
        // after Reset they stay empty.
        if (settings?.ResetCounters != null)
        {
            // Flatten all ResetCounterModel items from all containers
            var allResetCounters = settings.ResetCounters
                .SelectMany(rcc => rcc.Items)
                .ToList();

            // Filter based on the design specification where Heading is "Erase Records"
            EraseRecords = new ObservableCollection<ResetCounterModel>(
                allResetCounters.Where(x => x.Heading == "Erase Records")
            );

            // Filter based on the design specification where Heading is "Reset Counters"
            ResetCountersData = new ObservableCollection<ResetCounterModel>(
                allResetCounters.Where(x => x.Heading == "Reset Counters")
            );
        }
    }

    /// <summary>
    /// The generator exposes this as ExecuteEraseCommand, and the bound entry arrives as the
    /// command parameter.
    /// </summary>
    [RelayCommand]
    private async Task ExecuteEraseAsync(ResetCounterModel model)
    {
        if (model == null) return;

        if (SelectedDeviceContext.IsDeviceAvailable != true)
        {
            await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
            return;
        }

        model.IsBusy = true;
        // Yielding lets the IsBusy change reach the bound view before the port is opened.
        await Task.Yield();

        using (var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One))
        {
            bool success = false;
            try
            {
                modbusService.Open();

                // Construct command: SlaveId (100) + FunctionCode + Address + Value
                byte slaveId = 100;
                byte functionCode = model.WriteFunctionCode;
                ushort address = model.Address;
                ushort value = model.ResetValue;

                // Address and value are split big-endian. For example, address 0x0102 and value
                // 0x0001 give 100, code, 0x01, 0x02, 0x00, 0x01.
                byte[] command = new byte[]
                {
                    slaveId,
                    functionCode,
                    (byte)(address >> 8),       // Address High
                    (byte)(address & 0xFF),     // Address Low
                    (byte)(value >> 8),         // Value High
                    (byte)(value & 0xFF)        // Value Low
                };

                // The send runs on a pool thread. A null response is treated as failure, not as an
                // exception.
                byte[]? response = await Task.Run(() => modbusService.SendCommandWithRetries(command));

               
                if (response != null)
                {
                    success = true;
                    DeviceStatusNotifier.SetConnected();
                    Log.Error($"Successfully sent {model.Heading} - {model.ParameterName} erase/reset.");
                }
                else
                {
                    Log.Error($"Failed to send {model.Heading} - {model.ParameterName}.");
                }
            }
            catch(CrcValidationException crcEx)
            {
                // A CRC failure reports a disconnect and shows a popup, then returns before Status
                // is set. The finally block still closes the port and clears IsBusy.
                Log.Error(crcEx, "CRC validation failed while writing reset values.");
                DeviceStatusNotifier.SetDisconnected();

                // Show alert to user for write CRC mismatch
                await DevicePopupHelper.ShowAlertAsync("Connection Failed", crcEx.Message);
                return;
            }
            catch (System.IO.IOException ioEx)
            {
                // I/O and other errors leave success false, so they fall through to the "Failed"
                // status below.
                DeviceStatusNotifier.SetDisconnected();
                Log.Error(ioEx, "Device disconnected.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error erasing/resetting {model.Heading} - {model.ParameterName}");
            }
            finally
            {
                modbusService.Close();
                model.IsBusy = false;
            }
            
            // The status text is chosen by heading, so any heading other than "Erase Records" gets
            // the "Reset" wording.
            if (success)
            {
                // Update the individual button's status only
                model.Status = model.Heading == "Erase Records" ? "Erase Completed" : "Reset Completed";
            }
            else
            {
                model.Status = model.Heading == "Erase Records" ? "Erase Failed" : "Reset Failed";
            }
        }
    }

    public void Reset()
    {
        // Clear individual data collections to prevent duplicating items on reload; they are
        // still null when the first configuration had no reset counters.
        EraseRecords?.Clear();
        ResetCountersData?.Clear();

       // The configuration must be reloaded before LoadResetCounters so that the lists are rebuilt
       // from the new device's settings.
       _deviceModelDetailService.LoadDeviceConfiguration(
        SelectedDeviceContext.SelectedDeviceDbName);
        LoadResetCounters();
    }
}
