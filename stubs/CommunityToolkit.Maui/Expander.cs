// Stand-in for CommunityToolkit.Maui (not served here): Expander with a header that toggles
// IsExpanded when tapped; the content is shown only while expanded.
namespace CommunityToolkit.Maui.Views;

/// <summary>
/// Unlike the toolkit's Expander, this stub has no Direction, ExpandedChanged event or Command, and
/// it always places the content below the header.
/// </summary>
public class Expander : ContentView
{
    public static readonly BindableProperty HeaderProperty =
        BindableProperty.Create(nameof(Header), typeof(IView), typeof(Expander), propertyChanged: OnHeaderChanged);

    public static new readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(IView), typeof(Expander), propertyChanged: (b, o, n) => ((Expander)b).Arrange());

    public static readonly BindableProperty IsExpandedProperty =
        BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Expander)b).Arrange());

    readonly VerticalStackLayout layout = new();
    readonly TapGestureRecognizer headerTap = new();

    public Expander()
    {
        headerTap.Tapped += (s, e) => IsExpanded = !IsExpanded;
        base.Content = layout;
    }

    public IView Header
    {
        get => (IView)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public new IView Content
    {
        get => (IView)GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    static void OnHeaderChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (oldValue is View oldHeader)
            oldHeader.GestureRecognizers.Remove(((Expander)bindable).headerTap);
        if (newValue is View newHeader)
            newHeader.GestureRecognizers.Add(((Expander)bindable).headerTap);
        ((Expander)bindable).Arrange();
    }

    void Arrange()
    {
        layout.Clear();
        if (Header is not null)
            layout.Add(Header);
        if (IsExpanded && Content is not null)
            layout.Add(Content);
    }
}
