/*
 * Code-behind for the review screen and the value converters its bindings use. Ctrl+F moves focus
 * to the search box. Escape goes through the view model's commands, clearing the search text first
 * and resetting filters only when there is no search text. The converters turn a confidence
 * percentage into a ring dash pattern and a colour, and a blocker count into a strong or soft
 * brush. All four converters are one-way, and their ConvertBack throws.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Review;

public partial class ReviewView : UserControl
{
    public ReviewView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A key press is marked handled only when a shortcut actually acted, so an unused Escape keeps
    /// routing. With both search text and filters active, two Escape presses are needed.
    /// </summary>
    private void OnUserControlKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F for search focus
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        // Esc clears filters or search
        else if (e.Key == Key.Escape)
        {
            // When the DataContext is not a ReviewViewModel, Escape does nothing and is left
            // unhandled.
            if (DataContext is ReviewViewModel vm)
            {
                if (vm.HasSearchText)
                {
                    vm.ClearSearchCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.HasActiveFilters && vm.ResetFilterCommand.CanExecute(null))
                {
                    vm.ResetFilterCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }
}

public sealed class ConfidenceToStrokeDashArrayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only decimal, double and int values are read; null or any other type counts as 0, which
        // draws an empty ring.
        double val = 0.0;
        if (value is decimal d) val = (double)d;
        else if (value is double db) val = db;
        else if (value is int i) val = i;

        // Clamping keeps both dash lengths non-negative. For example, 75 gives filled 27.096 and
        // empty 9.032. The two always sum to the circumference, so one dash and one gap cover the
        // ring exactly.
        val = System.Math.Clamp(val, 0, 100);

        const double circumference = 36.128; // 2 * pi * 5.75
        double filled = circumference * (val / 100.0);
        double empty = circumference - filled;

        return new DoubleCollection { filled, empty };
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class ConfidenceToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush GreenBrush = new(Color.FromRgb(16, 185, 129)); // #10B981
    private static readonly SolidColorBrush BlueBrush = new(Color.FromRgb(37, 99, 235));   // #2563EB
    private static readonly SolidColorBrush RedBrush = new(Color.FromRgb(220, 38, 38));    // #DC2626

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Unrecognised types count as 0 and come out red. There is no clamp here, so values above
        // 100 stay green.
        double val = 0.0;
        if (value is decimal d) val = (double)d;
        else if (value is double db) val = db;
        else if (value is int i) val = i;

        // Thresholds: 80 and above is green, 50 up to 80 is blue, and anything below 50 is red.
        if (val >= 80) return GreenBrush;
        if (val >= 50) return BlueBrush;
        return RedBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class BlockerCountToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush RedBrush = new(Color.FromRgb(220, 38, 38)); // #DC2626
    private static readonly SolidColorBrush GreenBrush = new(Color.FromRgb(16, 185, 129)); // #10B981

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only boxed ints are counted; null, decimal and other types become 0 and give green.
        // Negative counts also give green.
        int count = value is int i ? i : 0;
        return count > 0 ? RedBrush : GreenBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class BlockerCountToSoftBgConverter : IValueConverter
{
    private static readonly SolidColorBrush SoftRed = new(Color.FromRgb(254, 242, 242)); // #FEF2F2
    private static readonly SolidColorBrush SoftGreen = new(Color.FromRgb(236, 253, 245)); // #ECFDF5

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        int count = value is int i ? i : 0;
        return count > 0 ? SoftRed : SoftGreen;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
