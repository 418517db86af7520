using System.Collections.ObjectModel;
using System.Globalization;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Side panel over the takeoff sheet (Hoja de Cubicación) of the project: it shows one sheet item
/// at a time and transfers a row Suma to the quantity of the selected resource, or a cell to the
/// sector with the same column index. The sheet is read from the session when the panel opens and
/// written back after each transfer and on close.
/// </summary>
public sealed class CubicacionTakeoffInspectorCoordinator : ViewModelBase
{
    private readonly BudgetProjectSession _session;
    private readonly CubicacionViewModel _parent;
    private bool _isInspectorOpen;
    private HojaCubicacionItemVm? _selectedItem;
    private int _targetSectorSlot = -1;

    public CubicacionTakeoffInspectorCoordinator(BudgetProjectSession session, CubicacionViewModel parent)
    {
        _session = session;
        _parent = parent;
        ToggleInspectorCommand = new RelayCommand(() => IsInspectorOpen = !IsInspectorOpen);
        CloseInspectorCommand = new RelayCommand(CloseInspector);
    }

    public bool IsInspectorOpen
    {
        get => _isInspectorOpen;
        set
        {
            if (_isInspectorOpen == value) return;
            if (!value) SaveToSession();
            _isInspectorOpen = value;
            if (value) LoadFromSession();
            OnPropertyChanged(nameof(IsInspectorOpen));
            _parent.NotifyProperty(nameof(_parent.IsTakeoffInspectorOpen));
        }
    }

    public ObservableCollection<HojaCubicacionItemVm> Items { get; } = new();

    public HojaCubicacionItemVm? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
                SelectedItemChanged?.Invoke(value!);
        }
    }

    /// <summary>Raised when another sheet item is shown, so the control rebuilds its columns.</summary>
    public event Action<HojaCubicacionItemVm>? SelectedItemChanged;

    /// <summary>
    /// Sector slot of the resource grid's current cell, or -1. The sheet column with the same index
    /// is marked as the transfer target.
    /// </summary>
    public int TargetSectorSlot
    {
        get => _targetSectorSlot;
        set
        {
            if (SetProperty(ref _targetSectorSlot, value) && _isInspectorOpen && _selectedItem is not null)
                SelectedItemChanged?.Invoke(_selectedItem);
        }
    }

    public System.Windows.Input.ICommand ToggleInspectorCommand { get; }

    public System.Windows.Input.ICommand CloseInspectorCommand { get; }

    public void CloseInspector() => IsInspectorOpen = false;

    /// <summary>
    /// Transfers a sheet row to the selected resource: with no column, the row Suma becomes the
    /// resource quantity; with a column, that cell's value becomes the sector with the same index.
    /// The row is marked as taken for that target.
    /// </summary>
    public void TransferFilaValue(HojaCubicacionFilaVm fila, int? columnIndex)
    {
        if (fila is null || fila.IsLabelRow) return;
        if (_session.IsReadOnly || !_parent.CanEdit)
        {
            _parent.SaveStatusText = "La partida no se puede editar.";
            return;
        }

        var target = _parent.SelectedRow;
        if (target is null)
        {
            _parent.SaveStatusText = "Seleccione el recurso que recibe el valor.";
            return;
        }

        decimal value;
        string targetKey;
        if (columnIndex is null)
        {
            if (string.IsNullOrWhiteSpace(fila.SumaDisplay)) return;
            value = fila.Suma;
            targetKey = "row:" + target.Source.Id + ":qty";
            _parent.UndoService.PushUndoPoint(_session, "Traer cantidad desde Hoja de Cubicación");
            _parent.EnsureRowInSession(target);
            target.Cantidad = value;
            target.Source.TotalExpression = value.ToString("0.####", CultureInfo.InvariantCulture);
            _parent.OnRowEdited(target, null);
        }
        else
        {
            var slot = columnIndex.Value;
            if (slot < 0 || slot >= fila.ValoresDisplay.Count
                || !QuantityFormulaService.TryParseNumberLiteral(fila.ValoresDisplay[slot], out value))
                return;
            targetKey = $"row:{target.Source.Id}:sec:{slot}";
            _parent.UndoService.PushUndoPoint(_session, $"Traer sector {slot + 1} desde Hoja de Cubicación");
            _parent.SetSectorExpressionDirect(target, slot, value.ToString("0.####", CultureInfo.InvariantCulture));
            _parent.RightPanel.LoadRow(target);
        }

        foreach (var item in Items)
            foreach (var other in item.Filas)
                if (other.PickedTargetKey == targetKey) { other.IsPicked = false; other.PickedTargetKey = null; }
        fila.IsPicked = true;
        fila.PickedTargetKey = targetKey;

        SaveToSession();
        _parent.MarkDirty();
        _parent.SaveStatusText = "Cambios sin guardar";
    }

    private void LoadFromSession()
    {
        Items.Clear();
        foreach (var saved in _session.HojaCubicacion.OrderBy(i => i.Orden))
            Items.Add(HojaCubicacionItemVm.FromSaved(saved));
        var previousId = _selectedItem?.Id;
        SelectedItem = Items.FirstOrDefault(i => i.Id == previousId) ?? Items.FirstOrDefault();
    }

    /// <summary>Writes the sheet back to the session when it differs from what the session holds.</summary>
    private void SaveToSession()
    {
        if (!_isInspectorOpen || _session.IsReadOnly) return;
        var items = Items.Select(vm => vm.ToSaved()).ToList();
        if (System.Text.Json.JsonSerializer.Serialize(items) == System.Text.Json.JsonSerializer.Serialize(_session.HojaCubicacion))
            return;
        _session.HojaCubicacion.Clear();
        _session.HojaCubicacion.AddRange(items);
        _session.MarkDirty("hoja_cubicacion");
        _parent.HasPendingChanges = true;
    }
}
