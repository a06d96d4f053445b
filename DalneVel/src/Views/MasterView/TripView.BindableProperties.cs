/*
 * Declares three bindable properties on the trip content view so they can be set from XAML or
 * through bindings. Only IsExpandedChange reacts to changes: each new value is passed to the
 * view's ToggleExpanderState. SectionName and HasItem just store their values, defaulting to an
 * empty string and false.
 */
using DalneVel.Library.Enum;
using DalneVel.ViewModels.SettingViewModels;
using DalneVel.ViewModels.SettingViewModels.PopUp;
using Microsoft.Maui.Controls;

namespace DalneVel.Views.MasterView;

public partial class TripView : ContentView
{
    #region IsExpandedChange
    public bool IsExpandedChange
    {
        get => (bool)GetValue(IsExpandedChangeProperty);
        set => SetValue(IsExpandedChangeProperty, value);
    }

    public static readonly BindableProperty IsExpandedChangeProperty =
        BindableProperty.Create(nameof(IsExpandedChange), typeof(bool), typeof(TripView), false, propertyChanged: OnIsExpandedChangeChanged);

    private static void OnIsExpandedChangeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // The callback is static and shared by every instance, so it casts the sender back to the
        // view and ignores any other type.
        if (bindable is not TripView view)
            return;

        // The new value is unboxed as bool, which matches the property's declared type.
        view.ToggleExpanderState((bool)newValue);
    }
    #endregion

    #region SectionName
    public string SectionName
    {
        get => (string)GetValue(SectionNameProperty);
        set => SetValue(SectionNameProperty, value);
    }

    public static readonly BindableProperty SectionNameProperty =
        BindableProperty.Create(nameof(SectionName), typeof(string), typeof(TripView), string.Empty);
    #endregion

    #region HasItem
    public bool HasItem
    {
        get => (bool)GetValue(HasItemProperty);
        set => SetValue(HasItemProperty, value);
    }

    public static readonly BindableProperty HasItemProperty =
        BindableProperty.Create(nameof(HasItem), typeof(bool), typeof(TripView), false);
    #endregion

    public TripView()
    {
        // Builds the XAML-defined content of the view.
        InitializeComponent();
    }
}
