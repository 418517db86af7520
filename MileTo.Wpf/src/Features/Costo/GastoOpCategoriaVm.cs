/*
 * Holds one operating-expense category being edited: its items, their CLP total and the UF
 * equivalent. Each item is created with a callback into RecalcFromItems. Any item edit therefore
 * re-sums MontoClp, divides it by the UF value fixed at construction and then calls the owner's
 * onChanged. The mutators differ in whether they notify the owner (construction and AddItemSilent
 * don't) and whether they expand the row. canEdit gates the Codigo and Concepto setters and is
 * handed to each item; ToRow converts the current state back into a row.
 */
using System.Collections.ObjectModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

public sealed class GastoOpCategoriaVm : ViewModelBase
{
    private readonly Action? onChanged;
    private readonly Func<bool>? canEdit;

    public GastoOpCategoriaVm(GastoOperacionalRow row, decimal valorUf, Action? onChanged, bool expanded = false, Func<bool>? canEdit = null)
    {
        // A blank id is replaced with a fresh 32-hex-digit Guid ("N" format), so ToRow never
        // yields an empty Id.
        Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
        codigo = row.Codigo ?? "";
        concepto = row.Concepto ?? "";
        // A non-positive UF value becomes 1, avoiding division by zero; Uf then simply equals
        // MontoClp.
        this.valorUf = valorUf > 0 ? valorUf : 1m;
        this.onChanged = onChanged;
        this.canEdit = canEdit;
        isExpanded = expanded;

        foreach (var item in row.Items ?? Enumerable.Empty<GastoOperacionalItemRow>())
            Items.Add(CreateItem(item));

        // notify:false so building the view model does not fire onChanged.
        RecalcFromItems(notify: false);
    }

    /// <summary>
    /// Without a canEdit delegate the category is editable.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;

    public string Id { get; }
    public ObservableCollection<GastoOpItemVm> Items { get; } = new();
    public bool HasItems => Items.Count > 0;
    public string ItemsCountLabel => $"{Items.Count} ítems";

    private bool isExpanded;
    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (SetProperty(ref isExpanded, value))
                OnPropertyChanged(nameof(Chevron));
        }
    }
    public string Chevron => IsExpanded ? "▾" : "›";

    private string codigo;
    public string Codigo
    {
        get => codigo;
        set
        {
            // When editing is not allowed, the assignment is dropped without raising any change.
            if (!AllowEdit) return;
            if (SetProperty(ref codigo, value ?? ""))
            {
                // IsViaticosCategory reads both Codigo and Concepto, so each setter raises it.
                OnPropertyChanged(nameof(IsViaticosCategory));
                onChanged?.Invoke();
            }
        }
    }

    private string concepto;
    public string Concepto
    {
        get => concepto;
        set
        {
            if (!AllowEdit) return;
            if (SetProperty(ref concepto, value ?? ""))
            {
                OnPropertyChanged(nameof(IsViaticosCategory));
                onChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// True for code "3.3", or for a concept containing "Movilización" or "viático" in any case.
    /// </summary>
    public bool IsViaticosCategory =>
        string.Equals(Codigo, "3.3", StringComparison.OrdinalIgnoreCase) ||
        Concepto.Contains("Movilización", StringComparison.OrdinalIgnoreCase) ||
        Concepto.Contains("viático", StringComparison.OrdinalIgnoreCase);

    private decimal montoClp;
    public decimal MontoClp
    {
        get => montoClp;
        private set
        {
            if (SetProperty(ref montoClp, value))
            {
                // Also raises Uf and UfLabel, although RecalcFromItems sets Uf right after.
                OnPropertyChanged(nameof(MontoLabel));
                OnPropertyChanged(nameof(Uf));
                OnPropertyChanged(nameof(UfLabel));
            }
        }
    }

    private decimal uf;
    public decimal Uf
    {
        get => uf;
        private set
        {
            if (SetProperty(ref uf, value))
                OnPropertyChanged(nameof(UfLabel));
        }
    }

    /// <summary>
    /// Pct is set from outside; nothing in this class computes it.
    /// </summary>
    public decimal Pct
    {
        get => pct;
        set
        {
            if (SetProperty(ref pct, value))
                OnPropertyChanged(nameof(PctLabel));
        }
    }

    private decimal pct;
    private decimal valorUf = 1m;

    public string MontoLabel => CurrencyFormat.Clp(MontoClp);
    public string UfLabel => $"{Uf:N3} UF";
    public string PctLabel => $"{Pct:N1}%";

    public void ToggleExpanded() => IsExpanded = !IsExpanded;

    /// <summary>
    /// Unlike AddItemSilent, this expands the row and notifies the owner.
    /// </summary>
    public void AddBlankItem()
    {
        Items.Add(CreateItem(new GastoOperacionalItemRow
        {
            Concepto = "Nuevo ítem",
            Unidad = "un",
            Cantidad = 0m,
            PrecioUnitarioClp = 0m
        }));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ItemsCountLabel));
        IsExpanded = true;
        RecalcFromItems(notify: true);
    }

    /// <summary>
    /// Adds a zero-quantity item without expanding the row or calling onChanged.
    /// </summary>
    public void AddItemSilent(string concepto, string unidad)
    {
        Items.Add(CreateItem(new GastoOperacionalItemRow
        {
            Concepto = concepto,
            Unidad = unidad,
            Cantidad = 0m,
            PrecioUnitarioClp = 0m
        }));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ItemsCountLabel));
        RecalcFromItems(notify: false);
    }

    public void RemoveItem(GastoOpItemVm? item)
    {
        // A null item or one not in the list is ignored, with no recalculation.
        if (item is null || !Items.Remove(item)) return;
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ItemsCountLabel));
        RecalcFromItems(notify: true);
    }

    public void ReplaceItems(IEnumerable<GastoOperacionalItemRow> rows, GastoOperacionalItemRow? preserveBus = null)
    {
        Items.Clear();
        foreach (var r in rows)
            Items.Add(CreateItem(r));

        // preserveBus is appended only when no new item's concept contains "bus" or "Arriendo /
        // traslado" (case-insensitive).
        if (preserveBus is not null)
        {
            var exists = Items.Any(i =>
                i.Concepto.Contains("bus", StringComparison.OrdinalIgnoreCase) ||
                i.Concepto.Contains("Arriendo / traslado", StringComparison.OrdinalIgnoreCase));
            if (!exists)
                Items.Add(CreateItem(preserveBus));
        }

        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ItemsCountLabel));
        RecalcFromItems(notify: true);
    }

    /// <summary>
    /// Example: items totalling 1,200,000 CLP with valorUf 40,000 give Uf 30.
    /// </summary>
    public void RecalcFromItems(bool notify = true)
    {
        MontoClp = Items.Sum(i => i.Total);
        Uf = MontoClp / valorUf;

        if (notify)
            onChanged?.Invoke();
    }

    /// <summary>
    /// Each item gets NotifyItemChanged and the shared canEdit gate.
    /// </summary>
    private GastoOpItemVm CreateItem(GastoOperacionalItemRow row) =>
        new(row, NotifyItemChanged, canEdit);

    private void NotifyItemChanged() => RecalcFromItems(notify: true);

    /// <summary>
    /// Snapshot of the current state, with each item converted through its own ToRow.
    /// </summary>
    public GastoOperacionalRow ToRow() => new()
    {
        Id = Id,
        Codigo = Codigo,
        Concepto = Concepto,
        MontoClp = MontoClp,
        Uf = Uf,
        Items = Items.Select(i => i.ToRow()).ToList()
    };
}
