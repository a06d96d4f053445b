/*
 * Binds the setting view and, when a parameter is tapped, shows its edit popup over the side
 * panel's modal overlay.
 */
using CommunityToolkit.Maui.Views;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.ViewModels.SettingViewModels;
using DalneVel.Views.CommonNavigation;
using DalneVel.Views.PopUp;

namespace DalneVel.Views;

public partial class SettingView : ContentView
{
	public SettingView(SettingViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}

	/// <summary>
	/// Opens the edit popup for the tapped parameter; Set Value writes its SelectedValue.
	/// </summary>
	async void OnParameterClicked(object sender, EventArgs e)
	{
		// Does nothing unless the tapped element's context is a SettingParameter and the side
		// panel has an instance to host the popup.
		if ((sender as BindableObject)?.BindingContext is not SettingParameter parameter || SidePanelNavigation.Instance == null)
			return;

		var popup = new EditSettingParameterPopup(parameter, MauiProgram.ServiceProvider.GetRequiredService<IDeviceModelDetailService>());
		SidePanelNavigation.Instance.ShowModalOverlay();
		try
		{
			await SidePanelNavigation.Instance.ShowPopupAsync(popup);
		}
		finally
		{
			// Runs even if showing the popup throws, so the overlay is not left covering the
			// panel.
			SidePanelNavigation.Instance.HideModalOverlay();
		}
	}
}
