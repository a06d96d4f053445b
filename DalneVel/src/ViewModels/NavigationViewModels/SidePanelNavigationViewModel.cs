/*
 * Drives the Device Home side panel. LoadDeviceFeatures loads the selected model's configuration,
 * sets the availability flags and fills the shared DeviceDetailViewModel. When the model has
 * changed, it also rebuilds the settings tree, resets the singleton feature view models and shows
 * Home. Each navigation command calls ClearSelection and then sets one Is…Selected flag while
 * CurrentView changes. Saving and importing a settings file walk every parameter of the tree and
 * both matrix view models, storing each matrix row as an integer word. UpdateAsync fetches newer
 * model files, images and an installer from the update server.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Helper;
using DalneVel.Library.Context;
using DalneVel.Library.Helper;
using DalneVel.Library.Json.JModel;
using DalneVel.Library.Models.Common;
using DalneVel.Library.Models.Device;
using DalneVel.Library.Models.Matrix;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Models.Trip;
using DalneVel.Library.Service.Device;
using DalneVel.Library.Service.DeviceInfo;
using DalneVel.Library.Service.FileServices;
using DalneVel.Library.Service.Update;
using DalneVel.ViewModels.EventRecordViewModel;
using DalneVel.ViewModels.SettingViewModels;
using DalneVel.ViewModels.TripCertificateViewModel;
using DalneVel.Views;
using DalneVel.Views.CalibrationCertificateView;
using DalneVel.Views.MasterView;
using Serilog;

namespace DalneVel.ViewModels.NavigationViewModels;

/// <summary>
/// Backs the Device Home window: which features the model has, which one is shown in the content
/// area (the Is…Selected flags that Save, Retrieve and Print read) and the settings tree.
/// </summary>
public partial class SidePanelNavigationViewModel : ObservableObject
{
    /// <summary>
    /// Arrow images for the expandable sections; ArrowUp marks the expanded state.
    /// </summary>
    private const string ArrowDown = "arrow_down.png";
    private const string ArrowUp = "arrow_up.png";

    /// <summary>
    /// The identity read from the connected relay, shared by every instance so the container's
    /// instance shows the same versions as the one the loader page built.
    /// </summary>
    private static DeviceDetailModel? _connectedDevice;

    private readonly IDeviceModelDetailService _deviceModelDetail;
    private readonly IDeviceService _deviceService;
    private readonly SettingsSaveService _settingsSaveService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// The model database the settings tree was last built for. LoadDeviceFeatures compares against
    /// it to skip rebuilding for the same model.
    /// </summary>
    private string? _loadedDbName;

    /// <summary>
    /// The view shown in the content area. Most views come from the service container; SettingView
    /// is created anew for each node.
    /// </summary>
    [ObservableProperty] private View currentView;
    /// <summary>
    /// Rebuilt only when the model changes or ResetData is set. Its parameters are what
    /// SaveToDiskAsync writes and ImportSettingsFile fills.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SettingCategoryViewModel> settingCategories = new();
    [ObservableProperty] private SettingNodeViewModel selectedNode;

    [ObservableProperty] private bool isSettingsExpanded;
    [ObservableProperty] private string settingsArrowImage = ArrowDown;
    [ObservableProperty] private string saveArrowImage = ArrowDown;
    [ObservableProperty] private string retrieveArrowImage = ArrowDown;
    [ObservableProperty] private string timeIntervalArrowImage = ArrowDown;

    [ObservableProperty] private bool isSettingsAvailable;
    [ObservableProperty] private bool isBOMatrixAvailable;
    [ObservableProperty] private bool isBIMatrixAvailable;
    [ObservableProperty] private bool isMeteringAvailable;
    [ObservableProperty] private bool isEventAvailable;
    [ObservableProperty] private bool isFaultAvailable;
    [ObservableProperty] private bool isResetCountersAvailable;
    [ObservableProperty] private bool isTripTestAvailable;
    [ObservableProperty] private bool isTripAvailable;
    [ObservableProperty] private bool isCalibrationAvailable;

    [ObservableProperty] private bool isHomeSelected;
    [ObservableProperty] private bool isSettingSelected;
    [ObservableProperty] private bool isBOSelected;
    [ObservableProperty] private bool isBISelected;
    [ObservableProperty] private bool isMeteringSelected;
    [ObservableProperty] private bool isEventSelected;
    [ObservableProperty] private bool isFaultSelected;
    [ObservableProperty] private bool isEraseSelected;
    [ObservableProperty] private bool isTestTimeTripSelected;
    /// <summary>The trip certificate (TripView); Print makes the "Trip Test Report" from it.</summary>
    [ObservableProperty] private bool isTripCertificateSelected;
    [ObservableProperty] private bool isCalibrationCertificateSelected;

    /// <summary>
    /// Both conditions must hold: the availability flag is true and a port name is selected.
    /// </summary>
    public bool IsDeviceConnected =>
        SelectedDeviceContext.IsDeviceAvailable == true && !string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort);

    public SidePanelNavigationViewModel(DeviceDetailModel model, IDeviceModelDetailService deviceModelDetail, IDeviceService deviceService,
        SettingsSaveService settingsSaveService, UpdateService updateService)
    {
        _deviceModelDetail = deviceModelDetail;
        _deviceService = deviceService;
        _settingsSaveService = settingsSaveService;
        _updateService = updateService;
        // A null model keeps the device already stored, so an instance created without one reuses
        // the identity read earlier.
        if (model != null)
            _connectedDevice = model;
        // Features load during construction, so SelectedDeviceDbName must already be set or
        // nothing loads.
        LoadDeviceFeatures();
    }

    /// <summary>
    /// The container's constructor: the device comes from the selected model's file.
    /// </summary>
    public SidePanelNavigationViewModel(IDeviceModelDetailService deviceModelDetail, IDeviceService deviceService,
        SettingsSaveService settingsSaveService, UpdateService updateService)
        : this(null, deviceModelDetail, deviceService, settingsSaveService, updateService)
    {
    }

    /// <summary>
    /// Reads which features the selected model has and the device and site Home shows. When the model changed or ResetData is set,
    /// the settings tree and the feature view models are rebuilt and the home view is shown.
    /// </summary>
    public void LoadDeviceFeatures()
    {
        var dbName = SelectedDeviceContext.SelectedDeviceDbName;
        // With no model selected the method returns at once, leaving the flags, device detail and
        // tree as they were.
        if (string.IsNullOrWhiteSpace(dbName))
            return;

        _deviceModelDetail.LoadDeviceConfiguration(dbName);
        IsSettingsAvailable = _deviceModelDetail.IsSettingsAvailable();
        IsBOMatrixAvailable = _deviceModelDetail.IsBOMatrixAvailable();
        IsBIMatrixAvailable = _deviceModelDetail.IsBIMatrixAvailable();
        IsMeteringAvailable = _deviceModelDetail.IsMeteringAvailable();
        IsEventAvailable = _deviceModelDetail.IsEventAvailable();
        IsFaultAvailable = _deviceModelDetail.IsFaultAvailable();
        IsResetCountersAvailable = _deviceModelDetail.IsResetCountersAvailable();
        // The three certificate features count as available only when some node of their record
        // has at least one parameter.
        IsTripTestAvailable = HasGroups(_deviceModelDetail.GetTripTestRecord());
        IsTripAvailable = HasGroups(_deviceModelDetail.GetTripRecord());
        IsCalibrationAvailable = HasGroups(_deviceModelDetail.GetCalibrationRecord());

        var detailViewModel = MauiProgram.ServiceProvider.GetRequiredService<DeviceDetailViewModel>();
        // The relay's own identity is shown only when a port is selected and the relay's model
        // name matches the selected model. Otherwise the detail is read from the model's file, the
        // database name plus ".xml".
        detailViewModel.Device = !string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort) && _connectedDevice?.ModelName == SelectedDeviceContext.SelectedDeveiceModelName
            ? _connectedDevice
            : _deviceService.GetDeviceDetail(dbName + ".xml");
        detailViewModel.SiteName = SelectedDeviceContext.SiteName;

        // Availability flags and device detail refresh on every call; the rest runs only for a new
        // model or a pending ResetData.
        if (_loadedDbName == dbName && !SelectedDeviceContext.ResetData)
            return;

        _loadedDbName = dbName;
        // ResetData is consumed here, so a second call for the same model skips the rebuild.
        SelectedDeviceContext.ResetData = false;

        // Categories without a Node are skipped, and a model with no settings section gets an
        // empty tree.
        SettingCategories = new ObservableCollection<SettingCategoryViewModel>(
            (_deviceModelDetail.GetSettings()?.SettingCategories ?? new List<SettingCategory>())
                .Where(c => c.Node != null)
                .Select(c => new SettingCategoryViewModel(c)));
        // The tree starts collapsed, with its arrow pointing down to match.
        IsSettingsExpanded = false;
        SettingsArrowImage = ArrowDown;

        // The feature view models are reset before Home is shown, so any feature opened next reads
        // the new model.
        ResetFeatureViewModels();

        LoadHome();
    }

    /// <summary>
    /// A null record, address group, category list, node list or parameter list anywhere gives
    /// false.
    /// </summary>
    private static bool HasGroups(TripModel? trip) =>
        trip?.TripGroupRegAddress?.SettingCategory?.Any(c => c.SettingNode?.Any(n => n.ParmList?.Any() == true) == true) == true;

    /// <summary>
    /// The feature view models are singletons built for the model selected when first asked for,
    /// so they are reloaded for the model now selected.
    /// </summary>
    private void ResetFeatureViewModels()
    {
        // Resets run in order, and an exception in one skips every reset after it; the failure is
        // only logged.
        try
        {
            var services = MauiProgram.ServiceProvider;
            services.GetRequiredService<MatrixViewModel>().Reset();
            services.GetRequiredService<BIMatrixViewModel>().Reset();
            services.GetRequiredService<MeteringViewModel>().Reset();
            services.GetRequiredService<EventRecordsViewModel>().Reset();
            services.GetRequiredService<FaultRecordsViewModel>().Reset();
            services.GetRequiredService<EraseDataViewModel>().Reset();
            services.GetRequiredService<TripViewModel>().Reset();
            services.GetRequiredService<TripCertificateViewModels>().Reset();
            services.GetRequiredService<CalibraionViewModel>().Reset();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while reloading the feature view models.");
        }
    }

    private void ClearSelection()
    {
        // Every selection flag, the highlighted node and every highlighted category are cleared,
        // so at most one item stays marked.
        IsHomeSelected = IsSettingSelected = IsBOSelected = IsBISelected = IsMeteringSelected = false;
        IsEventSelected = IsFaultSelected = IsEraseSelected = IsTestTimeTripSelected = false;
        IsTripCertificateSelected = IsCalibrationCertificateSelected = false;
        if (SelectedNode != null)
            SelectedNode.IsNodeSelected = false;
        SelectedNode = null;
        foreach (var category in SettingCategories)
            category.IsSelected = false;
    }

    /// <summary>
    /// The selection is cleared before the view is resolved and assigned. The caller then sets its
    /// own flag.
    /// </summary>
    private T Show<T>() where T : View
    {
        ClearSelection();
        var view = MauiProgram.ServiceProvider.GetRequiredService<T>();
        CurrentView = view;
        return view;
    }

    [RelayCommand]
    public void LoadHome()
    {
        Show<HomeView>();
        IsHomeSelected = true;
    }

    [RelayCommand]
    private void ArrowDownClicked()
    {
        // Toggles the settings tree, and the arrow image follows its state.
        IsSettingsExpanded = !IsSettingsExpanded;
        SettingsArrowImage = IsSettingsExpanded ? ArrowUp : ArrowDown;
    }

    [RelayCommand]
    private void SelectNode(SettingNodeViewModel node)
    {
        // A null node leaves the current selection untouched.
        if (node == null) return;
        ClearSelection();
        SelectedNode = node;
        node.IsNodeSelected = true;
        // The category that owns the node is highlighted along with it.
        var category = SettingCategories.FirstOrDefault(c => c.Nodes.Contains(node));
        if (category != null)
            category.IsSelected = true;
        IsSettingSelected = true;
        // Each node gets its own SettingView and SettingViewModel built from that node.
        CurrentView = new SettingView(new SettingViewModel(node));
    }

    [RelayCommand]
    private void LoadBOMatrix()
    {
        Show<MatrixView>();
        IsBOSelected = true;
    }

    [RelayCommand]
    private void LoadBIMatrix()
    {
        Show<BIMatrixView>();
        IsBISelected = true;
    }

    [RelayCommand]
    private void LoadTripTest()
    {
        Show<TripTimeTest>();
        IsTestTimeTripSelected = true;
    }

    [RelayCommand]
    private void LoadTripCertificate()
    {
        Show<TripView>();
        IsTripCertificateSelected = true;
    }

    [RelayCommand]
    private void LoadCalibrationCertificate()
    {
        Show<CalibrationCertificateView>();
        IsCalibrationCertificateSelected = true;
    }

    public void LoadEventPage()
    {
        Show<EventRecordsView>();
        IsEventSelected = true;
    }

    public void LoadFaultPage()
    {
        Show<FaultRecordsView>();
        IsFaultSelected = true;
    }

    public async Task LoadMeteringPageAsync()
    {
        Show<MeteringView>();
        IsMeteringSelected = true;
        // The view is shown first, then fresh values are read. Callers that await this wait for
        // that read to finish.
        await MauiProgram.ServiceProvider.GetRequiredService<MeteringViewModel>().RefreshMeteringValuesAsync();
    }

    public void LoadErasePage()
    {
        Show<EraseView>();
        IsEraseSelected = true;
    }

    /// <summary>
    /// Flattens categories, then nodes, then parameter groups into one list of setting parameters,
    /// in tree order.
    /// </summary>
    private IEnumerable<SettingParameter> AllSettingParameters() =>
        SettingCategories.SelectMany(c => c.Nodes).SelectMany(n => n.GroupedParameters).SelectMany(g => g.Parameters);

    /// <summary>
    /// Asks for a path and writes the settings file: site, model, every setting value, the active
    /// group and the BO/BI matrix words.
    /// </summary>
    public async Task SaveToDiskAsync()
    {
        var picker = MauiProgram.ServiceProvider.GetRequiredService<IFileSavePickerService>();
        var savePath = await picker.PickSaveFileAsync("xml");
        // A cancelled picker writes nothing and shows no popup.
        if (string.IsNullOrWhiteSpace(savePath))
            return;

        try
        {
            var parameters = AllSettingParameters().ToList();
            // The active group comes from the first parameter whose name contains "Active Group".
            // Only the digits of its selected value are kept, so "Group 2" gives 2. With no such
            // parameter or no digits, TryParse fails and leaves 0.
            var activeGroupParameter = parameters.FirstOrDefault(p => p.ParameterName?.Contains("Active Group", StringComparison.OrdinalIgnoreCase) == true);
            int.TryParse(new string((activeGroupParameter?.SelectedValue ?? string.Empty).Where(char.IsDigit).ToArray()), out var activeGroup);

            // Matrix rows come from the matrix view models, and a null list counts as empty.
            var boMatrix = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>().VisibleParameters ?? new ObservableCollection<MatrixParmModel>();
            var biMatrix = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>().VisibleParameters ?? new ObservableCollection<MatrixParmModel>();
            // The model's own file under the program folder's Resources/Pdb is passed along with
            // the chosen save path.
            var relayXmlPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb", SelectedDeviceContext.SelectedDeviceDbName + ".xml");

            await _settingsSaveService.SaveSettingsFileAsync(relayXmlPath, SelectedDeviceContext.SelectedDeveiceModelName, savePath, parameters, activeGroup,
                boMatrix.Select(p => new BoMatrixValueModel { Address = p.Address, ParameterName = p.ParameterName, Value = MatrixWord(p) }).ToList(),
                biMatrix.Select(p => new BiMatrixValueModel { Address = p.Address, ParameterName = p.ParameterName, Value = MatrixWord(p) }).ToList());

            await DevicePopupHelper.ShowAlertAsync("Success", "Settings have been successfully saved to file.");
        }
        catch (Exception ex)
        {
            // Any failure while gathering or writing is logged and then shown as a general error
            // popup.
            Log.Error(ex, "Error while saving settings to file.");
            await ShowErrorPopupAsync("Failed to save settings to file.");
        }
    }

    /// <summary>Bit i of the word is matrix column i + 1, as the device writes use it.</summary>
    private static int MatrixWord(MatrixParmModel parameter) =>
        (parameter.BoAssignments ?? new ObservableCollection<BOAssignment>())
            .Select((a, i) => a.IsChecked ? 1 << i : 0).Sum();

    /// <summary>
    /// Reverses MatrixWord. For example, word 5 (binary 101) checks columns 1 and 3 and clears
    /// every other column. Bits beyond the row's assignment count are ignored, and a null row (an
    /// address with no match) does nothing.
    /// </summary>
    private static void SetMatrixWord(MatrixParmModel parameter, int word)
    {
        if (parameter?.BoAssignments == null) return;
        for (var i = 0; i < parameter.BoAssignments.Count; i++)
            parameter.BoAssignments[i].IsChecked = (word & (1 << i)) != 0;
    }

    /// <summary>
    /// Asks for a settings file to open; null when cancelled.
    /// </summary>
    public async Task<string?> RetrieveFromDiskAsync()
    {
        var picker = MauiProgram.ServiceProvider.GetRequiredService<IFileSavePickerService>();
        // Uses the same picker service's open dialog, limited to xml files.
        return await picker.PickOpenFileAsync("xml");
    }

    /// <summary>
    /// Puts the values of a settings file into the parameters (matched by address) and the matrix
    /// cells; the device is written later by the load step, which sends only what changed.
    /// </summary>
    public bool ImportSettingsFile(string filePath)
    {
        var settingsFile = XmlHelper.DeserializeXmlFile<SettingsFileHandling>(filePath);
        // When the file gives no parameter value list, false is returned before any parameter or
        // matrix cell changes.
        if (settingsFile?.ParamValueList == null)
            return false;

        var parameters = AllSettingParameters().ToList();
        foreach (var value in settingsFile.ParamValueList)
        {
            // A value goes to the first parameter with the same address. Values whose address
            // matches none are skipped, and a repeated address in the file ends with the last
            // value.
            var parameter = parameters.FirstOrDefault(p => p.Address == value.Address);
            if (parameter != null)
                parameter.SelectedValue = value.Value;
        }

        // Matrix rows are matched by address. A missing row or a null VisibleParameters reaches
        // SetMatrixWord as null and is skipped.
        var boMatrix = MauiProgram.ServiceProvider.GetRequiredService<MatrixViewModel>().VisibleParameters;
        foreach (var value in settingsFile.BOMatrixValues ?? new List<BoMatrixValueModel>())
            SetMatrixWord(boMatrix?.FirstOrDefault(p => p.Address == value.Address), value.Value);

        var biMatrix = MauiProgram.ServiceProvider.GetRequiredService<BIMatrixViewModel>().VisibleParameters;
        foreach (var value in settingsFile.BIMatrixValues ?? new List<BiMatrixValueModel>())
            SetMatrixWord(biMatrix?.FirstOrDefault(p => p.Address == value.Address), value.Value);

        // True means the parameter list was read, even if no address matched.
        return true;
    }

    /// <summary>
    /// UPDATE: the model files that are newer on the server or missing here go into Resources/Pdb,
    /// the images beside the program; a newer installer is downloaded and run as the program exits.
    /// The server lists no model files when it cannot be reached.
    /// </summary>
    [RelayCommand]
    private async Task UpdateAsync()
    {
        // An empty list is read as an unreachable server, and nothing is downloaded.
        var remoteXmlFiles = await _updateService.GetXmlFilesFromBlobStorage();
        if (remoteXmlFiles.Count == 0)
        {
            await ShowErrorPopupAsync("Unable to reach the update server. Please check your connection and try again.");
            return;
        }

        try
        {
            var pdbFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb");
            foreach (var remoteXmlFile in remoteXmlFiles)
            {
                var localXmlFile = Path.Combine(pdbFolder, Path.GetFileName(remoteXmlFile));
                // Only files the service reports as changed or missing are downloaded, saved under
                // the remote file's name.
                if (await _updateService.IsXmlFileUpdatedAsync(localXmlFile, remoteXmlFile))
                    await _updateService.DownloadXmlFileAsync(remoteXmlFile, localXmlFile);
            }

            // Every image the server lists is downloaded on each update, with no comparison.
            foreach (var remoteImageFile in await _updateService.GetImageFilesFromBlobStorage())
                await _updateService.DownloadImageFileAsync(remoteImageFile);

            var installer = await _updateService.GetLatestInstallerFromBlobAsync("DalneVel_Setup");
            // The installer is fetched only when the server's version is greater than the
            // installed one; a failed download leaves the program running.
            if (installer != null && installer.Value.version > _updateService.GetLocalInstalledVersion())
            {
                var installerPath = await _updateService.DownloadInstallerAsync(installer.Value.remoteFileName);
                if (installerPath != null)
                    _updateService.RunInstallerAndExit(installerPath);
            }

            await DevicePopupHelper.ShowAlertAsync("Success", "The latest update has been downloaded.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while updating from the server.");
            // A failure partway through keeps whatever was already downloaded, logs the error and
            // shows the error popup.
            await ShowErrorPopupAsync("Failed to get the latest update from the server.");
        }
    }

    /// <summary>
    /// The shared error popup, used here and by callers of this view model.
    /// </summary>
    public Task ShowErrorPopupAsync(string message) => DevicePopupHelper.ShowAlertAsync("Error", message);
}
