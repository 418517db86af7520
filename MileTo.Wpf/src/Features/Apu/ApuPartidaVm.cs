/*
 * Presents one budget item row in the APU list with a status badge. The item's identity fields are
 * copied once from the ItemizadoRow, with null text becoming "". The APU-dependent state (whether
 * an APU exists, its status text and unit price) is set by ApplyApu at construction and replaced
 * by Refresh. The badge and colour properties are computed from EsTitulo, TieneApu and Estado, so
 * Refresh raises their change notifications by hand.
 */
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Apu;

public sealed class ApuPartidaVm : ViewModelBase
{
    public ApuPartidaVm(ItemizadoRow row, ApuRow? apu)
    {
        ItemId         = row.Id ?? "";
        CodigoItem     = row.Item ?? "";
        Descripcion    = row.Descripcion ?? "";
        Unidad         = row.Unidad ?? "";
        Cantidad       = row.Cantidad;
        EsTitulo       = row.EsTitulo;

        ApplyApu(apu);
    }

    public string   ItemId        { get; }
    public string   CodigoItem    { get; }
    public string   Descripcion   { get; }
    public string   Unidad        { get; }
    public decimal  Cantidad      { get; }
    public bool     EsTitulo      { get; }

    private bool   tieneApu;
    /// <summary>
    /// Starts as "Sin APU" and is overwritten by ApplyApu in the constructor either way.
    /// </summary>
    private string estado = "Sin APU";
    private decimal precioUnitUf;

    public bool TieneApu
    {
        get => tieneApu;
        private set => SetProperty(ref tieneApu, value);
    }
    public string Estado
    {
        get => estado;
        private set => SetProperty(ref estado, value);
    }
    public decimal PrecioUnitUf
    {
        get => precioUnitUf;
        private set => SetProperty(ref precioUnitUf, value);
    }

    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(CodigoItem)
            ? Descripcion
            : $"{CodigoItem}  {Descripcion}";

    // Display combined cantidad + unit, sin decimales cuando la cantidad es entera
    public string CantidadUnidadDisplay
    {
        get
        {
            if (EsTitulo) return string.Empty;
            // Zero and negative quantities both show as "0" plus the unit, or as nothing when
            // there is no unit.
            if (!(Cantidad > 0m)) return string.IsNullOrWhiteSpace(Unidad) ? string.Empty : $"0 {Unidad}";
            
            // Whole quantities drop decimals and others keep two: 12 shows as "12" and 12.5 as
            // "12.50".
            var qtyStr = (Cantidad % 1m) == 0m ? Cantidad.ToString("N0") : Cantidad.ToString("N2");
            return $"{qtyStr} {Unidad}".Trim();
        }
    }

    // Pill badge content (hide entirely for titles)
    public string BadgeText => EsTitulo ? string.Empty : (!TieneApu ? "Sin APU" : Estado == "OK" ? "✓ OK" : Estado);

    /// <summary>
    /// Grey for no APU, green for OK and amber for any other status. Titles get a transparent
    /// background and text.
    /// </summary>
    public string BadgeBackground => EsTitulo ? "Transparent" : (!TieneApu ? "#F1F3F4" : Estado == "OK" ? "#E6F4EA" : "#FEF7E0");

    public string BadgeForeground => EsTitulo ? "Transparent" : (!TieneApu ? "#5F6368" : Estado == "OK" ? "#137333" : "#B06000");

    // Status color
    public string EstadoColor => Estado switch
    {
        "OK"                  => "#1E7A4B",
        "Falta precio"        => "#B23434",
        "Revisar rendimiento" => "#9A6A10",
        _                    => "#5C6A7C",
    };

    private bool isSelected;
    /// <summary>
    /// Has a public setter, unlike the APU state, so selection can be set from outside the view
    /// model.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    /// <summary>
    /// Call this after the row's APU is created, edited or removed. ApplyApu updates the three
    /// backing properties through their setters, and the computed properties are notified here
    /// because they have no setters of their own.
    /// </summary>
    public void Refresh(ApuRow? apu)
    {
        ApplyApu(apu);
        OnPropertyChanged(nameof(EstadoColor));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(BadgeBackground));
        OnPropertyChanged(nameof(BadgeForeground));
        OnPropertyChanged(nameof(CantidadUnidadDisplay));
    }

    private void ApplyApu(ApuRow? apu)
    {
        if (apu is not null)
        {
            TieneApu      = true;
            // The status text comes from ApuFromCubicacionService. EstadoColor and the badge only
            // give special colours to "OK", "Falta precio" and "Revisar rendimiento".
            Estado        = ApuFromCubicacionService.GetProfessionalStatus(apu);
            PrecioUnitUf  = apu.PrecioUnitUf;
        }
        else
        {
            TieneApu      = false;
            Estado        = "Sin APU";
            PrecioUnitUf  = 0m;
        }
    }
}
