/*
 * Fills the tour card's text, callout, navigation buttons and progress dots from one step, and
 * passes its three button clicks on as events. BindStep takes a zero-based index and the step
 * count, and rebuilds the dot row on every call. The click handlers only raise PreviousRequested,
 * NextRequested or CloseRequested, so the subscriber decides what navigation does.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MileTo.Wpf.Controls.Tour;

public partial class TourCardControl : UserControl
{
    /// <summary>
    /// These fallback colours are used when the themed resources cannot be found, and the static
    /// constructor freezes them.
    /// </summary>
    private static readonly Brush DefaultActiveDotBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush DefaultInactiveDotBrush = new SolidColorBrush(Color.FromArgb(120, 51, 65, 85));

    static TourCardControl()
    {
        DefaultActiveDotBrush.Freeze();
        DefaultInactiveDotBrush.Freeze();
    }

    // Navigation events
    public event EventHandler? PreviousRequested;
    public event EventHandler? NextRequested;
    public event EventHandler? CloseRequested;

    public TourCardControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// For example, currentIndex 2 of 5 shows "Paso 3 de 5", enables Prev and labels Next
    /// "Siguiente"; at index 4 the label becomes "Finalizar", and at index 0 Prev is disabled.
    /// </summary>
    public void BindStep(TourStep step, int currentIndex, int totalCount)
    {
        TxtStepBadge.Text = $"Paso {currentIndex + 1} de {totalCount}";
        TxtCategory.Text = step.Category;
        TxtTitle.Text = step.Title;
        TxtDescription.Text = step.Description;

        // When the callout is null, empty or whitespace, the box is collapsed and its previous
        // text is left in place.
        if (string.IsNullOrWhiteSpace(step.Callout))
        {
            BdCallout.Visibility = Visibility.Collapsed;
        }
        else
        {
            BdCallout.Visibility = Visibility.Visible;
            TxtCallout.Text = step.Callout;
        }

        // Navigation buttons state
        BtnPrev.IsEnabled = currentIndex > 0;
        BtnNext.Content = currentIndex == totalCount - 1 ? "Finalizar" : "Siguiente";

        // Dots rendering and styling
        Brush activeBrush = TryFindResource("Brush.Blue") as Brush ?? DefaultActiveDotBrush;
        Brush inactiveBrush = TryFindResource("Brush.NavyBorder2") as Brush ?? DefaultInactiveDotBrush;

        // Clearing first keeps repeated BindStep calls from stacking dots; a totalCount of 0
        // leaves the row empty.
        PanelDots.Children.Clear();
        for (int i = 0; i < totalCount; i++)
        {
            bool isActive = (i == currentIndex);
            // The active dot is 14 wide and the others 6, so the current step stands out in the
            // row.
            Border dot = new Border
            {
                Width = isActive ? 14 : 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 4, 0),
                Background = isActive ? activeBrush : inactiveBrush
            };
            PanelDots.Children.Add(dot);
        }
    }

    private void OnPrevClicked(object sender, RoutedEventArgs e)
    {
        PreviousRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnNextClicked(object sender, RoutedEventArgs e)
    {
        NextRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
