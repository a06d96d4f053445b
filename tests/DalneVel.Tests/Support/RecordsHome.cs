using DalneVel.Library.Context;
using DalneVel.Library.Models.Device;
using DalneVel.Library.Service.Device;
using DalneVel.Views.CommonNavigation;
using Microsoft.Maui.Controls;

namespace DalneVel.Tests.Support;

/// <summary>
/// Opens Device Home for the sample model as LoaderPage does after a connect (port set), or as the
/// offline model choice does (no device), and reads relay registers back for the metering, records
/// and erase tests.
/// </summary>
public static class RecordsHome
{
    static Window _home;

    public static void Open(string port, bool deviceAvailable = true) => AppFixture.OnUi(() =>
    {
        SelectedDeviceContext.SelectedPort = port;
        SelectedDeviceContext.IsDeviceAvailable = deviceAvailable;
        SelectedDeviceContext.SelectedDeveiceModelName = SelectedDeviceContext.SelectedDeviceDbName = "DVR-9000-SAMPLE";
        var previous = _home;
        _home = new Window(new NavigationPage(new SidePanelNavigation(new DeviceDetailModel { ModelName = "DVR-9000-SAMPLE" }))) { Title = "Device Home" };
        Application.Current.OpenWindow(_home);
        SelectedDeviceContext.CurrentMainWindow = _home;
        if (previous != null)
            Application.Current.CloseWindow(previous);
        return true;
    });

    /// <summary>Reads one holding register (function 0x03) from the relay.</summary>
    public static int ReadRegister(string port, int address)
    {
        var modbus = new ModbusSerialService(port);
        try
        {
            modbus.Open();
            var reply = modbus.SendCommandWithRetries(new byte[] { 100, 0x03, (byte)(address >> 8), (byte)address, 0, 1 });
            return reply[3] << 8 | reply[4];
        }
        finally { modbus.Close(); }
    }

    /// <summary>Writes one register (function 0x06) on the relay.</summary>
    public static void WriteRegister(string port, int address, int value)
    {
        var modbus = new ModbusSerialService(port);
        try
        {
            modbus.Open();
            modbus.SendCommandWithRetries(new byte[] { 100, 0x06, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value });
        }
        finally { modbus.Close(); }
    }
}
