/*
 * Empty base view model that adds nothing beyond ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalneVel.ViewModels.Base;

public class BaseViewModel : ObservableObject
{
}
