namespace MileTo.Wpf.Features.Preferences;

/// <summary>
/// Item del menú lateral izquierdo (Apariencia / Temas / Atajos / Actualizaciones).
/// Bindea al <c>ListBox</c> de la sección y al header del panel derecho.
/// </summary>
public sealed class PreferencesNavItemVm
{
    /// <summary>
    /// Plain immutable data with no change notification: every value is fixed at creation, and the
    /// bindings read it once.
    /// </summary>
    public PreferencesSection Section { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Hint al lado del item, p. ej. "Ctrl+," para Preferencias.</summary>
    public string ShortcutCue { get; init; } = "";
}
