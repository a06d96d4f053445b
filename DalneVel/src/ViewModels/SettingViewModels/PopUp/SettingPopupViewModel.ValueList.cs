/*
 * Builds the choices for one setting parameter's dropdown and tracks which one is picked. The
 * constructor fills _allValues once. ValueList, the bound collection, is rebuilt from a distinct
 * copy of it: the whole list after construction, and only the values containing SearchText after
 * PerformSearch. SelectValue stores a chosen string and closes the dropdown; any other argument
 * flips the dropdown, as ToggleDropdown does.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Service.DeviceInfo;

namespace DalneVel.ViewModels.SettingViewModels.PopUp
{
    public partial class SettingPopupViewModel
    {
        /// <summary>
        /// The full list is kept so that a search can narrow ValueList and a later empty search can
        /// bring every value back.
        /// </summary>
        private readonly List<string> _allValues = new();

        public SettingParameter Parameter { get; }

        public string ParameterName => Parameter?.ParameterName;

        public string Unit => Parameter?.Unit;

        [ObservableProperty]
        private ObservableCollection<string> valueList = new();

        /// <summary>
        /// SelectedValueDisplay and IsValueSelected are computed from this field, so a change here
        /// raises both of them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedValueDisplay))]
        [NotifyPropertyChangedFor(nameof(IsValueSelected))]
        private string selectedValue;

        [ObservableProperty]
        private bool isDropdownVisible;

        [ObservableProperty]
        private string searchText;

        public string SelectedValueDisplay => string.IsNullOrWhiteSpace(SelectedValue) ? "Select value" : SelectedValue;

        public bool IsValueSelected => !string.IsNullOrWhiteSpace(SelectedValue);

        /// <summary>
        /// The value list comes from the parameter's ShowList ('#' labels), else from its lookup
        /// table, else from its raw range scaled as the device read scales it; IsExit turns the
        /// maximum into "Off".
        /// </summary>
        public SettingPopupViewModel(SettingParameter parameter, IDeviceModelDetailService deviceModelDetailService) : this()
        {
            Parameter = parameter;
            SelectedValue = parameter.SelectedValue;

            // Only a '#' marks a label list. "Low#High" gives two entries, and a trailing '#' adds
            // one empty entry.
            if (!string.IsNullOrWhiteSpace(parameter.ShowList) && parameter.ShowList.Contains('#'))
            {
                _allValues.AddRange(parameter.ShowList.Split('#'));
            }
            else
            {
                // Both bounds are inclusive, and a MinValue above MaxValue adds nothing. With no
                // ShowList, raw 5 with Factor 2, Division 10 and Offset 1 gives 5*2/10+1, shown as
                // "2". The "0.##" format prints at most two decimals.
                for (int raw = parameter.MinValue; raw <= parameter.MaxValue; raw++)
                {
                    if (parameter.IsExit == 1 && raw == parameter.MaxValue)
                        _allValues.Add("Off");
                    else if (!string.IsNullOrWhiteSpace(parameter.ShowList))
                    {
                        // A raw value that the table gives no label for is left out.
                        var label = deviceModelDetailService.ResolveLookupLabel(parameter.ShowList, raw);
                        if (!string.IsNullOrEmpty(label))
                            _allValues.Add(label);
                    }
                    else
                        _allValues.Add((raw * parameter.Factor / parameter.Division + parameter.Offset).ToString("0.##"));
                }

                // A ShowList that names no table is a single fixed label.
                if (!string.IsNullOrWhiteSpace(parameter.ShowList) && _allValues.Count == 0)
                    _allValues.Add(parameter.ShowList);
            }

            // Distinct drops repeated labels and keeps each label in the place where it first
            // appeared.
            ValueList = new ObservableCollection<string>(_allValues.Distinct());
        }

        [RelayCommand]
        private void SelectValue(object value)
        {
            // The dropdown's own label passes the view model: it opens or closes the list.
            if (value is string text)
            {
                SelectedValue = text;
                IsDropdownVisible = false;
            }
            else
                IsDropdownVisible = !IsDropdownVisible;
        }

        [RelayCommand]
        private void ToggleDropdown()
        {
            IsDropdownVisible = !IsDropdownVisible;
        }

        private Task PerformSearch()
        {
            // A null or blank search becomes the empty string, which every value contains, so the
            // whole list comes back.
            var text = SearchText?.Trim() ?? string.Empty;
            ValueList = new ObservableCollection<string>(_allValues.Distinct()
                .Where(v => v.Contains(text, System.StringComparison.OrdinalIgnoreCase)));
            return Task.CompletedTask;
        }
    }
}
