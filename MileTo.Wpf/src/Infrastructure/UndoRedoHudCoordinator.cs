/*
 * Bindable state for a short-lived undo/redo banner. NotifyUndo and NotifyRedo set its texts,
 * store an optional revert callback, show it, and start a 4.5 s timer that hides it. Pausing stops
 * the timer, and resuming restarts it at 2.5 s. RevertCommand is enabled only while a callback is
 * stored, and running it hides the banner before invoking the callback. The public entry points
 * re-invoke themselves on the application dispatcher when called from another thread, so property
 * changes are raised there.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Small transient HUD for immediate Undo/Redo feedback, shared through <see cref="Instance"/>.
/// </summary>
public sealed class UndoRedoHudCoordinator : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// DispatcherTimer ticks on the dispatcher of the thread that constructed the coordinator.
    /// </summary>
    private readonly DispatcherTimer timer;
    private bool isVisible;
    private string title = "";
    private string description = "";
    private string glyph = "↩";
    private string actionLabel = "Rehacer";
    private string actionToolTip = "Rehacer la acción (Ctrl+Y)";
    private bool isUndo = true;
    /// <summary>
    /// This is cleared on every Dismiss, so a callback cannot run after its banner is gone.
    /// </summary>
    private Action? revertAction;

    public static UndoRedoHudCoordinator Instance { get; } = new();

    public UndoRedoHudCoordinator()
    {
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
        timer.Tick += (_, _) => Dismiss();
        // CanExecute reads revertAction. ShowHud and Dismiss call RaiseCanExecuteChanged after
        // changing it.
        RevertCommand = new RelayCommand(ExecuteRevert, () => revertAction is not null);
        DismissCommand = new RelayCommand(Dismiss);
    }

    public bool IsVisible { get => isVisible; private set => SetProperty(ref isVisible, value); }
    public string Title { get => title; private set => SetProperty(ref title, value); }
    public string Description { get => description; private set => SetProperty(ref description, value); }
    public string Glyph { get => glyph; private set => SetProperty(ref glyph, value); }
    public string ActionLabel { get => actionLabel; private set => SetProperty(ref actionLabel, value); }
    public string ActionToolTip { get => actionToolTip; private set => SetProperty(ref actionToolTip, value); }

    /// <summary>
    /// After an undo the hint shows the redo chord, and after a redo the undo chord. Because this
    /// value is computed, the IsUndo setter raises its change.
    /// </summary>
    public string ActionHint => isUndo ? "Ctrl+Y" : "Ctrl+Z";

    /// <summary>True when the last event was an undo (from <see cref="NotifyUndo"/>); false after redo (<see cref="NotifyRedo"/>).</summary>
    public bool IsUndo { get => isUndo; private set { if (SetProperty(ref isUndo, value)) OnPropertyChanged(nameof(ActionHint)); } }

    public ICommand RevertCommand { get; }
    public ICommand DismissCommand { get; }

    /// <summary>Call after the model + runtime already applied undo. <paramref name="onRevert"/> re-applies if user taps "Redo".</summary>
    public void NotifyUndo(string actionDescription, Action? onRevert = null)
        => ShowHud(
            isUndoAction: true,
            titleText: "Deshecho",
            glyphText: "↩",
            descText: actionDescription,
            actionText: "Rehacer",
            tooltipText: "Rehacer la acción (Ctrl+Y)",
            onRevert);

    /// <summary>Call after the model + runtime already applied redo. <paramref name="onRevert"/> undoes again.</summary>
    public void NotifyRedo(string actionDescription, Action? onRevert = null)
        => ShowHud(
            isUndoAction: false,
            titleText: "Rehecho",
            glyphText: "↪",
            descText: actionDescription,
            actionText: "Deshacer",
            tooltipText: "Deshacer la acción (Ctrl+Z)",
            onRevert);

    /// <summary>
    /// Ignored while hidden, so resuming cannot restart a timer for a banner that is already gone.
    /// The shorter interval lasts until the next ShowHud sets it back to 4.5 s.
    /// </summary>
    public void SetPaused(bool paused)
    {
        if (!IsVisible)
        {
            return;
        }

        if (paused)
        {
            timer.Stop();
            return;
        }

        // Resume with a shorter dismiss delay.
        timer.Interval = TimeSpan.FromSeconds(2.5);
        timer.Start();
    }

    public void Dismiss()
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // This is false only when a dispatcher exists and the caller is on a different thread;
        // with no Application, the method runs directly.
        if (d?.CheckAccess() is false)
        {
            d.Invoke(Dismiss);
            return;
        }
        timer.Stop();
        revertAction = null;
        IsVisible = false;
        if (RevertCommand is RelayCommand r)
        {
            r.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// A new notification replaces the current one and restarts the full 4.5 s countdown. A blank
    /// description is shown as "Edición", and other descriptions are trimmed, so "  Borrar fila "
    /// becomes "Borrar fila".
    /// </summary>
    private void ShowHud(
        bool isUndoAction,
        string titleText,
        string glyphText,
        string descText,
        string actionText,
        string tooltipText,
        Action? onRevert)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d?.CheckAccess() is false)
        {
            d.Invoke(() => ShowHud(isUndoAction, titleText, glyphText, descText, actionText, tooltipText, onRevert));
            return;
        }

        timer.Stop();
        IsUndo = isUndoAction;
        Title = titleText;
        Glyph = glyphText;
        Description = string.IsNullOrWhiteSpace(descText) ? "Edición" : descText.Trim();
        ActionLabel = actionText;
        ActionToolTip = tooltipText;
        revertAction = onRevert;
        IsVisible = true;
        if (RevertCommand is RelayCommand r2)
        {
            r2.RaiseCanExecuteChanged();
        }

        timer.Interval = TimeSpan.FromSeconds(4.5);
        timer.Start();
    }

    /// <summary>
    /// The callback is captured before Dismiss clears it. Dismissing first means that if the
    /// callback shows a new banner, for example through NotifyRedo, that banner is not hidden
    /// afterward.
    /// </summary>
    private void ExecuteRevert()
    {
        var ra = revertAction;
        Dismiss();
        ra?.Invoke();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Returns whether the value changed, which lets the IsUndo setter raise the ActionHint change
    /// only on a real change.
    /// </summary>
    private bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        return true;
    }

}
