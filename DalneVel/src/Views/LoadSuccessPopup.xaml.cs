/*
 * Shows a popup reporting a successful file load, listing the selected device's site name and the
 * given model name; its OK and close buttons call caller-supplied callbacks, then close the popup.
 */
using CommunityToolkit.Maui.Views;

namespace DalneVel.Views;

public partial class LoadSuccessPopup : Popup
{
	/// <summary>
	/// Both callbacks must be assigned before the buttons are pressed, because the handlers invoke
	/// them directly.
	/// </summary>
	public Action OkClicked { get; set; }
	public Action ClosedClicked { get; set; }
	public LoadSuccessPopup(string modelName)
	{
		InitializeComponent();

		// Only site and model name are filled in; other lines are bare labels, and the group is
		// fixed as G1.
		string FileInfoDetailsMsg = "File Load Success !!\nFile Information............\n" +
                                    $"Site Name ----- {Library.Context.SelectedDeviceContext.SiteName}\n" +
                                    $"Model Name ----- {modelName}\n" +
                                    $"Firmware Version -----\n" +
                                    $"Firmware Version Date -----\n" +
                                    $"Hardware Version -----\n" +
                                    $"Hardware Version Date -----\n" +
                                    $"MFG Date -----\n" +
                                    $"Installation Date -----\n" +
                                    $"Active Group ----- G1";

		FileDetailsLabel.Text = FileInfoDetailsMsg;
	}

	void OnOkClicked(object sender, EventArgs e)
	{
        // The callback runs before the popup closes.
        OkClicked();
		this.Close();
	}

	void OnCloseIconClicked(object sender, EventArgs e)
	{
        ClosedClicked();
        this.Close();
    }
}
