/*
 * A reusable card view with bindable properties for an icon, a label text and an optional date,
 * which pages set from XAML or bindings. The date is shown as a read-only computed string that has
 * no bindable property of its own, so the date's change callback raises a change notification for
 * that string to make bound labels refresh.
 */
using System.CodeDom.Compiler;
using Microsoft.Maui.Controls;

namespace DalneVel.Views.CommonView;

public partial class InfoDateCardView : ContentView
{
    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(
            nameof(Icon),
            typeof(ImageSource),
            typeof(InfoDateCardView),
            null,
            propertyChanged: null
        );

    public static readonly BindableProperty KeyProperty =
        BindableProperty.Create(
            nameof(Key),
            typeof(string),
            typeof(InfoDateCardView),
            string.Empty,
            propertyChanged: null
        );

    /// <summary>
    /// Defaults to null, which FormattedDate shows as "-".
    /// </summary>
    public static readonly BindableProperty DateValueProperty =
        BindableProperty.Create(
            nameof(DateValue),
            typeof(DateTime?),
            typeof(InfoDateCardView),
            null,
            propertyChanged: OnDateChanged
        );

    public InfoDateCardView()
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
    public DateTime? DateValue
    {
        get => (DateTime?)GetValue(DateValueProperty);
        set => SetValue(DateValueProperty, value);
    }

    public string FormattedDate
    {
        get
        {
            var date = DateValue;
            // 5 March 2024 becomes "05/03/2024", where each "/" is replaced by the current
            // culture's date separator.
            return date?.ToString("dd/MM/yyyy") ?? "-";
        }
    }

    private static void OnDateChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // The pattern check keeps the cast from failing on another bindable object.
        if (bindable is InfoDateCardView card)
        {
            card.OnPropertyChanged(nameof(FormattedDate));
        }
    }
}
