/*
 * Keeps the shell's visible toasts in an observable list, and keeps one auto-dismiss
 * DispatcherTimer per toast in a dictionary keyed by the toast's Id. Every Show overload goes
 * through Enqueue, which hops onto the application dispatcher when one exists and calls AddToast.
 * AddToast appends the toast, dismisses the oldest ones until at most four remain, then starts a
 * timer whose tick calls Dismiss. Dismiss removes both the dictionary entry and the list item, so
 * the two stay in step. SetPaused switches a toast's timer on or off without removing anything.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Global toast notification service for the Tormetor Cost shell.
/// Manages active notifications with auto-dismiss timers stored internally,
/// preventing memory leaks from short-lived per-toast timers.
/// </summary>
public sealed class ShellNotificationService
{
    /// <summary>
    /// An entry exists only for a toast whose timer was started and that has not yet been
    /// dismissed; Dismiss removes it, and SetPaused looks it up.
    /// </summary>
    private readonly Dictionary<Guid, DispatcherTimer> timers = new();

    public static ShellNotificationService Instance { get; } = new ShellNotificationService();

    /// <summary>Wired during shell startup: performs undo without a synthetic key chord.</summary>
    public static Action? RequestUndo { get; set; }

    /// <summary>Wired like <see cref="RequestUndo"/>: re-applies the inverse of the last undo.</summary>
    public static Action? RequestRedo { get; set; }

    /// <summary>
    /// Toasts are kept in arrival order with the oldest at index 0, and the trimming loop in
    /// AddToast relies on that order. When an Application is running, changes happen on its
    /// dispatcher thread.
    /// </summary>
    public ObservableCollection<ToastMessage> Active { get; } = new();

    /// <summary>Shows an informational toast.</summary>
    public void ShowInfo(string title, string message)
        => Enqueue(title, message, ToastLevel.Info, null, null, null);

    /// <summary>
    /// A call that passes only title and message binds to the two-parameter overload above, because
    /// C# prefers the candidate that needs no omitted optional arguments. The same holds for the
    /// other Show pairs.
    /// </summary>
    public void ShowInfo(string title, string message, string? actionLabel = null, Action? action = null)
        => Enqueue(title, message, ToastLevel.Info, actionLabel, action, null);

    /// <summary>Shows a success toast.</summary>
    public void ShowSuccess(string title, string message)
        => Enqueue(title, message, ToastLevel.Success, null, null, null);

    public void ShowSuccess(string title, string message, string? actionLabel = null, Action? action = null)
        => Enqueue(title, message, ToastLevel.Success, actionLabel, action, null);

    /// <summary>Shows a warning toast.</summary>
    public void ShowWarning(string title, string message)
        => Enqueue(title, message, ToastLevel.Warning, null, null, null);

    public void ShowWarning(string title, string message, string? actionLabel = null, Action? action = null)
        => Enqueue(title, message, ToastLevel.Warning, actionLabel, action, null);

    /// <summary>Shows an error toast.</summary>
    public void ShowError(string title, string message)
        => Enqueue(title, message, ToastLevel.Error, null, null, null);

    public void ShowError(string title, string message, string? actionLabel = null, Action? action = null)
        => Enqueue(title, message, ToastLevel.Error, actionLabel, action, null);

    /// <summary>Shows a clipboard mini-notification (3 s).</summary>
    public void ShowCopied(string message = "Copiado al portapapeles.")
        => Enqueue("Portapapeles", message, ToastLevel.Success, null, null, null, 3.0);

    /// <summary>
    /// Dispatcher.Invoke is synchronous, so the toast is gone when Dismiss returns; when it is
    /// called on the dispatcher thread, as it is from AddToast and timer ticks, the work runs
    /// inline. Dismissing a toast that was already removed changes nothing, because both Remove
    /// calls just return false.
    /// </summary>
    public void Dismiss(ToastMessage toast)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // With no Application there is no dispatcher to marshal to, so the removal runs on the
            // caller's thread.
            if (timers.Remove(toast.Id, out var t)) t.Stop();
            Active.Remove(toast);
            return;
        }

        dispatcher.Invoke(() =>
        {
            if (timers.Remove(toast.Id, out var timer))
                timer.Stop();
            Active.Remove(toast);
        });
    }

    /// <summary>
    /// Toasts without a timer entry are ignored: those added with no dispatcher, and those already
    /// dismissed. Setting IsEnabled to false stops the countdown, and setting it back to true
    /// resumes the timer.
    /// </summary>
    public void SetPaused(ToastMessage toast, bool paused)
    {
        if (!timers.TryGetValue(toast.Id, out var timer))
        {
            return;
        }
        timer.IsEnabled = !paused;
    }

    /// <summary>
    /// A durationSeconds of 0 means "use the default", which AddToast picks from whether the toast
    /// has an action.
    /// </summary>
    private void Enqueue(string title, string message, ToastLevel level,
        string? actionLabel = null, Action? action = null, string? customGlyph = null, double durationSeconds = 0.0)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // Without an Application, the toast gets no timer and stays in Active until Dismiss is
            // called for it.
            AddToast(title, message, level, actionLabel, action, customGlyph, durationSeconds, startTimer: false);
            return;
        }

        dispatcher.Invoke(() => AddToast(title, message, level, actionLabel, action, customGlyph, durationSeconds, startTimer: true));
    }

    private void AddToast(string title, string message, ToastLevel level,
        string? actionLabel, Action? action, string? customGlyph, double durationSeconds, bool startTimer)
    {
        // The variable is declared before it is assigned so the dismiss lambda can capture it. The
        // null check covers a callback that runs before the assignment completes.
        ToastMessage? toast = null;

        toast = new ToastMessage(
            title,
            message,
            level,
            dismiss: () =>
            {
                if (toast is not null)
                    Dismiss(toast);
            },
            actionLabel: actionLabel,
            action: action,
            customGlyph: customGlyph);

        Active.Add(toast);

        // Keep at most 4 active toasts
        while (Active.Count > 4)
        {
            // Each pass removes index 0. Adding a fifth toast therefore makes one pass and leaves
            // the four newest, and the toast just added at the end survives.
            var oldest = Active[0];
            Dismiss(oldest);
        }

        if (!startTimer)
        {
            return;
        }

        // With no explicit duration, a toast that has an action lasts 6 s and one without lasts
        // 3.5 s; ShowCopied passes 3.0, which overrides both.
        var seconds = durationSeconds > 0
            ? durationSeconds
            : toast.HasAction ? 6.0 : 3.5;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // The timer stops itself so it cannot tick again while Dismiss removes the toast and its
        // dictionary entry.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Dismiss(toast);
        };
        timers[toast.Id] = timer;
        timer.Start();
    }
}
