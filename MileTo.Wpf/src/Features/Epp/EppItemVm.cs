/*
 * Wraps one stored EPP item row as an editable view-model. The constructor copies the row's
 * fields, and the setters clamp quantity and unit price to zero or more. Each accepted change
 * raises the dependent label and total notifications, then invokes the owner's callback. ToRow
 * copies the current values into a new row.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Epp;

/// <summary>
/// Subtotal de cada ítem = cantidad × precio unitario, redondeado a peso (CLP).
/// Reporta cada edición al ViewModel raíz para mantener fresco el total del EPP.
/// </summary>
public sealed class EppItemVm : ViewModelBase
{
    private readonly Action? onChanged;
    private string concepto;
    private decimal cantidad;
    private decimal precioUnitario;

    public EppItemVm(EppItemRow row, Action? onChanged)
    {
        // A blank Id gets a new 32-character hex GUID, so rows added without one still get an
        // identity.
        Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
        concepto = row.Concepto ?? "";
        cantidad = row.Cantidad;
        precioUnitario = row.PrecioUnitarioClp;
        this.onChanged = onChanged;
    }

    public string Id { get; }

    public string Concepto
    {
        get => concepto;
        // A name change leaves the total unchanged, so only the owner callback fires.
        set { if (SetProperty(ref concepto, value ?? "")) onChanged?.Invoke(); }
    }

    public decimal Cantidad
    {
        get => cantidad;
        set
        {
            // A negative value is stored as 0; if that equals the current value, SetProperty
            // returns false and nothing is raised.
            if (SetProperty(ref cantidad, Math.Max(0m, value)))
            {
                OnPropertyChanged(nameof(CantidadLabel));
                // Total is raised here because it is derived; for example, 2.5 × 1999 = 4997.5
                // rounds to even, giving 4998.
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalLabel));
                // The callback runs after the notifications, so an owner that sums Total reads the
                // updated value.
                onChanged?.Invoke();
            }
        }
    }

    public decimal PrecioUnitario
    {
        get => precioUnitario;
        set
        {
            if (SetProperty(ref precioUnitario, Math.Max(0m, value)))
            {
                OnPropertyChanged(nameof(PrecioLabel));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalLabel));
                onChanged?.Invoke();
            }
        }
    }

    /// <summary>Total del ítem redondeado al peso (CLP no admite decimales).</summary>
    public decimal Total => Math.Round(Cantidad * PrecioUnitario);

    public string CantidadLabel => $"{Cantidad:N2}";
    public string PrecioLabel => $"$ {PrecioUnitario:N0}";
    public string TotalLabel => $"$ {Total:N0}";

    public EppItemRow ToRow() => new()
    {
        Id = Id,
        Concepto = Concepto,
        Cantidad = Cantidad,
        PrecioUnitarioClp = PrecioUnitario,
    };
}
