/*
 * A port-selection popup bound to a CommunicationPortViewModel: it toggles the port dropdown,
 * writes the chosen port back to the view model and hides the list. It shows a warning popup
 * whenever the view model raises RequestAlert, and raises CancelRequested before closing on
 * cancel.
 */
using CommunityToolkit.Maui.Views;
using DalneVel.ViewModels;
using System;
using System.Linq;

namespace DalneVel.Views;

public partial class CommunicationPortPopup : Popup
{
    private bool _isAlertOpen = false;

    public CommunicationPortPopup(CommunicationPortViewModel viewModel)
	{
		InitializeComponent();

        BindingContext = viewModel;

        viewModel.RequestAlert -= ShowAlert;
        // The view model raises RequestAlert to have this popup show its warning.
        viewModel.RequestAlert += ShowAlert;
    }


    private void OnCancelClicked(object sender, EventArgs e)
    {
        // Listeners are notified before the popup closes.
        CancelRequested?.Invoke();
        Close();
    }

    public event Action? CancelRequested;

    private void OnDropdownItemSelected(object sender, SelectionChangedEventArgs e)
    {
        // Only string items count as a port; any other selection leaves the view model unchanged.
        string? selectedPort = e.CurrentSelection.FirstOrDefault() as string;
        if (selectedPort is not null)
        {
            if (BindingContext is CommunicationPortViewModel vm)
            {
                vm.SelectedPort = selectedPort;
                vm.IsDropdownVisible = false;
            }
        }
    }

    private void OnDropdownClicked(object sender, EventArgs e)
    {
       if(BindingContext is  CommunicationPortViewModel vm)
        {
            vm.IsDropdownVisible = !vm.IsDropdownVisible;
        }
    }


    public async void ShowAlert()
    {
        // The flag keeps a second alert from stacking while one is awaited; it clears once that
        // alert closes.
        if (_isAlertOpen)
            return;
        _isAlertOpen = true;

        var alert = new CustomAlertPopup();
        alert.SetMessage("Please select communication port.", "Com port not selected");
        var current = Application.Current?.MainPage;
        if (current is not null)
            await current.ShowPopupAsync(alert);

        _isAlertOpen = false;
    }


    private void OnBackgroundTapped(object sender, TappedEventArgs e)
    {
        if (BindingContext is CommunicationPortViewModel vm)
        {
            // A tap whose parameter is a View is ignored, so only other taps close an open
            // dropdown.
            if (e is not null && e.Parameter is View) return;

            if (vm.IsDropdownVisible)
                vm.IsDropdownVisible = false;
        }
    }

}
