using CommunityToolkit.Maui.Views;

namespace DalneVel.Views;

/// <summary>
/// Lists the errors of a failed save to the device; OK closes it.
/// </summary>
public partial class SaveToDeviceErrorPopup : Popup
{
    public SaveToDeviceErrorPopup()
    {
        InitializeComponent();
    }

    public void SetErrors(List<string> errors)
    {
        BindableLayout.SetItemsSource(ErrorList, errors);
    }

    void OnOkClicked(object sender, EventArgs e)
    {
        Close();
    }
}
