/*
 * Holds one line item of a payment statement and keeps two views of this month's progress in step:
 * a percentage (AvanceMes) and a quantity (CantidadMes). Writing either one clamps it to what
 * earlier progress leaves open and rewrites the other. A real change to the percentage is reported
 * to the parent through OnAvanceMesChanged. The accumulated percent and the month amount come back
 * in through UpdateComputed, which recomputes the balances and raises the label notifications.
 * Money labels are formatted by the parent.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>Fila de partida del estado de pago: solo el avance del mes es editable.</summary>
public sealed class EstadoPagoPartidaVm : ViewModelBase
{
    private readonly EstadosPagoViewModel parent;
    private readonly decimal avanceAnterior;
    private decimal avanceMes;
    private decimal montoMes;
    private decimal acumPct;
    private decimal cantidadMes;
    private decimal cantidadAcum;
    private decimal saldoCantidad;
    private decimal saldoMonto;
    /// <summary>
    /// Re-entrancy guard between the CantidadMes and AvanceMes setters, which write to each other.
    /// </summary>
    private bool updatingQuantity;

    public EstadoPagoPartidaVm(EstadosPagoViewModel parent, EstadoPagoPartidaInput partida,
        decimal avanceAnterior, decimal avanceMes, decimal montoMes, decimal acumPct, bool isEditable)
    {
        this.parent = parent;
        ItemId = partida.Id;
        Item = partida.Item;
        Descripcion = partida.Descripcion;
        Monto = partida.Monto;
        // A blank unit falls back to "GL", and a quantity of zero or less falls back to 1, so
        // later divisions by Cantidad have a nonzero divisor.
        Unidad = string.IsNullOrWhiteSpace(partida.Unidad) ? "GL" : partida.Unidad;
        Cantidad = partida.Cantidad > 0 ? partida.Cantidad : 1;
        // Fallback unit price is the total over the quantity: Monto 120 with no quantity gives
        // Cantidad 1 and PrecioUnitario 120.
        PrecioUnitario = partida.PrecioUnitario > 0
            ? partida.PrecioUnitario
            : Cantidad > 0 ? Monto / Cantidad : Monto;
        this.avanceAnterior = avanceAnterior;
        this.avanceMes = avanceMes;
        this.montoMes = montoMes;
        this.acumPct = acumPct;
        IsEditable = isEditable;

        // Quantity is the percentage applied to Cantidad, rounded to 2 decimals: Cantidad 40 and
        // avanceMes 25 give 10.00.
        cantidadMes = Math.Round(Cantidad * (avanceMes / 100m), 2);
        cantidadAcum = Math.Round(Cantidad * (acumPct / 100m), 2);
        saldoCantidad = Math.Max(0m, Cantidad - cantidadAcum);
        // Floored at zero so progress above 100% yields no negative balance: Monto 1000 and
        // acumPct 30 give 700.
        saldoMonto = Math.Max(0m, Monto - Monto * acumPct / 100m);
    }

    public string ItemId { get; }
    public string Item { get; }
    public string Descripcion { get; }
    public decimal Monto { get; }
    public string Unidad { get; }
    public decimal Cantidad { get; }
    public decimal PrecioUnitario { get; }
    public decimal AvanceAnterior => avanceAnterior;
    public decimal CantidadAnterior => Math.Round(Cantidad * (avanceAnterior / 100m), 2);
    public bool IsEditable { get; }
    public bool IsDisposed { get; internal set; }

    public string MontoLabel => parent.FormatMoney(Monto);
    public string MontoMesLabel => parent.FormatMoney(montoMes);
    public string PrecioUnitarioLabel => parent.FormatMoney(PrecioUnitario);
    public string CantidadLabel => $"{Cantidad:N2} {Unidad}";
    public string CantidadAnteriorLabel => $"{CantidadAnterior:N2}";
    public string CantidadAcumLabel => $"{CantidadAcum:N2}";
    public string SaldoCantidadLabel => $"{SaldoCantidad:N2}";
    public string SaldoMontoLabel => parent.FormatMoney(SaldoMonto);

    public decimal CantidadMes
    {
        get => cantidadMes;
        set
        {
            // Ignored after disposal, and while AvanceMes is writing the quantity back.
            if (IsDisposed || updatingQuantity) return;
            updatingQuantity = true;
            try
            {
                var normalized = value;
                if (normalized < 0m) normalized = 0m;
                // Caps the entry at the quantity not yet covered by earlier progress: Cantidad 40
                // and avanceAnterior 75 give CantidadAnterior 30, so an entry of 15 becomes 10.
                var restanteCantidad = Cantidad - CantidadAnterior;
                if (restanteCantidad < 0m) restanteCantidad = 0m;
                if (normalized > restanteCantidad) normalized = restanteCantidad;
                SetProperty(ref cantidadMes, normalized);
                var avance = Cantidad > 0m ? normalized / Cantidad * 100m : 0m;
                // The guard is still set here, so AvanceMes keeps the exact quantity instead of
                // re-deriving it: 10 of 40 gives 25.0000.
                AvanceMes = Math.Round(avance, 4);
            }
            finally
            {
                updatingQuantity = false;
            }
        }
    }

    public decimal AvanceMes
    {
        get => avanceMes;
        set
        {
            if (IsDisposed) return;
            var normalized = value;
            if (normalized < 0) normalized = 0;
            // The month can add at most what earlier progress leaves: avanceAnterior 75 caps the
            // month at 25.
            var restante = 100m - avanceAnterior;
            if (restante < 0m) restante = 0m;
            if (normalized > restante) normalized = restante;
            var changed = SetProperty(ref avanceMes, normalized);
            // When the value was clamped, the change is raised again so a bound editor showing the
            // raw entry refreshes to the stored value.
            if (normalized != value)
                OnPropertyChanged(nameof(AvanceMes));
            if (!updatingQuantity)
            {
                updatingQuantity = true;
                try
                {
                    // Writes the field directly and raises the change itself, which skips the
                    // CantidadMes setter and its clamping.
                    cantidadMes = Math.Round(Cantidad * (normalized / 100m), 2);
                    OnPropertyChanged(nameof(CantidadMes));
                }
                finally
                {
                    updatingQuantity = false;
                }
            }
            // The parent hears only about stored values that actually changed.
            if (changed)
                parent.OnAvanceMesChanged(this);
        }
    }

    public decimal MontoMes
    {
        get => montoMes;
        private set => SetProperty(ref montoMes, value);
    }

    public decimal AcumPct
    {
        get => acumPct;
        private set => SetProperty(ref acumPct, value);
    }

    public decimal CantidadAcum
    {
        get => cantidadAcum;
        private set => SetProperty(ref cantidadAcum, value);
    }

    public decimal SaldoCantidad
    {
        get => saldoCantidad;
        private set => SetProperty(ref saldoCantidad, value);
    }

    public decimal SaldoMonto
    {
        get => saldoMonto;
        private set => SetProperty(ref saldoMonto, value);
    }

    public double AcumFillPct => (double)acumPct;

    /// <summary>
    /// CantidadAcum must be set before SaldoCantidad reads it. The label properties are computed
    /// and raise no notifications of their own, so they are raised by hand here.
    /// </summary>
    internal void UpdateComputed(decimal acum, decimal montoMesValor)
    {
        AcumPct = acum;
        MontoMes = montoMesValor;
        CantidadAcum = Math.Round(Cantidad * (acum / 100m), 2);
        SaldoCantidad = Math.Max(0m, Cantidad - CantidadAcum);
        SaldoMonto = Math.Max(0m, Monto - Monto * acum / 100m);
        OnPropertyChanged(nameof(AcumFillPct));
        OnPropertyChanged(nameof(MontoMesLabel));
        OnPropertyChanged(nameof(CantidadAcumLabel));
        OnPropertyChanged(nameof(SaldoCantidadLabel));
        OnPropertyChanged(nameof(SaldoMontoLabel));
    }
}
