using CommunityToolkit.Maui.Views;

namespace DalneVel.Views;

/// <summary>
/// Alert with a title and message; each way of closing it runs the caller's action, if set, and
/// closes the popup.
/// </summary>
public partial class CustomAlertPopup : Popup
{
    public Action OkClicked { get; set; }
    public Action CancelClicked { get; set; }
    public Action ClosedClicked { get; set; }

    public CustomAlertPopup()
    {
        InitializeComponent();
    }

    public void SetMessage(string message, string title)
    {
        MessageLabel.Text = message;
        TitleLabel.Text = title;
    }

    void OnOkClicked(object sender, EventArgs e)
    {
        OkClicked?.Invoke();
        Close();
    }

    void OnCancelClicked(object sender, EventArgs e)
    {
        CancelClicked?.Invoke();
        Close();
    }

    void OnCloseIconClicked(object sender, EventArgs e)
    {
        ClosedClicked?.Invoke();
        Close();
    }
}
