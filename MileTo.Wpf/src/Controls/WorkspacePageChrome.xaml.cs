/*
 * Declares the dependency properties that the page frame's markup binds to: the body content,
 * flags for the empty and loading states, and the title, description, icon, actions and message
 * those states display. Each CLR property is only a GetValue/SetValue wrapper over its registered
 * property. Values set from XAML, bindings or styles therefore go straight to the property store,
 * and the wrappers read back the same value. Both flags default to false. The title, description
 * and loading message have Spanish default texts, while Body, EmptyIcon and EmptyActions have no
 * metadata and default to null. How the two flags choose between panels is decided by the markup
 * bound to these properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Controls;

/// <summary>
/// Marco compartido para páginas de workspace.
/// Soporta: estado "sin proyecto abierto", estado de carga inicial y el
/// body estándar.
/// </summary>
public partial class WorkspacePageChrome : UserControl
{
    /// <summary>
    /// Typed as object so a page can supply any content, from an element tree to a data object with
    /// a template.
    /// </summary>
    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(object), typeof(WorkspacePageChrome));

    public static readonly DependencyProperty ShowEmptyStateProperty =
        DependencyProperty.Register(nameof(ShowEmptyState), typeof(bool), typeof(WorkspacePageChrome),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(WorkspacePageChrome),
            new PropertyMetadata(false));

    public static readonly DependencyProperty EmptyTitleProperty =
        DependencyProperty.Register(nameof(EmptyTitle), typeof(string), typeof(WorkspacePageChrome),
            new PropertyMetadata("Sin proyecto abierto"));

    public static readonly DependencyProperty EmptyDescriptionProperty =
        DependencyProperty.Register(nameof(EmptyDescription), typeof(string), typeof(WorkspacePageChrome),
            new PropertyMetadata("Abra o cree un proyecto para continuar."));

    public static readonly DependencyProperty EmptyIconProperty =
        DependencyProperty.Register(nameof(EmptyIcon), typeof(string), typeof(WorkspacePageChrome));

    /// <summary>
    /// Typed as object so the empty state can host arbitrary content such as buttons.
    /// </summary>
    public static readonly DependencyProperty EmptyActionsProperty =
        DependencyProperty.Register(nameof(EmptyActions), typeof(object), typeof(WorkspacePageChrome));

    public static readonly DependencyProperty LoadingMessageProperty =
        DependencyProperty.Register(nameof(LoadingMessage), typeof(string), typeof(WorkspacePageChrome),
            new PropertyMetadata("Cargando…"));

    /// <summary>
    /// The WPF XAML loader and bindings set dependency properties directly and skip these setters,
    /// so any extra logic added to a wrapper would not run for them.
    /// </summary>
    public object Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public bool ShowEmptyState
    {
        // The unboxing cast works because the property is registered as bool with a false default,
        // so the store never returns null for it.
        get => (bool)GetValue(ShowEmptyStateProperty);
        set => SetValue(ShowEmptyStateProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public string EmptyTitle
    {
        get => (string)GetValue(EmptyTitleProperty);
        set => SetValue(EmptyTitleProperty, value);
    }

    public string EmptyDescription
    {
        get => (string)GetValue(EmptyDescriptionProperty);
        set => SetValue(EmptyDescriptionProperty, value);
    }

    /// <summary>
    /// No default is registered, so this returns null until a page sets an icon.
    /// </summary>
    public string EmptyIcon
    {
        get => (string)GetValue(EmptyIconProperty);
        set => SetValue(EmptyIconProperty, value);
    }

    public object EmptyActions
    {
        get => GetValue(EmptyActionsProperty);
        set => SetValue(EmptyActionsProperty, value);
    }

    public string LoadingMessage
    {
        get => (string)GetValue(LoadingMessageProperty);
        set => SetValue(LoadingMessageProperty, value);
    }

    public WorkspacePageChrome()
    {
        InitializeComponent();
    }
}
