/*
 * Checks the two static CRC helpers of ModbusSerialService. CalculateCRC is tested on a known
 * request frame. ValidateResponseCRC must accept a response with its own CRC appended and reject
 * one with a flipped bit or one too short to hold a CRC.
 */
using DalneVel.Library.Service.Device;
using Xunit;

namespace DalneVel.Tests.Library;

public class ModbusCrcTests
{
    [Fact]
    public void CrcOfAKnownFrame()
    {
        // Read one holding register at 0 from unit 1: CRC 0x0A84, sent low byte first.
        Assert.Equal(new byte[] { 0x84, 0x0A }, ModbusSerialService.CalculateCRC(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }));
    }

    [Fact]
    public void ResponseWithItsCrcIsAcceptedAndAChangedOneRejected()
    {
        var payload = new byte[] { 0x64, 0x03, 0x02, 0x00, 0x64 };
        var response = payload.Concat(ModbusSerialService.CalculateCRC(payload)).ToArray();

        Assert.True(ModbusSerialService.ValidateResponseCRC(response));

        var corrupted = (byte[])response.Clone();
        // Flips the low bit of the last payload byte, so 0x64 becomes 0x65 and the appended CRC no
        // longer matches.
        corrupted[4] ^= 0x01;
        Assert.False(ModbusSerialService.ValidateResponseCRC(corrupted));
        Assert.False(ModbusSerialService.ValidateResponseCRC(new byte[] { 0x64, 0x03 }));
    }
}
