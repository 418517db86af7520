/*
 * Displays a rich tooltip panel whose title, description, example diagram, command text and help
 * hint all come from dependency properties that XAML can bind or style. Its only behavior is the
 * help link, which hands a topic id and the hosting window to the shell's help coordinator.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Controls;

public partial class CadScreenTipControl : UserControl
{
    public CadScreenTipControl()
    {
        InitializeComponent();
    }

    public string TopicId
    {
        get => (string)GetValue(TopicIdProperty);
        set => SetValue(TopicIdProperty, value);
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

    public string ExampleTitle
    {
        get => (string)GetValue(ExampleTitleProperty);
        set => SetValue(ExampleTitleProperty, value);
    }

    public object? Diagram
    {
        get => GetValue(DiagramProperty);
        set => SetValue(DiagramProperty, value);
    }

    public string CommandText
    {
        get => (string)GetValue(CommandTextProperty);
        set => SetValue(CommandTextProperty, value);
    }

    public string HelpText
    {
        get => (string)GetValue(HelpTextProperty);
        set => SetValue(HelpTextProperty, value);
    }

    private void OnHelpLinkClick(object sender, RoutedEventArgs e)
    {
        // A null, empty or whitespace TopicId falls back to the "search" topic. Window.GetWindow
        // returns null when the control is not inside a window.
        ShellHelpCoordinator.OpenTopic(string.IsNullOrWhiteSpace(TopicId) ? "search" : TopicId, Window.GetWindow(this));
    }

    /// <summary>
    /// Text properties default to an empty string, so the string getters return empty rather than
    /// null unless null is set explicitly.
    /// </summary>
    public static readonly DependencyProperty TopicIdProperty = DependencyProperty.Register(nameof(TopicId), typeof(string), typeof(CadScreenTipControl), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(CadScreenTipControl), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(CadScreenTipControl), new PropertyMetadata(string.Empty));
    /// <summary>
    /// A caller who does not override these two properties gets the preset heading text and the
    /// preset help hint.
    /// </summary>
    public static readonly DependencyProperty ExampleTitleProperty = DependencyProperty.Register(nameof(ExampleTitle), typeof(string), typeof(CadScreenTipControl), new PropertyMetadata("EJEMPLO:"));
    /// <summary>
    /// Diagram is typed as object, so it can hold any content, and it defaults to null, meaning no
    /// diagram.
    /// </summary>
    public static readonly DependencyProperty DiagramProperty = DependencyProperty.Register(nameof(Diagram), typeof(object), typeof(CadScreenTipControl), new PropertyMetadata(null));
    public static readonly DependencyProperty CommandTextProperty = DependencyProperty.Register(nameof(CommandText), typeof(string), typeof(CadScreenTipControl), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty HelpTextProperty = DependencyProperty.Register(nameof(HelpText), typeof(string), typeof(CadScreenTipControl), new PropertyMetadata("Presione F1 para más ayuda"));
}
