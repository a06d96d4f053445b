/*
 * Shows a popup for editing one setting parameter, backed by a SettingPopupViewModel built from
 * that parameter and the device detail service. Dropdown opening, item selection and background
 * taps are forwarded to the view model. The chosen value is copied onto the parameter only in
 * OnSetValueClick, while cancelling closes without copying.
 */
using CommunityToolkit.Maui.Views;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.ViewModels.SettingViewModels.PopUp;
using System;
using System.Linq;

namespace DalneVel.Views.PopUp;

public partial class EditSettingParameterPopup : CommunityToolkit.Maui.Views.Popup
{
    #region Fields
    public readonly IDeviceModelDetailService _deviceModelDetailService;
    #endregion


    #region Constructor 
    public EditSettingParameterPopup(SettingParameter parameter, IDeviceModelDetailService deviceModelDetailService)
    {
        InitializeComponent();
        _deviceModelDetailService = deviceModelDetailService;
        // Every handler below reaches state only through this BindingContext, so if it were
        // replaced with another type each handler would silently do nothing.
        BindingContext = new SettingPopupViewModel(parameter, _deviceModelDetailService);
    }
    #endregion
    #region Set Value Click
    private void OnSetValueClick(object sender, EventArgs e)
    {
        // If the context is not the expected view model, nothing is copied, but the popup still
        // closes.
        if (BindingContext is SettingPopupViewModel viewModel)
        {
            // Set the selected value
            viewModel.Parameter.SelectedValue = viewModel.SelectedValue;

        }

        // Closes with no result value, so the edit is visible only through Parameter.
        Close(null); // Close the popup 
    }
    #endregion

    #region Cancel Click 
    private void OnCancelClick(object sender, EventArgs e)
    {
        Close(null); // Close the popup without setting
    }
    #endregion 


    #region call function when any value of setting selected 

    private void OnDropdownItemSelected(object sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used; an empty selection or a non-string item is
        // ignored.
        if (e.CurrentSelection.FirstOrDefault() is string selectedValue)
        {
            if (BindingContext is SettingPopupViewModel viewModel)
            {
                viewModel.SelectValueCommand.Execute(selectedValue); // Call your method
            }
        }
    }
    #endregion

    #region make the list open and close 
    private void OnDropdownClicked(object sender, EventArgs e)
    {
        if (BindingContext is SettingPopupViewModel viewModel)
        {
            viewModel.IsDropdownVisible = !viewModel.IsDropdownVisible;
        }
    }
    #endregion 
    #region OnBackgroundTapped
    private void OnBackgroundTapped(object sender, TappedEventArgs e)
    {
        if (BindingContext is SettingPopupViewModel viewModel)
        {
            if (viewModel.IsDropdownVisible)
            {
                // Only hides the list; a background tap never closes the popup.
                viewModel.IsDropdownVisible = false; // Close dropdown
            }
        }
    }
    #endregion 
}
