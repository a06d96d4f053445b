/*
 * Holds the commands a settings popup binds to. Only the search-text command is created here, and
 * every other command property has a public setter, so it stays null until something assigns it.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DalneVel.ViewModels.Base;
using DalneVel.Views.CommonNavigation;

namespace DalneVel.ViewModels.SettingViewModels.PopUp
{
    public partial class SettingPopupViewModel : BaseViewModel
    {
        private System.Timers.Timer timer;

        private Func<string, bool, Task<bool>> actionHandler;

        public ICommand SearchTextChangeCommand { get; set; }

        public ICommand CloseCommand { get; set; }

        public ICommand SettingSearchCommand { get; set; }

        public ICommand ModuleUnauthorizedAlertCommand { get; set; }

        public ICommand SelectCommand { get; set; }
        public ICommand OptionShortcutCommand { get; set; }

        public ICommand ShortCutSearchCommand { get; set; }

        public ICommand OpenPlantSettingsCommand { get; set; }

        public ICommand HomeRedirectionCommand { get; set; }

        public ICommand CloseIconCommand { get; set; }


        public ICommand ClearAllCommand { get; set; }

        public SettingPopupViewModel()
        {
            // With default options, AsyncRelayCommand reports it cannot execute while an earlier
            // PerformSearch task is still running, so search-text changes made during a search do
            // not start a second one.
            SearchTextChangeCommand = new AsyncRelayCommand(PerformSearch);
        }
    }
}
