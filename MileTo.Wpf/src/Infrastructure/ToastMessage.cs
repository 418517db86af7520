/*
 * Holds one toast notification with read-only properties. The constructor assigns a new Id and a
 * UTC creation time. Dismiss runs the delegate supplied by the creator, so the toast can remove
 * itself without a reference to its owner.
 */
namespace MileTo.Wpf.Infrastructure;

public sealed class ToastMessage
{
    private readonly Action dismiss;

    public ToastMessage(
        string title,
        string message,
        ToastLevel level,
        Action dismiss,
        string? actionLabel = null,
        Action? action = null,
        string? customGlyph = null)
    {
        Id = Guid.NewGuid();
        Title = title;
        Message = message;
        Level = level;
        CreatedAt = DateTime.UtcNow;
        this.dismiss = dismiss;
        ActionLabel = actionLabel;
        Action = action;
        CustomGlyph = customGlyph;
    }

    public Guid Id { get; }

    public string Title { get; }

    public string Message { get; }

    public ToastLevel Level { get; }

    public DateTime CreatedAt { get; }

    public string? ActionLabel { get; }

    public Action? Action { get; }

    /// <summary>
    /// An action button needs both a non-blank label and a delegate; either one alone gives false.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionLabel) && Action is not null;

    /// <summary>
    /// Glifo opcional que sustituye al del nivel (ej. ↩ para deshacer, ↪ para rehacer).
    /// </summary>
    public string? CustomGlyph { get; }

    public bool HasCustomGlyph => !string.IsNullOrWhiteSpace(CustomGlyph);

    /// <summary>
    /// An exact match on the glyph string is the only marker of undo and redo toasts.
    /// </summary>
    public bool IsUndo => CustomGlyph == "↩";

    public bool IsRedo => CustomGlyph == "↪";

    /// <summary>
    /// ?? replaces only null, so a blank CustomGlyph is returned as is, even though HasCustomGlyph
    /// is false for it.
    /// </summary>
    public string IconGlyph => CustomGlyph ?? Level switch
    {
        ToastLevel.Success => "✓",
        ToastLevel.Warning => "!",
        ToastLevel.Error => "×",
        _ => "i"
    };

    public void Dismiss() => dismiss();
}
