using System.Collections.ObjectModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Epp;

/// <summary>
/// Sección del EPP con sus ítems. El subtotal se recalcula sólo (no se guarda).
/// </summary>
public sealed class EppSeccionVm : ViewModelBase
{
    private readonly Action? onChanged;

    public EppSeccionVm(EppSeccionRow row, Action? onChanged)
    {
        Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
        Titulo = row.Titulo ?? "";
        Badge = row.Badge ?? "";
        this.onChanged = onChanged;
        foreach (var item in row.Items ?? Enumerable.Empty<EppItemRow>())
            Items.Add(new EppItemVm(item, NotifyChanged));
    }

    public string Id { get; }

    public string Titulo { get; }

    public string Badge { get; }

    public ObservableCollection<EppItemVm> Items { get; } = new();

    /// <summary>Subtotal de la sección: suma de los totales de cada ítem.</summary>
    public decimal Subtotal => Items.Sum(i => i.Total);

    public string SubtotalLabel => $"$ {Subtotal:N0}";

    public bool HasItems => Items.Count > 0;

    /// <summary>Agrega un ítem nuevo a la sección.</summary>
    public void AddItem(string concepto, decimal cant, decimal precio)
    {
        Items.Add(new EppItemVm(
            new EppItemRow { Concepto = concepto, Cantidad = cant, PrecioUnitarioClp = precio },
            NotifyChanged));
        // Items.Add alone does not raise Subtotal or HasItems, so this call refreshes them and
        // notifies the root.
        NotifyChanged();
    }

    /// <summary>Quita un ítem de la sección por su referencia.</summary>
    public void RemoveItem(EppItemVm? item)
    {
        // A null item is ignored without notifying; removing an item not in the list still
        // notifies.
        if (item == null) return;
        Items.Remove(item);
        NotifyChanged();
    }

    public void RefreshLabels()
    {
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalLabel));
        OnPropertyChanged(nameof(HasItems));
    }

    public void NotifyChanged()
    {
        RefreshLabels();
        onChanged?.Invoke();
    }

    public EppSeccionRow ToRow() => new()
    {
        Id = Id,
        Titulo = Titulo,
        Badge = Badge,
        Items = Items.Select(i => i.ToRow()).ToList(),
    };
}
