using CommunityToolkit.Maui.Views;
using DalneVel.ViewModels.NavigationViewModels;
using DalneVel.ViewModels.SettingViewModels;

namespace DalneVel.Views.CommonNavigation;

public partial class SidePanelNavigation
{
    private SidePanelNavigationViewModel vm;

    private void InitializeUI(SidePanelNavigationViewModel viewModel)
    {
        vm = viewModel;
        BindingContext = vm;
        Instance = this;
    }

    void CloseDropdownsIfOpen()
    {
        SavePopup.IsVisible = false;
        RetrievePopup.IsVisible = false;
        TimeIntervalPopup.IsVisible = false;
        vm.SaveArrowImage = "arrow_down.png";
        vm.RetrieveArrowImage = "arrow_down.png";
        vm.TimeIntervalArrowImage = "arrow_down.png";
    }

    void OnCategoryTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is SettingCategoryViewModel category)
            category.IsExpanded = !category.IsExpanded;
    }

    public void ShowModalOverlay() => ModalOverlay.IsVisible = true;

    public void HideModalOverlay() => ModalOverlay.IsVisible = false;

    /// <summary>
    /// Reports save progress (0-100) on the loader overlay, from whatever thread the save runs on.
    /// </summary>
    public IProgress<double> DisplayProgressPercentage(SidePanelNavigationViewModel viewModel) =>
        new Progress<double>(percent => MainThread.BeginInvokeOnMainThread(() => LoadingOverlay.Progress = percent));

    /// <summary>
    /// Shows a message popup over the modal overlay; every way of closing it hides the overlay.
    /// </summary>
    public Task ShowSuccessPopupWithOverlayAsync(string message, string title) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var popup = new CustomAlertPopup();
            popup.SetMessage(message, title);
            ShowModalOverlay();
            popup.OkClicked = HideModalOverlay;
            popup.CancelClicked = HideModalOverlay;
            popup.ClosedClicked = HideModalOverlay;
            await this.ShowPopupAsync(popup);
        });

    /// <summary>
    /// Asks whether to import the settings file; on OK its values go into the parameters and are
    /// loaded to the device.
    /// </summary>
    async Task PromptImportPopupAsync(string filePath)
    {
        var import = false;
        var popup = new CustomAlertPopup();
        popup.SetMessage($"Import the settings from \"{Path.GetFileName(filePath)}\" and load them to the device?", "Import Settings");
        ShowModalOverlay();
        popup.OkClicked = () => { import = true; HideModalOverlay(); };
        popup.CancelClicked = HideModalOverlay;
        popup.ClosedClicked = HideModalOverlay;
        await this.ShowPopupAsync(popup);

        if (!import)
            return;

        if (!vm.ImportSettingsFile(filePath))
        {
            await vm.ShowErrorPopupAsync("Failed to load settings. The file is invalid or empty.");
            return;
        }

        SettingParameterLoad_ButtonClick(this, EventArgs.Empty);
    }
}
