/*
 * Builds a calibration card in code: a header with Clear and Reset buttons wired to view-model
 * commands, and a list of TripGroups rendered with a section template. Once the constructor sets
 * the view model as BindingContext, it flows down to every child, so the command paths and the
 * TripGroups binding all resolve against it. Two Entry handlers keep numeric input in range: one
 * filters each keystroke, and the other normalises the value when the Entry loses focus.
 */
using DalneVel.Library.Behaviour;
using System.Globalization;
using DalneVel.Library.Enum;
using DalneVel.Library.Helper.MasterConverter;
using DalneVel.ViewModels;
using System.Text.RegularExpressions;

namespace DalneVel.Views.CalibrationCertificateView;

public partial class CalibrationCertificateView : ContentView
{
    private ContentView CalibrationViews;

    public CalibrationCertificateView(CalibraionViewModel calibraionViewModel)
    {
        InitializeComponent();
        // The bindings created in InitializeComponent stay unresolved until this assignment gives
        // them a source.
        BindingContext = calibraionViewModel;
    }

    private void InitializeComponent()
    {
        CalibrationViews = this;

        Resources = new ResourceDictionary
        {
            { "ResultTextColorConverter", new ResultTextColorConverter() },
            { "ResultBackgroundColorConverter", new ResultBackgroundColorConverter() },
            { "InverseBoolConverter", new InverseBoolConverter() }
        };

        var actions = new HorizontalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 12,
            Children =
            {
                CreateActionButton("tag_cross.png", "Clear", "ClearValuesCommand"),
                CreateActionButton("undo.png", "Reset", "ResetValuesCommand")
            }
        };

        var header = new Grid { Children = { actions } };
        Grid.SetRow(header, 0);

        var tripGroups = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ItemTemplate = new DataTemplate(LoadCalibrationSectionTemplate)
        };
        tripGroups.SetBinding(ItemsView.ItemsSourceProperty, "TripGroups");

        var body = new Grid { Children = { tripGroups } };
        Grid.SetRow(body, 1);

        var card = new Frame
        {
            CornerRadius = 12,
            Padding = new Thickness(20),
            BorderColor = Color.FromArgb("#D3D3D3"),
            VerticalOptions = LayoutOptions.Start,
            BackgroundColor = Color.FromArgb("#FFFFFF"),
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                Children = { header, body }
            }
        };

        Content = new ScrollView
        {
            Margin = new Thickness(20),
            Content = new VerticalStackLayout { Children = { card } }
        };
    }

    private static Frame CreateActionButton(string icon, string text, string commandPath)
    {
        var button = new Frame
        {
            CornerRadius = 24,
            BorderColor = Color.FromArgb("#BFC6CF"),
            BackgroundColor = Colors.White,
            Padding = new Thickness(0),
            Content = new HorizontalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(16, 10),
                Children =
                {
                    new Image
                    {
                        Source = ImageSource.FromFile(icon),
                        WidthRequest = 20,
                        HeightRequest = 20
                    },
                    new Label
                    {
                        Text = text,
                        TextColor = Color.FromArgb("#444444"),
                        FontSize = 14
                    }
                }
            }
        };
        button.SetValue(CursorChangeBehavior.CursorProperty, CursorIcon.Hand);

        var tap = new TapGestureRecognizer();
        // The path is resolved against the BindingContext the Frame inherits, so commandPath must
        // name a command property on the view model.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        button.GestureRecognizers.Add(tap);

        return button;
    }

    private void OnUserValueChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is Entry entry)
        {
            string text = e.NewTextValue ?? string.Empty;

            // Allow only digits and full stop
            text = Regex.Replace(text, @"[^0-9.]", "");

            // Example: pasting "12345.678" puts the dot at index 5, so the text becomes "123" +
            // ".678" = "123.678", and the decimal cap then cuts it to "123.67".
            int dotIndex = text.IndexOf('.');

            if (dotIndex >= 0)
            {
                // Keep at most 3 digits before the full stop
                if (dotIndex > 3)
                {
                    text = text.Substring(0, 3) + text.Substring(dotIndex);
                    dotIndex = 3;
                }

                // Drop a second full stop
                int secondDotIndex = text.IndexOf('.', dotIndex + 1);
                // Only the first extra dot is removed, so "1.2.3" becomes "1.23".
                if (secondDotIndex > 0)
                    text = text.Remove(secondDotIndex, 1);

                // Keep at most 2 decimals
                if (text.Length > dotIndex + 3)
                    text = text.Substring(0, dotIndex + 3);
            }
            else
            {
                // With no dot, a whole number is cut to six digits, so "1234567" becomes "123456".
                if (text.Length > 6)
                    text = text.Substring(0, 6);
            }

            // Setting Text raises TextChanged again, and this check ends that loop once the text
            // stops changing.
            if (entry.Text != text)
                entry.Text = text;
        }
    }

    // Format the text only when the Entry loses focus
    private void OnUserValueUnfocused(object sender, FocusEventArgs e)
    {
        if (sender is Entry entry)
        {
            // Invariant culture makes '.' the decimal separator on any device locale, and empty
            // text fails to parse and is left as it is.
            if (decimal.TryParse(entry.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            {
                if (entry.Text.IndexOf('.') >= 0)
                {
                    // Float: 3-digit whole, 2 decimals
                    if (value < 0) value = 0;
                    if (value > 999.99m) value = 999.99m;

                    // Example: "5.5" becomes "5.50", and "7." becomes "7.00".
                    entry.Text = value.ToString("0.00", CultureInfo.InvariantCulture);
                }
                else
                {
                    // Integer: clamp between 0–999999
                    if (value < 0) value = 0;
                    if (value > 999999) value = 999999;

                    // Leading zeros are dropped, so "007" becomes "7".
                    entry.Text = value.ToString("0");
                }
            }
        }
    }
}
