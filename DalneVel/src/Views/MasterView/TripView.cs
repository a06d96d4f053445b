/*
 * Builds, in code, a card that shows Clear and Reset buttons above a list of trip groups, all
 * inside a scroll view. The buttons and the list get their commands and items through bindings, so
 * they stay empty until the constructor sets the view model as BindingContext. Two Entry handlers
 * restrict numeric input: one filters each keystroke, and the other normalises the value when
 * focus leaves.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using DalneVel.Library.Behaviour;
using DalneVel.Library.Helper.MasterConverter;
using DalneVel.ViewModels.TripCertificateViewModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace DalneVel.Views.MasterView;

public partial class TripView : ContentView
{
    private ContentView TripViews;

    [MemberNotNull("TripViews")]
    private void InitializeComponent()
    {
        INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("TripViews", this);
        if (StyleId == null)
            StyleId = "TripViews";
        TripViews = this;

        Resources = new ResourceDictionary();
        Resources.Add("ResultTextColorConverter", new ResultTextColorConverter());
        Resources.Add("ResultBackgroundColorConverter", new ResultBackgroundColorConverter());
        Resources.Add("InverseBoolConverter", new InverseBoolConverter());

        // Clear button
        var clearTap = new TapGestureRecognizer();
        clearTap.SetBinding(TapGestureRecognizer.CommandProperty, "ClearValuesCommand");
        var clearButton = new Frame
        {
            CornerRadius = 24f,
            BorderColor = Color.FromArgb("#BFC6CF"),
            BackgroundColor = Colors.White,
            Padding = new Thickness(0),
            Content = new HorizontalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(16, 10),
                Children =
                {
                    new Image { Source = ImageSource.FromFile("tag_cross.png"), WidthRequest = 20, HeightRequest = 20 },
                    new Label { Text = "Clear", TextColor = Color.FromArgb("#444444"), FontSize = 14 }
                }
            }
        };
        clearButton.SetValue(CursorChangeBehavior.CursorProperty, DalneVel.Library.Enum.CursorIcon.Pointer);
        clearButton.GestureRecognizers.Add(clearTap);

        // Reset button
        var resetTap = new TapGestureRecognizer();
        resetTap.SetBinding(TapGestureRecognizer.CommandProperty, "ResetValuesCommand");
        var resetButton = new Frame
        {
            CornerRadius = 24f,
            BorderColor = Color.FromArgb("#BFC6CF"),
            BackgroundColor = Colors.White,
            Padding = new Thickness(0),
            Content = new HorizontalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(16, 10),
                Children =
                {
                    new Image { Source = ImageSource.FromFile("undo.png"), WidthRequest = 20, HeightRequest = 20 },
                    new Label { Text = "Reset", TextColor = Color.FromArgb("#444444"), FontSize = 14 }
                }
            }
        };
        resetButton.SetValue(CursorChangeBehavior.CursorProperty, DalneVel.Library.Enum.CursorIcon.Pointer);
        resetButton.GestureRecognizers.Add(resetTap);

        var buttonRow = new HorizontalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 12,
            Children = { clearButton, resetButton }
        };

        var headerGrid = new Grid();
        Grid.SetRow(headerGrid, 0);
        headerGrid.Children.Add(buttonRow);

        // Trip groups list
        var tripGroupsView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ItemTemplate = new DataTemplate(LoadDataTemplate)
        };
        tripGroupsView.SetBinding(ItemsView.ItemsSourceProperty, "TripGroups");

        var listGrid = new Grid();
        Grid.SetRow(listGrid, 1);
        listGrid.Children.Add(tripGroupsView);

        var cardGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star))
        };
        cardGrid.Children.Add(headerGrid);
        cardGrid.Children.Add(listGrid);

        var card = new Frame
        {
            CornerRadius = 12f,
            Padding = new Thickness(20),
            BorderColor = Color.FromArgb("#D3D3D3"),
            VerticalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.White,
            Content = cardGrid
        };

        var scrollView = new ScrollView
        {
            Margin = new Thickness(20),
            Content = new VerticalStackLayout { Children = { card } }
        };

        Content = scrollView;
    }
    
    public TripView(TripCertificateViewModels tripCertificateViewModel)
    {
        InitializeComponent();
        // Set after the tree is built, so every binding above resolves against this view model.
        BindingContext =  tripCertificateViewModel;
    }
	
	private void OnUserValueChanged(object? sender, TextChangedEventArgs e)
	{
    if (sender is Entry entry)
    {
        string newVal = e.NewTextValue ?? string.Empty;

        // Keep only digits and dot
        newVal = Regex.Replace(newVal, @"[^0-9.]", "");

        // Prevent more than 1 dot
        int dotIndex = newVal.IndexOf('.');
        if (dotIndex >= 0)
        {
            // Allow max 3 digits before dot
            if (dotIndex > 3)
            {
                // Trims the integer part to three digits, so "12345.67" becomes "123" + ".67".
                newVal = newVal.Substring(0, 3) + newVal.Substring(dotIndex);
                dotIndex = 3;
            }

            // Allow only 1 dot
            int nextDot = newVal.IndexOf('.', dotIndex + 1);
            // Removes one extra dot per change, so "1.2.3" becomes "1.23".
            if (nextDot > 0)
                newVal = newVal.Remove(nextDot, 1);

            // After decimal: max 2 digits
            if (newVal.Length > dotIndex + 3)
                newVal = newVal.Substring(0, dotIndex + 3);
        }
        else
        {
            // No decimal → max 6 digits
            if (newVal.Length > 6)
                newVal = newVal.Substring(0, 6);
        }

        // Writing Text raises TextChanged again, and this check stops the loop once the text is
        // stable.
        if (entry.Text != newVal)
            entry.Text = newVal;
    }
	}
    
    private void OnUserValueUnfocused(object? sender, FocusEventArgs e)
	{
    // The invariant culture makes "." the separator, and text that fails to parse, such as "" or
    // ".", is left as it is.
    if (sender is Entry entry && decimal.TryParse(entry.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var val))
    {
        if (entry.Text.IndexOf('.') >= 0)
        {
            // ✅ decimal value → clamp 0 – 999.99
            if (val < 0) val = 0;
            if (val > 999.99m) val = 999.99m;
            // A trailing dot is padded, so "5." becomes "5.00".
            entry.Text = val.ToString("0.00", CultureInfo.InvariantCulture);
        }
        else
        {
            // ✅ integer value → clamp 0 – 999999
            if (val < 0) val = 0;
            if (val > 999999) val = 999999;
            entry.Text = val.ToString("0");
        }
    }
	}
}
