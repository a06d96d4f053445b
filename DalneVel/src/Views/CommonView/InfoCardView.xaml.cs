/*
 * Card whose Icon, Key and Value are bindable properties, so a page can set or bind them; each
 * property only reads or writes its BindableProperty.
 */
namespace DalneVel.Views.CommonView;

/// <summary>
/// A card with an icon, a key and its value, as HomeView shows the device's details.
/// </summary>
public partial class InfoCardView : ContentView
{
    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(nameof(Icon), typeof(ImageSource), typeof(InfoCardView));

    /// <summary>
    /// Key and Value start as empty strings and Icon starts as null.
    /// </summary>
    public static readonly BindableProperty KeyProperty =
        BindableProperty.Create(nameof(Key), typeof(string), typeof(InfoCardView), string.Empty);

    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(string), typeof(InfoCardView), string.Empty);

    public InfoCardView()
    {
        InitializeComponent();
    }

    public ImageSource Icon
    {
        get => (ImageSource)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
