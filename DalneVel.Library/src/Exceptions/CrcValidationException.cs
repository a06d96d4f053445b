namespace DalneVel.Library.Exceptions;

/// <summary>
/// Thrown when a device reply fails its Modbus CRC check.
/// </summary>
public class CrcValidationException : Exception
{
    public CrcValidationException(string message) : base(message)
    {
    }
}
