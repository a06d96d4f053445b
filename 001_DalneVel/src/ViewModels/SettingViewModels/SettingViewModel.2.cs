namespace DalneVel.ViewModels.SettingViewModels;

public partial class SettingViewModel
{
    
}
