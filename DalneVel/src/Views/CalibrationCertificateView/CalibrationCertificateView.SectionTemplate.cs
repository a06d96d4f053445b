/*
 * Builds, in code, the view for one calibration section: a collapsible Expander whose header shows
 * the bound heading, a "Set Values" button and an arrow, and whose body holds horizontal lists of
 * settings, measurements and results. Every element binds to the section item in its binding
 * context, except the Set Values command, which is looked up on the CalibrationViews element's
 * binding context. The three lists come from one local factory that pairs a visibility flag path,
 * an items path and an item-template loader.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using DalneVel.Library.Behaviour;
using DalneVel.Library.Enum;
using DalneVel.Library.Helper;
using DalneVel.Library.Helper.MasterConverter;
using DalneVel.Messages;
using DalneVel.ViewModels.SettingViewModels.PopUp;
using System;
using System.Text.Json;

namespace DalneVel.Views.CalibrationCertificateView;

public partial class CalibrationCertificateView : ContentView
{
    /// <summary>
    /// Each call creates a new element tree and shares no controls with earlier calls, so its
    /// result can back any number of items. The object return type matches the Func&lt;object&gt;
    /// loader that DataTemplate accepts, as the lists below use.
    /// </summary>
    private object LoadCalibrationSectionTemplate()
    {
        var sectionExpander = new Expander();

        // Header
        var headerFrame = new Frame
        {
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(16, 12),
            CornerRadius = 8,
            BackgroundColor = Color.FromArgb("#E5F6F0"),
            HasShadow = false
        };
        // The hand cursor marks the whole header as clickable, since tapping the Expander header
        // toggles the section.
        headerFrame.SetValue(CursorChangeBehavior.CursorProperty, CursorIcon.Hand);

        // Column 0, the default for the heading label, is Star and takes all width the two Auto
        // columns leave after sizing the button and the arrow.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 5
        };

        var headingLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#1D5F45")
        };
        headingLabel.SetBinding(Label.TextProperty, "Heading");
        headerGrid.Children.Add(headingLabel);

        var setValuesFrame = new Frame
        {
            WidthRequest = 110,
            HeightRequest = 36,
            CornerRadius = 20,
            BorderColor = Color.FromArgb("#BFC6CF"),
            BackgroundColor = Color.FromArgb("#10171F"),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 0, 20, 0)
        };
        Grid.SetColumn(setValuesFrame, 1);
        setValuesFrame.SetValue(CursorChangeBehavior.CursorProperty, CursorIcon.Hand);

        var setValuesTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        // The command source is CalibrationViews, so the path reaches its BindingContext instead
        // of the section item. The "." parameter path then hands the section item itself to that
        // command, telling it which section to edit.
        setValuesTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.SetValuesCommand", source: CalibrationViews));
        setValuesTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        setValuesFrame.GestureRecognizers.Add(setValuesTap);

        var setValuesStack = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.Center
        };
        setValuesStack.Children.Add(new Label
        {
            Text = "Set Values",
            TextColor = Colors.White,
            FontSize = 13,
            VerticalTextAlignment = TextAlignment.Center
        });
        setValuesStack.Children.Add(new Image
        {
            Source = ImageSource.FromFile("white_arrow_right.png"),
            WidthRequest = 16,
            HeightRequest = 16
        });
        setValuesFrame.Content = setValuesStack;
        headerGrid.Children.Add(setValuesFrame);

        var arrowImage = new Image
        {
            Source = ImageSource.FromFile("arrow_down.png"),
            WidthRequest = 16,
            HeightRequest = 16
        };
        Grid.SetColumn(arrowImage, 2);
        // The trigger binds to the nearest ancestor Expander and, while its IsExpanded matches
        // "True", rotates the arrow 180 degrees to point up. When the section collapses the
        // trigger stops matching and the rotation returns to 0.
        var expandedTrigger = new DataTrigger(typeof(Image))
        {
            Binding = new Binding("IsExpanded", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(Expander))),
            Value = "True"
        };
        expandedTrigger.Setters.Add(new Setter { Property = VisualElement.RotationProperty, Value = 180d });
        arrowImage.Triggers.Add(expandedTrigger);
        headerGrid.Children.Add(arrowImage);

        headerFrame.Content = headerGrid;
        sectionExpander.Header = headerFrame;

        // Content
        Frame CreateListFrame(string visibilityPath, string itemsPath, Func<object> loadItemTemplate)
        {
            var listFrame = new Frame
            {
                Padding = new Thickness(0),
                CornerRadius = 8,
                BorderColor = Color.FromArgb("#E0E0E0"),
                BackgroundColor = Colors.White
            };
            listFrame.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);

            var itemsView = new CollectionView
            {
                VerticalOptions = LayoutOptions.Fill,
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal),
                ItemTemplate = new DataTemplate(loadItemTemplate)
            };
            itemsView.SetBinding(ItemsView.ItemsSourceProperty, itemsPath);

            listFrame.Content = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                Content = itemsView
            };
            return listFrame;
        }

        var contentStack = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(0, 10)
        };

        // Settings sit alone in the stack and use the full width.
        contentStack.Children.Add(CreateListFrame("HasSettings", "Settings", LoadSettingItemTemplate));

        var measurementsGrid = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star))
        };
        // This flag hides both columns at once. Each frame also has its own flag, but the columns
        // stay Star-sized, so if only one list is hidden the other still fills only its half.
        measurementsGrid.SetBinding(VisualElement.IsVisibleProperty, "HasMeasurementsOrResults");

        var measurementsFrame = CreateListFrame("HasMeasurements", "Measurements", LoadMeasurementItemTemplate);
        Grid.SetColumn(measurementsFrame, 0);
        measurementsGrid.Children.Add(measurementsFrame);

        var resultsFrame = CreateListFrame("HasResults", "Results", LoadResultItemTemplate);
        Grid.SetColumn(resultsFrame, 1);
        measurementsGrid.Children.Add(resultsFrame);

        contentStack.Children.Add(measurementsGrid);
        sectionExpander.Content = contentStack;

        return sectionExpander;
    }
}
