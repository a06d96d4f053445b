namespace DalneVel.Views.MasterView;

/// <summary>
/// Item views of one trip group's lists (TripParamModel), shared by the trip certificate and the
/// calibration certificate views.
/// </summary>
internal static class TripItemTemplates
{
    /// <summary>
    /// A settings or measurement item: the parameter name and its display value.
    /// </summary>
    public static View Parameter()
    {
        var name = new Label { FontSize = 13, TextColor = Color.FromArgb("#1D5F45"), FontAttributes = FontAttributes.Bold };
        name.SetBinding(Label.TextProperty, "ParameterName");
        var value = new Label { FontSize = 14, TextColor = Color.FromArgb("#404040") };
        value.SetBinding(Label.TextProperty, "DisplayValue");

        return new Frame
        {
            Padding = new Thickness(16, 12),
            Margin = new Thickness(0, 0, 10, 0),
            HasShadow = false,
            CornerRadius = 8,
            BackgroundColor = Color.FromArgb("#E5F6F0"),
            BorderColor = Color.FromArgb("#C1F6F0"),
            Content = new VerticalStackLayout { Spacing = 6, Children = { name, value } }
        };
    }

    /// <summary>
    /// A result item: the measured trip time is typed into an entry (with the view's input rules),
    /// the other results show their value coloured pass/fail by the view's converters.
    /// </summary>
    public static View Result(ResourceDictionary resources, EventHandler<TextChangedEventArgs> onUserValueChanged, EventHandler<FocusEventArgs> onUserValueUnfocused)
    {
        var item = (Frame)Parameter();
        var stack = (VerticalStackLayout)item.Content;
        var value = (Label)stack.Children[1];
        value.SetBinding(Label.TextColorProperty, new Binding("DisplayValue", converter: (IValueConverter)resources["ResultTextColorConverter"]));
        value.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditable", converter: (IValueConverter)resources["InverseBoolConverter"]));
        item.SetBinding(VisualElement.BackgroundColorProperty, new Binding("DisplayValue", converter: (IValueConverter)resources["ResultBackgroundColorConverter"]));

        var entry = new Entry { Placeholder = "Enter value", Keyboard = Keyboard.Numeric, WidthRequest = 120 };
        entry.SetBinding(Entry.TextProperty, "UserValue", BindingMode.TwoWay);
        entry.SetBinding(VisualElement.IsVisibleProperty, "IsEditable");
        entry.TextChanged += onUserValueChanged;
        entry.Unfocused += onUserValueUnfocused;
        stack.Children.Add(entry);

        return item;
    }
}
