/*
 * Holds one editable keyboard-shortcut row for the preferences screen: an action's identity, scope
 * and default gesture, plus the gesture now in effect. Setting EffectiveGesture also raises change
 * notices for the display text, the customized flag and the status badge, which are all computed
 * from it, so bindings refresh together. IsCapturing toggles a hint shown while a new combination
 * is awaited, and ResetToDefault restores the default only on configurable rows.
 */
using MileTo.Wpf.Infrastructure;
using System.Windows.Input;
using WpfKey = System.Windows.Input.Key;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace MileTo.Wpf.Features.Preferences;

/// <summary>
/// Fila editable de preferencias de atajos.
/// </summary>
public sealed class KeyboardShortcutPreferenceRowVm : ViewModelBase
{
    /// <summary>
    /// This shorter constructor puts the row in the fixed "cubicacion" scope and always marks it
    /// configurable.
    /// </summary>
    public KeyboardShortcutPreferenceRowVm(
        string actionId,
        string label,
        string description,
        string defaultGesture)
        : this(
            actionId,
            "cubicacion",
            "Cubicación",
            "📐",
            label,
            description,
            defaultGesture,
            isConfigurable: true)
    {
    }

    private string effectiveGesture = "";

    private string captureHint = "";

    public KeyboardShortcutPreferenceRowVm(
        string actionId,
        string scope,
        string scopeLabel,
        string scopeIcon,
        string label,
        string description,
        string defaultGesture,
        bool isConfigurable = true)
    {
        ActionId = actionId;
        Scope = scope;
        ScopeLabel = scopeLabel;
        ScopeIcon = scopeIcon;
        Label = label;
        Description = description ?? "";
        DefaultGesture = defaultGesture;
        // Starting from the default makes a new row report "Por defecto" rather than customized.
        effectiveGesture = defaultGesture;
        IsConfigurable = isConfigurable;
    }

    public string ActionId { get; }
    public string Scope { get; }
    public string ScopeLabel { get; }
    public string ScopeIcon { get; }
    public string Label { get; }
    public string Description { get; }
    public string DefaultGesture { get; }

    /// <summary>
    /// Atajos nativos (p. ej. Ctrl+C en tablas) solo se visualizan; no se capturan.
    /// </summary>
    public bool IsConfigurable { get; }

    public string EffectiveGesture
    {
        get => effectiveGesture;
        set
        {
            // SetProperty returns true only on an actual change, so the extra notices fire only
            // then; the three dependent properties have no setters and would otherwise stay stale
            // in the view.
            if (SetProperty(ref effectiveGesture, value))
            {
                OnPropertyChanged(nameof(IsCustomized));
                OnPropertyChanged(nameof(GestureDisplay));
                OnPropertyChanged(nameof(StatusBadge));
            }
        }
    }

    /// <summary>
    /// When parsing fails, the raw gesture string is shown unchanged.
    /// </summary>
    public string GestureDisplay =>
        KeyboardShortcutGesture.TryParse(EffectiveGesture, out var parsed) && parsed is not null
            ? parsed.ToDisplayString()
            : EffectiveGesture;

    /// <summary>
    /// The comparison ignores case, so "ctrl+s" against a default of "Ctrl+S" counts as not
    /// customized.
    /// </summary>
    public bool IsCustomized =>
        IsConfigurable && !string.Equals(EffectiveGesture, DefaultGesture, StringComparison.OrdinalIgnoreCase);

    public string StatusBadge => !IsConfigurable
        ? "Nativo"
        : IsCustomized
            ? "Personalizado"
            : "Por defecto";

    private bool isCapturing;

    public bool IsCapturing
    {
        get => isCapturing;
        set
        {
            // Ending capture clears the hint.
            if (SetProperty(ref isCapturing, value))
                CaptureHint = value ? "Presione la combinación deseada… (Esc cancela)" : "";
        }
    }

    public string CaptureHint
    {
        get => captureHint;
        private set => SetProperty(ref captureHint, value);
    }

    public void ResetToDefault()
    {
        // Native rows keep their gesture.
        if (IsConfigurable)
            EffectiveGesture = DefaultGesture;
    }
}
