namespace DalneVel.Library.Context;

/// <summary>
/// The device chosen for this session, shared by the windows and view models.
/// </summary>
public static class SelectedDeviceContext
{
    public static string? SelectedPort { get; set; }

    public static string? SiteName { get; set; }

    public static bool? IsDeviceAvailable { get; set; }

    public static string? SelectedDeveiceModelName { get; set; }

    public static string? SelectedDeviceDbName { get; set; }

    public static Window? CurrentMainWindow { get; set; }

    public static bool ResetData { get; set; }
}
