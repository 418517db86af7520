using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Deshacer/rehacer del proyecto por instantáneas: cada punto guarda una copia completa de
/// <see cref="ProjectFileData"/> tomada ANTES del cambio y su descripción. Deshacer restaura esa
/// copia en la sesión y deja el estado actual en la pila de rehacer (y viceversa).
/// Una sola instancia (singleton del contenedor) la comparten el shell y todas las páginas.
/// </summary>
public sealed class WpfUndoService : INotifyPropertyChanged
{
    /// <summary>Cada punto es una copia completa del proyecto, así que la historia se acota.</summary>
    private const int MaxDepth = 50;

    private readonly LinkedList<UndoEntry> undoStack = new();
    private readonly LinkedList<UndoEntry> redoStack = new();

    /// <summary>
    /// Profundidad de la pila de deshacer en el último guardado: volver a ella deja la sesión
    /// limpia. -1 cuando ese estado ya no se puede alcanzar.
    /// </summary>
    private int savedDepth;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;

    public string? LastUndoDescription => undoStack.Last?.Value.Description;
    public string? LastRedoDescription => redoStack.Last?.Value.Description;

    /// <summary>True mientras se aplica una instantánea de deshacer/rehacer a la sesión.</summary>
    public bool IsUndoingOrRedoing { get; private set; }

    /// <summary>Registra el estado actual de la sesión como punto de deshacer (antes de editar).</summary>
    public void PushUndoPoint(BudgetProjectSession session, string description)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Los cambios que hace la propia restauración no crean puntos nuevos.
        if (IsUndoingOrRedoing)
            return;

        PushSnapshot(session.CreateSnapshot(), description);
    }

    /// <summary>Registra una instantánea ya tomada antes de la edición (p. ej. al abrir la celda).</summary>
    public void PushSnapshot(ProjectFileData snapshot, string description)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (IsUndoingOrRedoing)
            return;

        // Un punto por debajo del guardado vuelve inalcanzable el estado guardado.
        if (savedDepth > undoStack.Count)
            savedDepth = -1;

        undoStack.AddLast(new UndoEntry(snapshot, description ?? string.Empty));
        redoStack.Clear();
        if (undoStack.Count > MaxDepth)
        {
            undoStack.RemoveFirst();
            savedDepth = savedDepth > 0 ? savedDepth - 1 : -1;
        }

        RaiseAll();
    }

    public bool Undo(BudgetProjectSession session, out string action)
        => Step(session, undoStack, redoStack, out action);

    public bool Redo(BudgetProjectSession session, out string action)
        => Step(session, redoStack, undoStack, out action);

    public bool Undo(BudgetProjectSession session) => Undo(session, out _);

    public bool Redo(BudgetProjectSession session) => Redo(session, out _);

    /// <summary>Vacía la historia (proyecto nuevo, abierto o cerrado); el estado actual cuenta como guardado.</summary>
    public void Clear()
    {
        undoStack.Clear();
        redoStack.Clear();
        savedDepth = 0;
        RaiseAll();
    }

    /// <summary>Tras guardar: el estado actual pasa a ser la línea base limpia.</summary>
    public void OnSaved()
    {
        savedDepth = undoStack.Count;
    }

    private bool Step(BudgetProjectSession session, LinkedList<UndoEntry> from, LinkedList<UndoEntry> to, out string action)
    {
        ArgumentNullException.ThrowIfNull(session);
        action = string.Empty;
        if (from.Last is null || session.IsReadOnly)
            return false;

        var entry = from.Last.Value;
        from.RemoveLast();
        // El estado presente queda en la otra pila con la misma descripción, para volver a él.
        to.AddLast(new UndoEntry(session.CreateSnapshot(), entry.Description));

        IsUndoingOrRedoing = true;
        try
        {
            session.ApplySnapshot(entry.Snapshot, markDirty: undoStack.Count != savedDepth);
        }
        finally
        {
            IsUndoingOrRedoing = false;
        }

        action = entry.Description;
        RaiseAll();
        return true;
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(LastUndoDescription));
        OnPropertyChanged(nameof(LastRedoDescription));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private sealed record UndoEntry(ProjectFileData Snapshot, string Description);
}
