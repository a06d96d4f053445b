using DalneVel.Library.Exceptions;
using Serilog;
using System.IO.Ports;

namespace DalneVel.Library.Service.Device
{
    using System;
    using System.Threading;
    using System.Linq;

    public class ModbusSerialService : IModbusService, IDisposable
    {
        private SerialPort _serialPort;

        public ModbusSerialService(string portName, int baudRate = 9600, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            this._serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                ReadTimeout = 4000,
                WriteTimeout = 4000
            };
        }

        public void Open()
        {
            if (!_serialPort.IsOpen)
            {
                // A port that is gone fails with an IOException on Windows; off Windows it comes
                // wrapped in UnauthorizedAccessException, so it is unwrapped to match.
                try { _serialPort.Open(); }
                catch (UnauthorizedAccessException ex) when (ex.InnerException is System.IO.IOException io) { throw io; }
            }
        }

        public void Close()
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Sends a Modbus request (optionally appending a CRC) and reads the response.
        /// If expectedResponseLength is provided, uses a fixed-length read.
        /// Otherwise, uses a dynamic approach for commands 03 and 04,
        /// expecting the response to start with: [DeviceAddress, FunctionCode, DataLength, ...]
        /// and ending with a 2-byte CRC.
        /// </summary>
        /// <param name="commandBytes">The base command bytes (excluding CRC).</param>
        /// <param name="expectedResponseLength">Optional expected response length. If not provided, handle dynamically.</param>
        /// <param name="appendCRC">Whether to append a CRC to the command.</param>
        /// <returns>Response bytes or null if no/incomplete data was received.</returns>
        /// <exception cref="InvalidOperationException">Thrown if the serial port is not open.</exception>
        /// <exception cref="CrcValidationException">Thrown if CRC validation fails.</exception>
        public byte[] SendCommand(
            byte[] commandBytes,
            int? expectedResponseLength = null,
            bool appendCRC = true)
        {
            if (!_serialPort.IsOpen)
                throw new InvalidOperationException("Serial port not open.");

            // Discard any leftover data in the input buffer
            this._serialPort.DiscardInBuffer();

            // Prepare the final command bytes
            var bytesToSend = appendCRC
                ? commandBytes.Concat(CalculateCRC(commandBytes)).ToArray()
                : commandBytes;

            // Send the command
            this._serialPort.Write(bytesToSend, 0, bytesToSend.Length);

            // ------------------------------------
            //  FIXED-LENGTH READ (nominal approach)
            // ------------------------------------
            if (expectedResponseLength.HasValue)
            {
                var response = new byte[expectedResponseLength.Value];
                int totalRead = 0;

                while (totalRead < expectedResponseLength.Value)
                {
                    try
                    {
                        // Attempt to read in chunks without a blocking loop
                        totalRead += this._serialPort.Read(
                            response,
                            totalRead,
                            expectedResponseLength.Value - totalRead
                        );

                        // *** Check if we got a NAK response (function code has high bit set) ***
                        if (totalRead >= 2 &&
                            (response[1] & 0x80) == 0x80 &&
                            totalRead >= 5 &&                  // We have the error code in [2]
                            ValidateResponseCRC(response.Take(5).ToArray()))
                        {
                            byte errorCode = response[2];
                            string errorMessage = GetNakErrorMessage(errorCode);
                            Log.Error($"Device returned NAK: {errorMessage}");
                            // Throw a specialized exception so upper layers can handle it
                            throw new NegativeAcknowledgmentException(errorCode, errorMessage);
                        }
                    }
                    catch (TimeoutException ex)
                    {
                        // *** Handle the case where the device is done sending but didn't send all expected bytes ***
                        Log.Warning($"Timeout during read: {ex.Message}");

                        // Check if we need to verify this is a NAK response
                        if (totalRead >= 5 &&
                            (response[1] & 0x80) == 0x80 &&
                            ValidateResponseCRC(response.Take(5).ToArray()))
                        {
                            byte errorCode = response[2];
                            string errorMessage = GetNakErrorMessage(errorCode);
                            Log.Error($"Device returned NAK: {errorMessage}");
                            // Throw a specialized exception so upper layers can handle it
                            throw new NegativeAcknowledgmentException(errorCode, errorMessage);
                        }
                        break;
                    }
                }

                // If we didn't receive the full expected bytes, consider this an error
                if (totalRead < expectedResponseLength.Value)
                {
                    Log.Error("Received fewer bytes than expected.");
                    return null;
                }

                // Validate CRC for the entire fixed-length response
                if (!ValidateResponseCRC(response))
                {
                    Log.Error("CRC validation failed (fixed-length).");
                    throw new CrcValidationException("Packet Error, Please Retry");
                }

                return response;
            }

            // ------------------------------------------------
            //  DYNAMIC READ (for commands 03 and 04 only)
            // ------------------------------------------------
            var responseBuffer = new List<byte>();
            var endTime = DateTime.Now.AddMilliseconds(this._serialPort.ReadTimeout);

            while (DateTime.Now < endTime)
            {
                // If there's data available, read it into the buffer
                if (this._serialPort.BytesToRead > 0)
                {
                    byte[] buffer = new byte[this._serialPort.BytesToRead];
                    _serialPort.Read(buffer, 0, buffer.Length);
                    responseBuffer.AddRange(buffer);

                    // We'll check for the minimum needed to parse
                    if (responseBuffer.Count > 2)
                    {
                        // responseBuffer[0] = slave address
                        // responseBuffer[1] = function code
                        byte functionCode = responseBuffer[1];

                        // *** Check if this is a NAK response (high bit set in function code) ***
                        if ((functionCode & 0x80) == 0x80 && responseBuffer.Count >= 5)
                        {
                            // For NAK responses, we need to verify CRC first
                            if (!ValidateResponseCRC(responseBuffer.Take(5).ToArray()))
                            {
                                Log.Error("CRC validation failed (NAK response).");
                                throw new CrcValidationException("Packet Error, Please Retry");
                            }
                            
                            byte errorCode = responseBuffer[2];
                            string errorMessage = GetNakErrorMessage(errorCode);
                            Log.Error($"Device returned NAK: {errorMessage}");
                            // Throw a specialized exception so upper layers can handle it
                            throw new NegativeAcknowledgmentException(errorCode, errorMessage);
                        }
                        // For commands 03 or 04, the response format is:
                        // [Addr(1), FuncCode(1), DataLength(1), Data(dataLength), CRC_LSB(1), CRC_MSB(1)]
                        if (functionCode == 0x03 || functionCode == 0x04)
                        {
                            int dataLength = responseBuffer[2];
                            int totalNeeded = 3 + dataLength + 2;

                            // If we have enough data, validate CRC
                            if (responseBuffer.Count >= totalNeeded)
                            {
                                var allBytes = responseBuffer.Take(totalNeeded).ToArray();
                                if (!ValidateResponseCRC(allBytes))
                                {
                                    Log.Error("CRC validation failed (0x03/0x04).");
                                    throw new CrcValidationException("Packet Error, Please Retry");
                                }

                                // Return just the exact amount for this response
                                return allBytes;
                            }
                        }
                        // For command 06 (often 8 bytes: [Addr(1), Func(1), Reg(2), Value(2), CRC1, CRC2])
                        else if (functionCode == 0x06 && responseBuffer.Count >= 8)
                        {
                            var allBytes = responseBuffer.Take(8).ToArray();
                            if (!ValidateResponseCRC(allBytes))
                            {
                                Log.Error("CRC validation failed (0x06).");
                                throw new CrcValidationException("Packet Error, Please Retry");
                            }

                            return allBytes;
                        }
                    }
                }

                // If no data is available, wait briefly before re-checking
                Thread.Sleep(5);
            }

            // If we never got a valid matched packet, just return null.
            return null;
        }

        public static byte[] CalculateCRC(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int j = 0; j < 8; j++)
                {
                    bool carry = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (carry)
                        crc ^= 0xA001; // 0xA001 for Modbus RTU
                }
            }

            // Return the CRC in little-endian (LSB first, then MSB)
            return new byte[] { (byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF) };
        }

        /// <summary>
        /// Validates the CRC of a Modbus response:
        ///   - expects the last two bytes to be the CRC
        ///   - compares them with CalculateCRC() of all preceding bytes
        /// </summary>
        public static bool ValidateResponseCRC(byte[] response)
        {
            // A valid Modbus RTU response should be at least 3 bytes (1 byte data + 2 bytes CRC)
            if (response == null || response.Length < 3)
                return false;

            // Separate out the final 2 bytes (the received CRC)
            int checkLength = response.Length - 2;

            // Compute our own CRC on the data
            var computedCRC = CalculateCRC(response.Take(checkLength).ToArray());

            // The actual CRC is located in the last 2 bytes
            byte crcLow = response[checkLength];
            byte crcHigh = response[checkLength + 1];

            // Compare
            return computedCRC[0] == crcLow && computedCRC[1] == crcHigh;
        }


        // Resend Command if No Or Invalid Response Came
        public byte[] SendCommandWithRetries(
            byte[] commandBytes,
            int? expectedResponseLength = null,
            bool appendCRC = true,
            int retries = 3,
            bool shouldThrowIfNoResponse = false)
        {
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                Log.Information($"Attempt {attempt} to send command");

                try
                {
                    var response = SendCommand(commandBytes, expectedResponseLength, appendCRC);

                    // If response is valid (not null), return it
                    if (response != null)
                    {
                        return response;
                    }
                }
                catch (CrcValidationException)
                {
                    // CRC validation failed - rethrow immediately to let the caller handle it
                    throw;
                }
                catch (NegativeAcknowledgmentException)
                {
                    // NAK received - rethrow immediately to let the caller handle it
                    throw;
                }

                Log.Error($"Attempt {attempt} failed. Retrying");

                // Wait a bit before retrying (e.g. 150ms)
                Thread.Sleep(150);
            }

            // If we exhaust the retries without success, return null
            if (shouldThrowIfNoResponse)
                throw new System.IO.IOException("No response from device.");
            return null;
        }

        /// <summary>
        /// Converts a NAK error code to a human-readable message
        /// </summary>
        private string GetNakErrorMessage(byte exceptionCode)
        {
            switch (exceptionCode)
            {
                case 0x07: 
                    return "Can't Perform the Operation";
                    
                default:
                    return $"Device Error (Code: 0x{exceptionCode:X2})";
            }
        }

        public static string BytesToAscii(byte[] bytes)
        {
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        // Implement IDisposable
        public void Dispose()
        {
            Close();
            this._serialPort.Dispose();
        }
    }
}
