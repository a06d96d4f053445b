/*
 * Shows a device's visible metering parameters and fills in their live values over a serial Modbus
 * link. The constructor and Reset load the device configuration for the selected database before
 * reading its metering parameters, because GetMetering reads from that configuration.
 * RefreshMeteringValuesAsync sends one read that covers every listed parameter's registers. It
 * then decodes each parameter's bytes from the shared data block and writes a formatted string
 * into its Value. Connection state goes to DeviceStatusNotifier, and failures end in a popup or a
 * log entry, returning false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DalneVel.Library.Context;
using DalneVel.Library.Exceptions;
using DalneVel.Library.Models.Meter;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Messages;
using DalneVel.Helper;
using Serilog;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace DalneVel.ViewModels
{
    public partial class MeteringViewModel : ObservableObject
    {
        [ObservableProperty]
        private ObservableCollection<MeteringParameterModel> meteringParameters;

        private readonly IDeviceModelDetailService _deviceModelDetail;

        public MeteringViewModel(IDeviceModelDetailService deviceModelDetail)
        {
            _deviceModelDetail = deviceModelDetail;
            _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
            LoadMetering();
        }

        private void LoadMetering()
        {
            var meteringModel = _deviceModelDetail.GetMetering();

            // A null at any step, or a null Parameters list, leaves an empty collection rather
            // than a null one.
            var parameters = meteringModel?.MeteringNode?.Parameters?
                                .Where(p => p.IsVisible == true);
            
            MeteringParameters = new ObservableCollection<MeteringParameterModel>(parameters ?? new List<MeteringParameterModel>());
        }

        public async Task<bool> RefreshMeteringValuesAsync()
        {
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
                return false;

            var paramList = MeteringParameters.ToList();

            // Min and Max throw on an empty list, so nothing is read without parameters.
            if (!paramList.Any())
                return false;
            int minAddress = paramList.Min(p => p.Address);
            // Spans from the lowest start register to the highest end register. For example, with
            // a 2-byte parameter at address 10 and a 4-byte one at 12, this gives 14 - 10 = 4
            // registers.
            ushort totalRegisters = (ushort)(paramList.Max(p => p.Address + p.DataBytes / 2) - minAddress);

            // Start address and register count are packed high byte first. 0x04 is the Modbus
            // read-input-registers function code.
            byte[] command = new byte[]
            {
                100,
                0x04,
                (byte)(minAddress >> 8),
                (byte)(minAddress & 0xFF),
                (byte)(totalRegisters >> 8),
                (byte)(totalRegisters & 0xFF)
            };

            var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort);
            byte[]? response = null;

            try
            {
                modbusService.Open();
                response = modbusService.SendCommandWithRetries(command);

                if (response == null)
                {
                    Log.Error("Metering read failed: No response or CRC validation failed after retries.");
                    DeviceStatusNotifier.SetDisconnected();
                    await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                    return false;
                }

                DeviceStatusNotifier.SetConnected();

                // Follows the Modbus response layout: byte count at index 2, with register data
                // starting at index 3.
                byte byteCount = response[2];
                byte[] dataBytes = response.Skip(3).Take(byteCount).ToArray();

                foreach (var param in paramList)
                {
                    // Each register is two bytes. In the example above, address 12 starts at byte
                    // 4 of the data block.
                    int offset = (param.Address - minAddress) * 2;
                    // Parameters whose bytes fall outside the returned data are skipped and keep
                    // their previous Value.
                    if (offset < 0 || offset + param.DataBytes > dataBytes.Length)
                        continue;

                    byte[] value = dataBytes.Skip(offset).Take(param.DataBytes).ToArray();

                    double val;

                    if (param.DataBytes == 2)
                    {
                        ushort reg1 = (ushort)((value[0] << 8) + value[1]);
                        // Bytes 0x01 0x2C give 300. With Offset 0, Factor 1 and Divison 10, this
                        // yields 30.
                        val = (reg1 + param.Offset) * param.Factor / param.Divison;
                    }
                    else if (param.DataBytes == 4)
                    {
                        ushort reg1 = (ushort)((value[0] << 8) + value[1]);
                        ushort reg2 = (ushort)((value[2] << 8) + value[3]);

                        // A zero second register makes the first register the whole value.
                        // Otherwise the first register is the high word, so registers 1 and 2
                        // combine to 65538.
                        double combined = (reg2 == 0)
                            ? reg1
                            : (uint)(reg1 << 16 | reg2);

                        val = (combined + param.Offset) * param.Factor / param.Divison;
                    }
                    else
                    {
                        continue;
                    }

                    // An IsExit of 1 shows "Off" whatever value was read. A ShowList maps the
                    // truncated integer value to a label.
                    if (param.IsExit == 1)
                        param.Value = "Off";
                    else if (!string.IsNullOrWhiteSpace(param.ShowList))
                        param.Value = GetLabelFromShowList(param, (int)val);
                    else
                        param.Value = val.ToString("0.##");
                }

                // Only reached after a response; parameters with unsupported sizes are left
                // unchanged.
                return true;
            }
            catch (CrcValidationException ex)
            {
                Log.Error(ex, "CRC validation failed while reading metering values.");
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                return false;
            }
            catch (IOException ex)
            {
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while refreshing metering values.");
                return false;
            }
            finally
            {
                // Runs on every path, including the early false return when no response arrives.
                modbusService.Close();
            }
        }

        private string GetLabelFromShowList(MeteringParameterModel param, int value)
        {
            if (string.IsNullOrWhiteSpace(param.ShowList))
                return value.ToString();

            // A label resolved by the device configuration takes priority over the inline '#'
            // list.
            string? resolved = _deviceModelDetail.ResolveLookupLabel(param.ShowList, value);

            if (!string.IsNullOrEmpty(resolved))
                return resolved;

            var showItems = param.ShowList.Split('#');
            
            // The list is indexed from MinValue. With "Off#On" and MinValue 0, a value of 1 gives
            // "On", while 2 falls outside the list and returns "2".
            if ((value - param.MinValue) < 0 || (value - param.MinValue) >= showItems.Length)
                return value.ToString();

            return showItems[(value - param.MinValue)];
        }

        public void Reset()
        {
            // Emptied before reloading; LoadMetering then replaces the collection, so the view
            // sees a fresh list from the reloaded configuration.
            MeteringParameters.Clear();
            _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
            LoadMetering();
        }
    }
}
