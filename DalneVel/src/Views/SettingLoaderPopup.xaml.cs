using CommunityToolkit.Maui.Views;

namespace DalneVel.Views;

/// <summary>
/// Shown while loaded settings are written to the device; the caller closes it.
/// </summary>
public partial class SettingLoaderPopup : Popup
{
    public SettingLoaderPopup()
    {
        InitializeComponent();
    }
}
