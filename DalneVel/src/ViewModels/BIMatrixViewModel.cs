/*
 * Loads the "DI Matrix" nodes of the selected device's configuration into a grid of checkbox
 * columns, then reads and writes that grid over Modbus serial. The constructor loads the
 * configuration and calls LoadMatrix, which gives each visible parameter one BOAssignment per
 * column. The refresh method reads the registers of all visible parameters in one 0x03 request and
 * unpacks each register's bits into its row. The save method writes each edited row with its own
 * 0x06 request. Each assignment carries IsChecked and OriginalChecked; HasPendingChanges and the
 * save compare the two to find edits, and every successful read or write sets them equal.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.IO;
using System.Collections.ObjectModel;
using DalneVel.Library.Service.Device;
using System.Threading.Tasks;
using Serilog;
using System.Linq;
using System.Collections.Generic;
using DalneVel.Library.Models.Matrix;
using DalneVel.Library.Json.JModel;
using DalneVel.Library.Context;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Helper;
using System.IO.Ports;
using DalneVel.Library.Exceptions;
using DalneVel.Messages;

namespace DalneVel.ViewModels
{
    public partial class BIMatrixViewModel : ObservableObject
    {
        /// <summary>
        /// Set only by LoadMatrix. It is never null after construction and is an empty list when
        /// the configuration has no matching node.
        /// </summary>
        [ObservableProperty]
        List<MatrixNodeModel> matrixNodes;

        /// <summary>
        /// Holds one header per column, numbered from 1. Its count matches the number of
        /// BOAssignments in each visible row.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<int> matrixHeaders;

        /// <summary>
        /// Holds the visible rows of the first node only. The refresh reads visible rows of every
        /// node, while the save writes only rows of the first node.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<MatrixParmModel> visibleParameters;

        private readonly IDeviceModelDetailService _deviceModelDetail;

        /// <summary>
        /// SelectedDeviceContext.SelectedDeviceDbName must already be set, because the
        /// configuration is loaded here before the grid is built.
        /// </summary>
        public BIMatrixViewModel(IDeviceModelDetailService deviceModelDetail)
        {
            _deviceModelDetail = deviceModelDetail;
            _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
            LoadMatrix();
        }

        private void LoadMatrix()
        {
            // A null matrix or a null node list falls back to an empty list, so the rest of the
            // class can skip null checks on MatrixNodes.
            MatrixNodes = _deviceModelDetail.GetMatrix()?.MatrixNodes?.Where(m => m.NodeName == "DI Matrix").ToList()
                          ?? new List<MatrixNodeModel>();

            var firstNode = MatrixNodes.FirstOrDefault();
            // MatrixCount is text and is read from the first node only, yet it sizes the rows of
            // every node. Text that is not a number, zero or a negative value takes the else
            // branch.
            if (firstNode != null && int.TryParse(firstNode.MatrixCount, out int matrixCount) && matrixCount > 0)
            {
                // Worked example: a count of "60" gives 50 columns, and a count of "8" gives 8
                // columns.
                int maxColumns = Math.Min(matrixCount, 50);
                MatrixHeaders = new ObservableCollection<int>(Enumerable.Range(1, maxColumns));

                // Each visible row gets a fresh assignment collection, so any earlier edits or
                // read values are dropped.
                foreach (var parm in MatrixNodes.SelectMany(x => x.Parameters.Where(p => p.IsVisible)))
                {
                    parm.BoAssignments = new ObservableCollection<BOAssignment>(
                        Enumerable.Range(1, maxColumns).Select(index => new BOAssignment { Index = index }));
                }
            }
            else
            {
                // With no valid count there are no headers and no columns, so the refresh and the
                // save find no bits to set.
                MatrixHeaders = new ObservableCollection<int>();
                foreach (var parm in MatrixNodes.SelectMany(x => x.Parameters.Where(p => p.IsVisible)))
                {
                    parm.BoAssignments = new ObservableCollection<BOAssignment>();
                }
            }

            if (MatrixNodes.Any())
            {
                VisibleParameters = new ObservableCollection<MatrixParmModel>(
                    MatrixNodes.First().Parameters.Where(p => p.IsVisible)
                );
            }
            else
            {
                VisibleParameters = new ObservableCollection<MatrixParmModel>();
            }
        }

        public async Task<bool> RefreshBIMatrixFromDeviceAsync()
        {
            // With no port selected, this returns false without showing a popup.
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort)) return false;

            var matrixParams = MatrixNodes.SelectMany(m => m.Parameters).Where(p => p.IsVisible).ToList();
            if (!matrixParams.Any()) return false;

            // One request spans from the lowest to the highest address, gaps included. Worked
            // example: addresses 40, 41 and 43 give a start of 40 and a count of 4 registers.
            int StartAddr = matrixParams.Min(p => p.Address);
            ushort RegNumber = (ushort)(matrixParams.Max(p => p.Address) - StartAddr + 1);

            // The frame bytes are unit address 100, function 0x03 (read holding registers), then
            // the start address and the register count, each high byte first.
            byte[] modbusCommand = new byte[]
            {
                100,
                0x03,
                (byte)(StartAddr >> 8), (byte)(StartAddr & 0xFF),
                (byte)(RegNumber >> 8), (byte)(RegNumber & 0xFF)
            };

            // The port settings of 9600 baud, 8 data bits, no parity and one stop bit are fixed
            // here.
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
                var response = modbusService.SendCommandWithRetries(modbusCommand, retries: 3);
                modbusService.Close();
                // A null response means no reply arrived after the retries.
                if (response == null || !ModbusSerialService.ValidateResponseCRC(response))
                {
                    // Device did not respond or response is invalid - show device not connected popup
                    DeviceStatusNotifier.SetDisconnected();
                    await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                    return false;
                }
                DeviceStatusNotifier.SetConnected();
                // In a 0x03 reply, byte 2 holds the data byte count and the data starts at byte 3,
                // two bytes per register with the high byte first.
                int byteCount = response[2];
                byte[] valueBytes = response.Skip(3).Take(byteCount).ToArray();

                foreach (var parm in matrixParams)
                {
                    // Worked example: address 43 with a start of 40 gives an offset of 6, so bytes
                    // 6 and 7 are read. A register beyond the returned bytes leaves its row
                    // untouched.
                    int byteOffset = (parm.Address - StartAddr) * 2;
                    if (byteOffset + 1 < valueBytes.Length)
                    {
                        ushort value = (ushort)((valueBytes[byteOffset] << 8) | valueBytes[byteOffset + 1]);
                        for (int i = 0; i < parm.BoAssignments.Count; i++)
                        {
                            // Bit i of the register maps to column i + 1, so at most the low 16
                            // columns can be represented; later columns read as unchecked.
                            bool isChecked = i < 16 && (value & (1 << i)) != 0;
                            parm.BoAssignments[i].IsChecked = isChecked;
                            // Setting both values marks the row as unedited, so HasPendingChanges
                            // returns false after a successful read.
                            parm.BoAssignments[i].OriginalChecked = isChecked;
                        }
                    }
                }

                return true;
            }
            catch (CrcValidationException ex)
            {
                // On a CRC failure the device is marked disconnected and an alert shows the
                // exception's message.
                Log.Error(ex, "CRC validation failed while reading BI matrix values.");
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
                return false;
            }
            catch (IOException ex)
            {
                DeviceStatusNotifier.SetDisconnected();
                // Show Device Not Connected popup
                await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                Log.Error(ex, "Device disconnected.");
                return false;
            }
            catch (Exception ex)
            {
                modbusService.Close();
                // This catch-all only logs the message. It shows no popup and leaves the
                // connection status unchanged.
                Log.Error("Error while reading BI matrix values: " + ex.Message);
                return false;
            }
            finally
            {
                modbusService.Close();
            }
        }

        /// <summary>
        /// Writes each visible row that has edits as one register with function 0x06, reporting
        /// progress as a percentage of the edited rows. Succeeds if at least one write got a
        /// reply and no error ended the loop.
        /// </summary>
        public async Task<SaveResponseHelper> SaveBIMatrixToDeviceAsync(IProgress<double> progress = null)
        {
            // A missing port fails before any port is opened.
            if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
                return SaveResponseHelper.Failed("Connection Error", "No port selected");

            var matrixNode = MatrixNodes.FirstOrDefault();
            if (matrixNode == null || matrixNode.Parameters.Count == 0)
                return SaveResponseHelper.Failed("Error", "No parameters to save");

            // Only visible rows of the first node that have at least one column are considered.
            var matrixParams = matrixNode.Parameters.Where(parm => parm.IsVisible && parm.BoAssignments != null && parm.BoAssignments.Count > 0).ToList();
            // The total is the number of edited rows and is the denominator for progress. Worked
            // example: 4 edited rows report 25, 50, 75 and 100.
            int total = matrixParams.Count(parm => parm.BoAssignments.Any(a => a.IsChecked != a.OriginalChecked));
            int sentCount = 0;

            using ModbusSerialService modbusService = new ModbusSerialService(
                SelectedDeviceContext.SelectedPort,
                9600,
                Parity.None,
                8,
                StopBits.One
            );

            bool anySuccess = false;
            try
            {
                modbusService.Open();

                foreach (var parm in matrixParams)
                {
                    if (!parm.IsVisible || parm.BoAssignments == null || parm.BoAssignments.Count == 0)
                        continue;

                    // Unchanged rows are skipped; progress counts the changed ones.
                    bool hasChanges = parm.BoAssignments.Any(a => a.IsChecked != a.OriginalChecked);
                    if (!hasChanges) continue;

                    ushort valueToSend = 0;
                    // Mirrors the read mapping: column bitIndex + 1 sets bit bitIndex; e.g.
                    // columns 1 and 3 checked give 0x0005. Bits past 15 do not fit the ushort,
                    // so later columns set none.
                    for (int bitIndex = 0; bitIndex < parm.BoAssignments.Count; bitIndex++)
                    {
                        if (bitIndex < 16 && parm.BoAssignments[bitIndex].IsChecked)
                            valueToSend |= (ushort)(1 << bitIndex);
                    }

                    // Function 0x06 writes a single register. The frame carries the value where a
                    // read frame carries the count.
                    byte FunctionCode = 0x06;
                    ushort address = (ushort)(parm.Address);

                    byte[] modbusCommand = new byte[]
                    {
                        100,
                        FunctionCode,
                        (byte)(address >> 8),
                        (byte)(address & 0xFF),
                        (byte)(valueToSend >> 8),
                        (byte)(valueToSend & 0xFF)
                    };

                    var response = modbusService.SendCommandWithRetries(modbusCommand, retries: 3);
                    // Any non-null reply counts as success for this row.
                    if (response != null)
                    {
                        anySuccess = true;
                        DeviceStatusNotifier.SetConnected();

                        // Update original values after successful write
                        foreach (var assignment in parm.BoAssignments)
                        {
                            // Only rows whose write got a reply become unedited. A row with no
                            // reply stays pending and will be sent again on the next save.
                            assignment.OriginalChecked = assignment.IsChecked;
                        }
                    }
                    else
                    {
                        // A missing reply does not stop the loop, so the remaining rows are still
                        // tried.
                        DeviceStatusNotifier.SetDisconnected();
                    }

                    // The count advances for every edited row, whether or not its write got a
                    // reply, so progress still reaches 100.
                    sentCount++;
                    var progressValue = (double)sentCount / total * 100;
                    progress?.Report(progressValue);
                    
                    // Pauses 200 ms after each row before sending the next.
                    await Task.Delay(200);
                }
            }
            catch (CrcValidationException ex)
            {
                Log.Error(ex, "CRC validation failed while writing BI matrix values.");
                DeviceStatusNotifier.SetDisconnected();
                // Returns at once without awaiting the popup; the finally block still closes the
                // port. Rows written before the error keep their updated OriginalChecked.
                var vm = SaveResponseHelper.Failed("Connection Failed", ex.Message);
                _ = DevicePopupHelper.ShowAlertAsync("Connection Failed", ex.Message);
                return vm;
            }
            catch (NegativeAcknowledgmentException ex)
            {
                Log.Error(ex, "Device returned NAK while writing BI matrix values.");
                // A NAK from the device fails the save but does not change the connection status.
                var vm = SaveResponseHelper.Failed("Operation Failed", ex.Message);
                _ = DevicePopupHelper.ShowAlertAsync("Operation Failed", ex.Message);
                return vm;
            }
            catch (IOException ex)
            {
                // An IO or other error ends the loop with rows left unwritten, so the save fails
                // even if rows before the error were written.
                DeviceStatusNotifier.SetDisconnected();
                Log.Error(ex, "Device disconnected.");
                anySuccess = false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while writing BI matrix data to device.");
                anySuccess = false;
            }
            finally
            {
                modbusService.Close();
            }

            if (!anySuccess)
            {
                return SaveResponseHelper.Failed("Connection Error", "Failed to save BI Matrix to the device. Please check your connection and try again.");
            }

            return SaveResponseHelper.Successful();
        }

        /// <summary>
        /// Discards all edits by reloading the device configuration and rebuilding every assignment
        /// from scratch.
        /// </summary>
        public void Reset()
        {
            // Clearing the current collections first empties any bound views before LoadMatrix
            // assigns new ones.
            MatrixNodes.Clear();
            MatrixHeaders.Clear();
            _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
            LoadMatrix();
        }

        public bool HasPendingChanges()
        {
            // The null check matters only if MatrixNodes was set to null from outside.
            var nodes = this.MatrixNodes;
            if (nodes == null)
                return false;

            return nodes.SelectMany(n => n.Parameters)
                        .Where(p => p.IsVisible && p.BoAssignments != null)
                        .SelectMany(p => p.BoAssignments)
                        .Any(a => a.IsChecked != a.OriginalChecked);
        }
    }
}
