/*
 * Shows an empty-state panel. It exposes an icon geometry, icon text, a title, a description and
 * an actions slot as dependency properties, so the markup can bind to them and callers can set
 * them per use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MileTo.Wpf.Controls;

/// <summary>
/// Generic reusable control for displaying an empty state message inside panels.
/// </summary>
public partial class EmptyStateControl : UserControl
{
    /// <summary>
    /// Parsed once per type and used as the default value of IconData, so a control with no icon
    /// set still shows a shape.
    /// </summary>
    private static readonly Geometry DefaultGeometry = 
        Geometry.Parse("M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z M14 2v6h6 M16 13H8 M16 17H8 M10 9H8");

    public static readonly DependencyProperty IconDataProperty =
        DependencyProperty.Register(nameof(IconData), typeof(Geometry), typeof(EmptyStateControl), new PropertyMetadata(DefaultGeometry));

    /// <summary>
    /// IconText, Title and Description default to an empty string, so their getters return ""
    /// rather than null unless a caller sets null.
    /// </summary>
    public static readonly DependencyProperty IconTextProperty =
        DependencyProperty.Register(nameof(IconText), typeof(string), typeof(EmptyStateControl), new PropertyMetadata(""));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyStateControl), new PropertyMetadata(""));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(EmptyStateControl), new PropertyMetadata(""));

    /// <summary>
    /// Typed as object so any content can be placed in the actions area; it defaults to null,
    /// meaning no actions.
    /// </summary>
    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(EmptyStateControl), new PropertyMetadata(null));

    public Geometry? IconData
    {
        get => (Geometry?)GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public string IconText
    {
        get => (string)GetValue(IconTextProperty);
        set => SetValue(IconTextProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public EmptyStateControl()
    {
        InitializeComponent();
    }
}
