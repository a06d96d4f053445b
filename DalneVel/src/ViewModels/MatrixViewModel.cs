/*
 * Builds an editable grid of boolean cells from the device configuration and syncs it with the
 * device over Modbus on the selected serial port. Rows are the visible parameters of the first
 * matrix node, and columns are numbered from the node's matrix count, capped at 50.
 * RefreshMatrixFromDeviceAsync reads every row's register in one function 03 request and sets both
 * IsChecked and OriginalChecked. SaveMatrixToDeviceAsync writes back only the edited rows, one
 * function 06 write each. A difference between IsChecked and OriginalChecked marks an edit:
 * HasPendingChanges reads it, an accepted write clears it, and Reset rebuilds the grid from
 * configuration.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Exceptions;
using DalneVel.Library.Json.JModel;
using DalneVel.Library.Models.Matrix;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Messages;
using Serilog;

namespace DalneVel.ViewModels;

public partial class MatrixViewModel : ObservableObject
{
    /// <summary>
    /// LoadDeviceConfiguration has to run on this service before GetMatrix, so the constructor and
    /// Reset call them in that order.
    /// </summary>
    private readonly IDeviceModelDetailService _deviceModelDetail;

    /// <summary>
    /// Never null after LoadMatrix, because a null matrix becomes an empty list.
    /// </summary>
    [ObservableProperty] private List<MatrixNodeModel> _matrixNodes = null!;

    /// <summary>
    /// Column numbers shown as headers, running from 1 to the capped count.
    /// </summary>
    [ObservableProperty] private ObservableCollection<int> matrixHeaders = null!;

    /// <summary>
    /// The grid's rows, taken from the first node only.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MatrixParmModel> visibleParameters = null!;

    public MatrixViewModel(IDeviceModelDetailService deviceModelDetail)
    {
        _deviceModelDetail = deviceModelDetail;
        _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadMatrix();
    }
    
    
    // load the matrix 
    private void LoadMatrix()
    {
        var matrix = _deviceModelDetail.GetMatrix();
        // GetMatrix may return null; the grid then has no rows or columns.
        MatrixNodes = matrix?.MatrixNodes ?? [];

        // MatrixCount is a string on the first node. "8" gives columns 1..8 and "120" gives 1..50;
        // "abc", "0" or a missing node gives no columns.
        var countStr = MatrixNodes.FirstOrDefault()?.MatrixCount;
        if (countStr != null && int.TryParse(countStr, out var count) && count > 0)
        {
            var limited = Math.Min(count, 50);
            MatrixHeaders = new ObservableCollection<int>(Enumerable.Range(1, limited));

            // Every visible parameter of every node gets new assignments indexed 1..limited, which
            // replace any earlier cells.
            foreach (var boParameter in MatrixNodes.SelectMany(x => x.Parameters.Where(p => p.IsVisible)))
                boParameter.BoAssignments =
                    new ObservableCollection<BOAssignment>(
                        Enumerable.Range(1, limited).Select(index => new BOAssignment { Index = index }));
        }
        else
        {
            MatrixHeaders = [];
            // Visible parameters still get an empty collection rather than null, so refresh and
            // save find nothing to read or write for them.
            foreach (var boParameter in MatrixNodes.SelectMany(x => x.Parameters.Where(p => p.IsVisible)))
                boParameter.BoAssignments = new ObservableCollection<BOAssignment>();
        }

        // The ?? [] covers an empty node list, where FirstOrDefault yields null.
        VisibleParameters = new ObservableCollection<MatrixParmModel>(MatrixNodes.FirstOrDefault()?.Parameters
            .Where(p => p.IsVisible) ?? []);
    }

    // use 03 command read in device status on loading page 
    public async Task<bool> RefreshMatrixFromDeviceAsync()
    {
        // Without a port the method returns false before any device access, and no popup is shown.
        if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
            return false;

        try
        {
            var firstNode = MatrixNodes.FirstOrDefault();
            if (firstNode == null || firstNode.Parameters.Count == 0)
                return false;

            var visibleParms = firstNode.Parameters.Where(p => p.IsVisible).ToList();
            // If no parameter is visible, Min throws on the empty sequence; the general catch logs
            // it and returns false.
            var minAddress = visibleParms.Min(p => p.Address);
            // The end is the exclusive word after the last parameter. For example, addresses 100
            // and 101 with DataBytes 2 give max 102 and wordCount 2; DataBytes / 2 uses integer
            // division.
            var maxAddress = visibleParms.Max(p => p.Address + p.DataBytes / 2);
            var wordCount = (ushort)(maxAddress - minAddress);

            var command = new byte[6];
            command[0] = 0x64; // Device address        
            command[1] = 0x03; // Function: Read Holding Registers
            command[2] = (byte)(minAddress >> 8); // Start address high byte
            command[3] = (byte)(minAddress & 0xFF); // Start address low byte
            command[4] = (byte)(wordCount >> 8); // Word count high byte
            command[5] = (byte)(wordCount & 0xFF); // Word count low byte

            // The using disposes the service on every path, including exceptions thrown before
            // Close runs.
            using var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort!);
            modbusService.Open();
            var response = modbusService.SendCommandWithRetries(command, null, true);

            modbusService.Close();

            // A missing reply or a bad CRC marks the device disconnected and shows the
            // not-connected popup.
            if (response == null || !ModbusSerialService.ValidateResponseCRC(response))
            {
                DeviceStatusNotifier.SetDisconnected();
                await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
                return false;
            }

            DeviceStatusNotifier.SetConnected();
            // A function 03 reply is laid out as address, function, byte count, then data. Take
            // stops early if fewer bytes arrived than the count claims.
            var byteCount = response[2];
            var data = response.Skip(3).Take(byteCount).ToArray();

            foreach (var parm in visibleParms)
            {
                // Registers are two bytes each. Address 101 with minAddress 100 gives offset 2,
                // which reads data[2] and data[3].
                var dataOffset = (parm.Address - minAddress) * 2;

                if (parm.BoAssignments == null || parm.BoAssignments.Count == 0)
                    continue;

                // When the reply is too short for this offset, the row's cells keep their previous
                // values.
                for (var i = 0; i < parm.BoAssignments.Count; i++)
                    if (dataOffset + 1 < data.Length)
                    {
                        // Each visible parameter holds one big-endian 16-bit word at its offset in
                        // the response. Bit i of that word is column i+1 of the matrix, so columns
                        // past 16 read as unchecked.
                        var value = (ushort)((data[dataOffset] << 8) | data[dataOffset + 1]);
                        var isChecked = i < 16 && (value & (1 << i)) != 0;

                        parm.BoAssignments[i].IsChecked = isChecked;
                        // Setting OriginalChecked as well means freshly read cells don't count as
                        // pending changes.
                        parm.BoAssignments[i].OriginalChecked = isChecked;
                    }
            }

            return true;
        }
        catch (CrcValidationException crcEx)
        {
            Log.Error(crcEx, "CRC validation failed while reading BO matrix values.");
            DeviceStatusNotifier.SetDisconnected();
            await DevicePopupHelper.ShowAlertAsync("Connection Failed", crcEx.Message);
            return false;
        }
        catch (IOException ioEx)
        {
            DeviceStatusNotifier.SetDisconnected();
            await DevicePopupHelper.ShowDeviceNotConnectedPopupAsync();
            Log.Error(ioEx, "Device disconnected.");
            return false;
        }
        catch (Exception ex)
        {
            // This path logs only the message, and it changes neither the connection status nor
            // any popup.
            Log.Error("Failed to refresh matrix from device: " + ex.Message);
            return false;
        }
    }


    /// <summary>
    /// Progress is reported as a percentage of the edited rows that have been sent.
    /// </summary>
    public async Task<SaveResponseHelper> SaveMatrixToDeviceAsync(IProgress<double>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
            return SaveResponseHelper.Failed("Connection Error", "No port selected");

        var firstNode = MatrixNodes.FirstOrDefault();
        if (firstNode == null || firstNode.Parameters.Count == 0)
            return SaveResponseHelper.Failed("Error", "No parameters to save");

        // only if parm .IsVisible == true && BoAssignments.Count > 0, then will save value to device
        var visibleParms = firstNode.Parameters
            .Where(parm => parm.IsVisible && parm.BoAssignments != null && parm.BoAssignments.Count > 0).ToList();

        // Counts only the rows with edits, so progress reaches 100 only after the last edited row.
        var total = visibleParms.Count(parm => parm.BoAssignments.Any(a => a.IsChecked != a.OriginalChecked));
        var sentCount = 0;

        using var modbusService = new ModbusSerialService(SelectedDeviceContext.SelectedPort!);
        var anySuccess = false;
        try
        {
            modbusService.Open();

            foreach (var parm in visibleParms)
            {
                if (!parm.IsVisible || parm.BoAssignments == null || parm.BoAssignments.Count == 0)
                    continue;

                // Unchanged parameters are skipped, so only edited registers are written; progress
                // counts the edited ones.
                var hasChanges = parm.BoAssignments.Any(a => a.IsChecked != a.OriginalChecked);
                if (!hasChanges)
                    continue;

                // For example, with columns 1 and 3 checked, bits 0 and 2 are set, so 0x0005 is
                // sent as 0x00 then 0x05.
                ushort wordValue = 0;
                // Column i+1 sets bit i; columns past 16 have no bit in the word.
                for (var i = 0; i < parm.BoAssignments.Count; i++)
                    if (i < 16 && parm.BoAssignments[i].IsChecked)
                        wordValue |= (ushort)(1 << i);


                var command = new byte[6];
                command[0] = 0x64; // Device address
                command[1] = 0x06; // Function code: Write Single Register
                // Parameter addresses are cast to 16 bits to fit the register field.
                var regAddress = (ushort)parm.Address;
                command[2] = (byte)(regAddress >> 8);
                command[3] = (byte)(regAddress & 0xFF);
                command[4] = (byte)(wordValue >> 8);
                command[5] = (byte)(wordValue & 0xFF);

                // Any non-null reply counts as accepted; this path does no CRC check of its own.
                var response = modbusService.SendCommandWithRetries(command, null, true);
                if (response != null)
                {
                    // A single accepted write makes the whole save count as successful, even if
                    // other registers got no reply.
                    anySuccess = true;
                    DeviceStatusNotifier.SetConnected();
                    // Syncing OriginalChecked clears the row's pending state, so a later save
                    // won't resend it.
                    foreach (var assignment in parm.BoAssignments)
                        assignment.OriginalChecked = assignment.IsChecked;
                }
                else
                {
                    DeviceStatusNotifier.SetDisconnected();
                }

                sentCount++;
                // With 3 edited rows the reports are about 33.3, 66.7 and 100.
                var progressPercent = (double)sentCount / total * 100;
                progress?.Report(progressPercent);

                // Pauses 200 ms between writes to the device.
                await Task.Delay(200);
            }
        }
        catch (CrcValidationException crcEx)
        {
            Log.Error(crcEx, "CRC validation failed while writing BO matrix values.");
            DeviceStatusNotifier.SetDisconnected();
            var crcFailure = SaveResponseHelper.Failed("Connection Failed", crcEx.Message);
            // The alert isn't awaited; the failure is returned at once.
            DevicePopupHelper.ShowAlertAsync("Connection Failed", crcEx.Message);
            return crcFailure;
        }
        catch (NegativeAcknowledgmentException nakEx)
        {
            // A NAK leaves the connection status unchanged, since the device did reply.
            Log.Error(nakEx, "Device returned NAK while writing BO matrix values.");
            var nakFailure = SaveResponseHelper.Failed("Operation Failed", nakEx.Message);
            DevicePopupHelper.ShowAlertAsync("Operation Failed", nakEx.Message);
            return nakFailure;
        }
        catch (IOException ioEx)
        {
            DeviceStatusNotifier.SetDisconnected();
            Log.Error(ioEx, "Device disconnected.");
            // The rows after the error were never written, so the save fails.
            anySuccess = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while writing BO matrix data to device.");
            anySuccess = false;
        }
        finally
        {
            // Close runs on every path, including the early returns in the catches.
            modbusService.Close();
        }


        if (!anySuccess)
            return SaveResponseHelper.Failed("Connection Error",
                "Failed to save BO Matrix to the device. Please check your connection and try again.");
        return SaveResponseHelper.Successful();
    }

    public void Reset()
    {
        // Clearing first empties the existing collections before LoadMatrix assigns new ones.
        MatrixNodes.Clear();
        MatrixHeaders.Clear();

        // Reloading discards unsaved edits and rebuilds all cells from configuration.
        _deviceModelDetail.LoadDeviceConfiguration(SelectedDeviceContext.SelectedDeviceDbName);
        LoadMatrix();
    }


    public bool HasPendingChanges()
    {
        // Checks the visible parameters of every node, not only the first node that save writes,
        // and returns false when MatrixNodes is null.
        return MatrixNodes?
            .SelectMany(n => n.Parameters)
            .Where(p => p.IsVisible && p.BoAssignments != null)
            .SelectMany(p => p.BoAssignments)
            .Any(a => a.IsChecked != a.OriginalChecked) ?? false;
    }
}
