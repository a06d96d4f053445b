/*
 * Holds the settings node shown in the panel and a copy of its grouped parameters. Construction
 * starts a device read when a port is selected, and a command lets the view switch nodes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Context;
using System.Collections.ObjectModel;


namespace DalneVel.ViewModels.SettingViewModels;

public partial class SettingViewModel : ObservableObject
{
    [ObservableProperty] private ObservableCollection<SettingCategoryViewModel> settingCategories;

    [ObservableProperty] private SettingNodeViewModel selectedNode;

    [ObservableProperty] private bool isSettingPanelVisible;

    [ObservableProperty] private ObservableCollection<ParameterGroup> parameters;

    public SettingViewModel(SettingNodeViewModel node)
    {
        SelectedNode = node;
        // A new collection, so later adds or removes on the node's groups are not reflected here.
        Parameters = new ObservableCollection<ParameterGroup>(node.GroupedParameters);


        // A null, empty or whitespace port skips the device read.
        if (!string.IsNullOrWhiteSpace(SelectedDeviceContext.SelectedPort))
        {
            // Not awaited, so the constructor returns while the read continues.
            node.ReadSettingsFromDeviceAsync();
        }

    }

    /// <summary>
    /// Generates SetSelectedNodeCommand for view binding.
    /// </summary>
    [RelayCommand]
    private void SetSelectedNode(SettingNodeViewModel node)
    {
        SelectedNode = node;
    }

}
