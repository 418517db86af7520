/*
 * Edits the measurement lines that belong to one takeoff row and writes their summed partial
 * amounts back into that row's quantity. LoadForRow filters the session's shared Mediciones list
 * by row id and sorts it by Orden. Adding, removing or editing a line changes both that shared
 * list and the visible Lines, then recalculates the total and marks the Cubicacion scope dirty.
 * When an owner exists, each dirty mark runs inside its reload suppression. If the session rejects
 * the applied quantity, the row's Cantidad is rolled back.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class CubicacionMedicionesVm : ViewModelBase
{
    /// <summary>
    /// Empty disposable for the using block in MarkDirtySuppressed, so the same using statement
    /// works whether or not a suppression token exists.
    /// </summary>
    private static readonly IDisposable NullDisposable = new NoopDisposable();

    private sealed class NoopDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }

    private readonly BudgetProjectSession session;
    private readonly CubicacionViewModel? owner;
    private CubicacionRowVm? currentRow;
    private MedicionLineVm? selectedLine;
    private decimal total;

    public ObservableCollection<MedicionLineVm> Lines { get; } = new();
    public MedicionLineVm? SelectedLine
    {
        get => selectedLine;
        // Refreshes QuitarCommand, so the remove action is enabled only while a line is selected.
        set { SetProperty(ref selectedLine, value); (QuitarCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
    }

    public decimal Total
    {
        get => total;
        private set => SetProperty(ref total, value);
    }

    public string TotalDisplay => Total.ToString("N3");
    public bool HasLines => Lines.Count > 0;
    public System.Windows.Input.ICommand AgregarCommand { get; }
    public System.Windows.Input.ICommand QuitarCommand { get; }

    public CubicacionMedicionesVm(BudgetProjectSession session, CubicacionViewModel? owner = null)
    {
        this.session = session;
        this.owner = owner;
        // Adding needs a loaded row, and removing needs a selected line.
        AgregarCommand = new RelayCommand(Agregar, () => currentRow != null);
        QuitarCommand = new RelayCommand(Quitar, () => selectedLine != null);
    }

    /// <summary>
    /// Passing null clears the list and leaves Total at 0, and the Agregar command then reports
    /// that it cannot run.
    /// </summary>
    public void LoadForRow(CubicacionRowVm? row)
    {
        currentRow = row;
        Lines.Clear();
        selectedLine = null;
        if (row != null)
        {
            foreach (var l in session.Mediciones
                         .Where(m => m.CubicacionRowId == row.Source.Id)
                         .OrderBy(m => m.Orden)
                         .Select(CreateVm))
                Lines.Add(l);
        }

        RecalcTotal();
        OnPropertyChanged(nameof(HasLines));
        (AgregarCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Every line VM reports Parcial edits through OnLineEdited, so typing in a line updates the
    /// total and the dirty state.
    /// </summary>
    private MedicionLineVm CreateVm(MeasurementLineRow source) =>
        new(source) { ParcialChanged = OnLineEdited };

    private void Agregar()
    {
        if (currentRow == null) return;
        // Runs before the line is built, so the owner can persist the row before the line copies
        // its Source.Id.
        owner?.EnsureRowPersisted(currentRow);
        // Orden is the current count: a row with 3 lines gets a new line with Orden 3, which sorts
        // last on the next LoadForRow. Signo starts at 1.
        var line = new MeasurementLineRow
        {
            CubicacionRowId = currentRow.Source.Id,
            ItemId = currentRow.Source.ItemId,
            Orden = Lines.Count,
            Signo = 1
        };
        session.Mediciones.Add(line);
        var vm = CreateVm(line);
        Lines.Add(vm);
        SelectedLine = vm;
        RecalcTotal();
        MarkDirtySuppressed();
        OnPropertyChanged(nameof(HasLines));
    }

    private void Quitar()
    {
        if (selectedLine == null) return;
        session.Mediciones.Remove(selectedLine.Source);
        Lines.Remove(selectedLine);
        // Selection moves to the last remaining line, or to null when the list is empty, which
        // also disables QuitarCommand.
        SelectedLine = Lines.LastOrDefault();
        RecalcTotal();
        MarkDirtySuppressed();
        OnPropertyChanged(nameof(HasLines));
    }

    private void OnLineEdited()
    {
        RecalcTotal();
        MarkDirtySuppressed();
    }

    private void MarkDirtySuppressed()
    {
        // The coalesce falls back to NullDisposable, so MarkDirty still runs when there is no
        // owner or the owner returns no token.
        using (owner?.SuppressSessionReload() ?? NullDisposable)
            session.MarkDirty(ProjectDirtyScope.Cubicacion);
    }

    private void RecalcTotal()
    {
        Total = Lines.Sum(l => l.Parcial);
        OnPropertyChanged(nameof(TotalDisplay));

        // With no lines, the row's Cantidad is left unchanged rather than set to zero, even though
        // Total becomes 0.
        if (currentRow != null && Lines.Count > 0)
        {
            // The previous quantity is kept so a rejected apply can restore it and report the
            // failure in the owner's status text.
            var previous = currentRow.Cantidad;
            currentRow.Cantidad = Total;
            if (!session.ApplyCubicacionMedicionesForPartida(currentRow.Source.ItemId))
            {
                currentRow.Cantidad = previous;
                if (owner != null)
                    owner.SaveStatusText = "La medición no se aplicó. La fila quedó como estaba.";
            }
        }
    }
}
