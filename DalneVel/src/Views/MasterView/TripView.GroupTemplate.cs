/*
 * Builds the trip view's group template in code and can open or close every group at once. Each
 * group becomes an Expander. Its header holds the group's Heading and a Set Values button, and its
 * body stacks the settings list above a two-column row of measurements and results. Each list
 * scrolls horizontally, is hidden by its own flag, and takes its item views from
 * TripItemTemplates.
 */
using CommunityToolkit.Maui.Views;
using DalneVel.Library.Behaviour;
using DalneVel.Library.Enum;

namespace DalneVel.Views.MasterView;

public partial class TripView
{
    /// <summary>
    /// Opens or closes every group's section.
    /// </summary>
    private void ToggleExpanderState(bool isExpanded)
    {
        // Only expanders already present in this view's visual tree are changed.
        foreach (var expander in this.GetVisualTreeDescendants().OfType<Expander>())
            expander.IsExpanded = isExpanded;
    }

    /// <summary>
    /// One trip group (TripGroupModel): a header with its heading and Set Values (the view model's
    /// SetValuesCommand with the group), then its settings, measurements and results.
    /// </summary>
    private object LoadDataTemplate()
    {
        var heading = new Label { FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#1D5F45"), VerticalOptions = LayoutOptions.Center };
        heading.SetBinding(Label.TextProperty, "Heading");

        var setValuesTap = new TapGestureRecognizer();
        // The item's own context is the group, so the binding goes through TripViews to reach
        // SetValuesCommand on that element's context. The "." path then passes the group itself as
        // the parameter.
        setValuesTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.SetValuesCommand", source: TripViews));
        setValuesTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        var setValues = new Frame
        {
            WidthRequest = 110,
            HeightRequest = 36,
            CornerRadius = 20,
            BorderColor = Color.FromArgb("#BFC6CF"),
            BackgroundColor = Color.FromArgb("#10171F"),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 0, 20, 0),
            Content = new Label { Text = "Set Values", TextColor = Colors.White, FontSize = 13, HorizontalOptions = LayoutOptions.Center }
        };
        setValues.SetValue(CursorChangeBehavior.CursorProperty, CursorIcon.Hand);
        setValues.GestureRecognizers.Add(setValuesTap);
        // Column 1 is the Auto column, so the button sits at the right and the heading takes the
        // rest of the width.
        Grid.SetColumn(setValues, 1);

        var header = new Frame
        {
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(16, 12),
            CornerRadius = 8,
            BackgroundColor = Color.FromArgb("#E5F6F0"),
            HasShadow = false,
            Content = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Children = { heading, setValues }
            }
        };

        // Wraps one of the group's lists. The items bound at itemsPath go into a horizontal
        // CollectionView inside a horizontal ScrollView, and the whole frame is hidden while
        // visibilityPath is false.
        View List(string visibilityPath, string itemsPath, Func<object> itemTemplate)
        {
            var items = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal),
                ItemTemplate = new DataTemplate(itemTemplate)
            };
            items.SetBinding(ItemsView.ItemsSourceProperty, itemsPath);
            var frame = new Frame
            {
                Padding = new Thickness(0),
                CornerRadius = 8,
                BorderColor = Color.FromArgb("#E0E0E0"),
                BackgroundColor = Colors.White,
                Content = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = items }
            };
            frame.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
            return frame;
        }

        var measurements = List("HasMeasurements", "Measurements", TripItemTemplates.Parameter);
        // Results need this view's resources, because the colour converters are looked up there,
        // and its handlers for the typed trip time.
        var results = List("HasResults", "Results", () => TripItemTemplates.Result(Resources, OnUserValueChanged, OnUserValueUnfocused));
        Grid.SetColumn(results, 1);
        var measurementsAndResults = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            Children = { measurements, results }
        };
        // Hides the whole row when the group has neither measurements nor results.
        measurementsAndResults.SetBinding(VisualElement.IsVisibleProperty, "HasMeasurementsOrResults");

        return new Expander
        {
            Header = header,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = new Thickness(0, 10),
                Children = { List("HasSettings", "Settings", TripItemTemplates.Parameter), measurementsAndResults }
            }
        };
    }
}
