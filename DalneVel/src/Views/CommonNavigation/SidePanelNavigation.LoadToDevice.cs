/*
 * Saves edited parameter values to the connected device from the side panel. The handler picks the
 * active editor (the BO matrix, the BI matrix or the selected node) and checks it for unsaved
 * edits. It then runs that editor's save off the UI thread while a loader popup shows progress,
 * and reports the result in a popup. ModalOverlay dims the page for the whole flow, and the alert
 * and result popups defined here hide it again from their close callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.ViewModels;
using DalneVel.ViewModels.NavigationViewModels;
using Serilog;


namespace DalneVel.Views.CommonNavigation;

public partial class SidePanelNavigation : ContentPage
{

    /// <summary>
    /// Uses the top page of the main window's navigation stack when that window holds a
    /// NavigationPage, and otherwise falls back to the window's own page or the application's main
    /// page.
    /// </summary>
    private Page GetActivePage()
    {
        // 1. If the window currently has a NavigationPage (like Ribbon inside a flyout),
        // grab the NavigationPage's CurrentPage.
        var currentPage = (SelectedDeviceContext.CurrentMainWindow?.Page as NavigationPage)?.CurrentPage;

        // 2. If it wasn't a NavigationPage (or navigation stack is empty), just use the Window Page itself or MainPage
        if (currentPage == null)
        {
            currentPage = SelectedDeviceContext.CurrentMainWindow?.Page ?? Application.Current.MainPage;
        }

        return currentPage;
    }

    /// <summary>
    /// The dirty check comes before the connection check, so an editor with no edits gets "No
    /// Changes" even when no device is connected.
    /// </summary>
    private async void SettingParameterLoad_ButtonClick(object sender, EventArgs e)
    {
        // show the popup loader
        ModalOverlay.IsVisible = true;

        var isDirty = false;
        // BO takes precedence over BI, then the selected node, and the save below uses the same
        // order so both check the same editor.
        if (vm.IsBOSelected)
        {
            var matrixViewModel = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>();
            isDirty = matrixViewModel.HasPendingChanges();
        }
        else if (vm.IsBISelected)
        {
            var matrixViewModel = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>();
            isDirty = matrixViewModel.HasPendingChanges();
        }
        else if (vm.SelectedNode != null)
        {
            isDirty = vm.SelectedNode.HasPendingChanges();
        }

        if (!isDirty)
        {
            // The overlay is hidden before the alert, because nothing in this alert call clears it
            // afterwards.
            ModalOverlay.IsVisible = false;
            await DevicePopupHelper.ShowAlertAsync(
            "No Changes",
            "No parameter values have been modified to save.");
            return;
        }

        var saveLoadPopUp = new SettingLoaderPopup();
        // The popup task is discarded so the save can run while the loader stays open, and every
        // later branch closes the loader explicitly.
        _ = this.ShowPopupAsync(saveLoadPopUp);

        try
        {
            // connect to device to save settings
            if (vm.IsDeviceConnected)
            {
                SaveResponseHelper? settingSaveResponse = null;
                // One progress reporter is built from vm and passed to whichever save is chosen.
                var progress = DisplayProgressPercentage(vm);
                
                if (vm.IsBOSelected)
                {
                    // get vm n call node method
                    var matrixViewModel = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>();
                    // Task.Run moves the save off the UI thread, and the await resumes on the UI
                    // context so the popups can be shown afterwards.
                    settingSaveResponse = await Task.Run(() => matrixViewModel.SaveMatrixToDeviceAsync(progress));

                }
                else if (vm.IsBISelected)
                {
                    var matrixViewModel = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>();
                    settingSaveResponse = await Task.Run(() => matrixViewModel.SaveBIMatrixToDeviceAsync(progress));
                }
                else if (vm.SelectedNode != null)
                {
                    settingSaveResponse = await Task.Run(() => vm.SelectedNode.SaveSettingsToDeviceAsync(progress));
                }

                // close loader
                saveLoadPopUp.Close();

                // show success or error popup
                if (settingSaveResponse?.Success == true)
                {
                    await ShowSuccessPopupAsync();
                }
                else
                {
                    // If no editor was selected, the response stays null, so this reports the
                    // default message with the title "Error".
                    await ShowSuccessPopupWithOverlayAsync(
                        settingSaveResponse?.ErrorMessage ?? "Failed to save settings to the device. Please check your connection and try again.",
                        settingSaveResponse?.ErrorTitle ?? "Error");
                }
            }
            else
            {
                saveLoadPopUp.Close();
                
                var alertPopup = new CustomAlertPopup();
                alertPopup.SetMessage("Device not connected.\nPlease connect to device.", "Alert");
                ModalOverlay.IsVisible = true;
                alertPopup.OkClicked = () => ModalOverlay.IsVisible = false;
                alertPopup.CancelClicked = () => ModalOverlay.IsVisible = false;
                alertPopup.ClosedClicked = () => ModalOverlay.IsVisible = false;
                await this.ShowPopupAsync(alertPopup);

            }

        }
        catch (Exception ex)
        {
            // This also closes the loader when the exception comes from showing a result popup
            // after the save.
            saveLoadPopUp.Close();

            // Log the exception details
            Log.Error(ex, "Error while importing settings to device");

            // Show an error message to the user via a popup
            var failureErrorPopup = new SaveToDeviceErrorPopup();
            // The user sees only a generic message, while the exception details go to the log
            // above.
            failureErrorPopup.SetErrors(new List<string> { "Unexpected error occurred while saving settings." });
            failureErrorPopup.Closed += (
                s,
                e) => ModalOverlay.IsVisible = false;
            await this.ShowPopupAsync(failureErrorPopup);
        }

        // This is a local function so the success popup can share the page's overlay handling with
        // the rest of the handler.
        async Task ShowSuccessPopupAsync()
        {
            // Show the success popup
            var popup = new LoadSuccessPopup(SelectedDeviceContext.SelectedDeveiceModelName);
            ModalOverlay.IsVisible = true;
            popup.OkClicked = () => ModalOverlay.IsVisible = false;
            popup.ClosedClicked = () => ModalOverlay.IsVisible = false;
            await this.ShowPopupAsync(popup);
        }
    }
}
