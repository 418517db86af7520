/*
 * Wraps an ArtefactoSCRow so a grid can edit its name, category and quantity in place, writing
 * each accepted change straight into the wrapped row. Every setter checks an optional edit gate,
 * skips values equal to the current one, then raises a change notification and calls an optional
 * change callback, so an owner can react after the row itself has been mutated.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Fila editable de artefacto SC (Nombre, Categoría, Cantidad).
/// </summary>
public sealed class ArtefactoScRowVm : ViewModelBase
{
    private readonly Func<bool>? canEdit;
    private readonly Action? onChanged;

    internal ArtefactoSCRow Source { get; }

    public ArtefactoScRowVm(ArtefactoSCRow row, Func<bool>? canEdit = null, Action? onChanged = null)
    {
        Source = row;
        this.canEdit = canEdit;
        this.onChanged = onChanged;
    }

    /// <summary>
    /// With no canEdit delegate, editing is allowed; the delegate runs on every set, so the gate
    /// can change while the row is alive.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;

    public string Nombre
    {
        get => Source.Nombre;
        set
        {
            // A refused or unchanged value returns without notifying or calling onChanged.
            if (!AllowEdit || Source.Nombre == value)
            {
                return;
            }

            Source.Nombre = value;
            OnPropertyChanged();
            // The callback runs after the source is updated and notified, so it already sees the
            // new value.
            onChanged?.Invoke();
        }
    }

    public string Categoria
    {
        get => Source.Categoria;
        set
        {
            if (!AllowEdit || Source.Categoria == value)
            {
                return;
            }

            Source.Categoria = value;
            OnPropertyChanged();
            onChanged?.Invoke();
        }
    }

    public decimal Cantidad
    {
        get => Source.Cantidad;
        set
        {
            if (!AllowEdit || Source.Cantidad == value)
            {
                return;
            }

            Source.Cantidad = value;
            OnPropertyChanged();
            onChanged?.Invoke();
        }
    }
}
