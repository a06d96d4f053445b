/*
 * A MAUI view bound to a TripViewModel whose Entry handlers clean a numeric field in two passes.
 * While the user types, they filter and trim the text; when focus leaves, they clamp the value and
 * format it.
 */
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System;
using CommunityToolkit.Maui.Views;
using DalneVel.Library.Enum;
using DalneVel.Library.Models;
using DalneVel.Library.Helper;
using DalneVel.ViewModels;
using System.Text.RegularExpressions;

namespace DalneVel.Views.MasterView;

public partial class TripTimeTest : ContentView
{
	public TripTimeTest(TripViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
	}

    private void OnUserValueChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is Entry entry)
        {
            string text = e.NewTextValue ?? string.Empty;
            // Keeps only digits and dots, so minus signs and commas vanish: "12,5a" becomes "125".
            text = Regex.Replace(text, @"[^0-9.]", "");
            int dot = text.IndexOf('.');
            if (dot >= 0)
            {
                // Keeps three digits before the dot: "12345.6" becomes "123.6".
                if (dot > 3)
                {
                    text = text.Substring(0, 3) + text.Substring(dot);
                    dot = 3;
                }
                // Removes the next dot after the first, so typed input never holds two.
                int secondDot = text.IndexOf('.', dot + 1);
                if (secondDot > 0)
                    text = text.Remove(secondDot, 1);
                if (text.Length > dot + 3)
                    text = text.Substring(0, dot + 3);
            }
            else
            {
                if (text.Length > 6) text = text.Substring(0, 6);
            }
            // Setting Text raises TextChanged again, so assigning only on change stops the loop.
            if (entry.Text != text)
                entry.Text = text;
        }
    }

    private void OnUserValueUnfocused(object sender, FocusEventArgs e)
    {
        // Text that does not parse, such as "" or ".", is left unchanged.
        if (sender is Entry entry && decimal.TryParse(entry.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            // A dotted value is clamped to 999.99 and shown with two decimals, so "5." becomes
            // "5.00". Whole numbers cap at 999999.
            if (entry.Text.Contains('.'))
            {
                if (value < 0m) value = 0m;
                if (value > 999.99m) value = 999.99m;
                entry.Text = value.ToString("0.00", CultureInfo.InvariantCulture);
            }
            else
            {
                if (value < 0m) value = 0m;
                if (value > 999999m) value = 999999m;
                entry.Text = value.ToString("0");
            }
        }
    }
}
