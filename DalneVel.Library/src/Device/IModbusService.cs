/*
 * Contract for a Modbus link that is opened, used for request and reply exchanges, then closed.
 */
namespace DalneVel.Library.Service.Device;

public interface IModbusService
{
    void Open();

    void Close();

    byte[] SendCommand(byte[] commandBytes, int? expectedResponseLength = null, bool appendCRC = true);

    /// <summary>
    /// Retrying form of SendCommand; by default it makes three retries and shouldThrowIfNoResponse
    /// is false.
    /// </summary>
    byte[] SendCommandWithRetries(byte[] commandBytes, int? expectedResponseLength = null, bool appendCRC = true, int retries = 3, bool shouldThrowIfNoResponse = false);
}
