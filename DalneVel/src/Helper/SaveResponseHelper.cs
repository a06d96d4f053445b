namespace DalneVel.Helper;

/// <summary>
/// Result of a save to the device: Success, or the title and message of the error to show.
/// </summary>
public class SaveResponseHelper
{
    public bool Success { get; private set; }
    public string? ErrorTitle { get; private set; }
    public string? ErrorMessage { get; private set; }

    public static SaveResponseHelper Successful() => new() { Success = true };

    public static SaveResponseHelper Failed(string errorTitle, string errorMessage) =>
        new() { Success = false, ErrorTitle = errorTitle, ErrorMessage = errorMessage };
}
