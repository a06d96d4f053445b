namespace DalneVel.Library.Exceptions;

/// <summary>
/// Thrown when the device answers with a Modbus exception reply (function code with the high bit set).
/// </summary>
public class NegativeAcknowledgmentException : Exception
{
    public byte ErrorCode { get; }

    public NegativeAcknowledgmentException(byte errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }
}
