/*
 * Holds one row of a family replacement: a current item with its quantity and price, paired with a
 * target item and new price, plus its partida and status. Each setter raises PropertyChanged only
 * when the value actually changes. The quantity and price setters also raise it for every computed
 * subtotal and delta that reads them, so bound views refresh derived columns that store nothing
 * themselves. Partida, provider, UF and count fields are plain auto-properties and raise no
 * notifications.
 */
using System;
using System.ComponentModel;

namespace MileTo;

public sealed class FamilyItemMapping : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start selected until IsSelected is set false.
    /// </summary>
    private bool isSelected = true;

    // Source (current) fields
    private string sourceCodigo = "";
    private string sourceDescripcion = "";
    private string sourceUnidad = "";
    private string sourceCategoria = "";
    private decimal cantidadTotal;
    private decimal precioActualClp;

    // Target (new) fields
    private string targetCodigo = "";
    private string targetDescripcion = "";
    private string targetUnidad = "";
    private string targetCategoria = "";
    private decimal nuevoPrecioClp;
    private FamilyMappingStatus status;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public string RowId { get; set; } = "";
    public string PartidaId { get; set; } = "";
    public string PartidaCodigo { get; set; } = "";
    public string PartidaDescripcion { get; set; } = "";

    /// <summary>
    /// With no code, falls back to the description, or to "Presupuesto General" when both are
    /// blank. Otherwise it joins code and description and trims, so code "1.2" with an empty
    /// description yields "1.2" without a trailing space.
    /// </summary>
    public string PartidaDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PartidaCodigo))
                return string.IsNullOrWhiteSpace(PartidaDescripcion) ? "Presupuesto General" : PartidaDescripcion;
            return (PartidaCodigo + " " + PartidaDescripcion).Trim();
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set { if (isSelected != value) { isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    }

    public string SourceCodigo
    {
        get => sourceCodigo;
        set { if (sourceCodigo != value) { sourceCodigo = value; OnPropertyChanged(nameof(SourceCodigo)); } }
    }

    public string SourceDescripcion
    {
        get => sourceDescripcion;
        set { if (sourceDescripcion != value) { sourceDescripcion = value; OnPropertyChanged(nameof(SourceDescripcion)); } }
    }

    public string SourceUnidad
    {
        get => sourceUnidad;
        set { if (sourceUnidad != value) { sourceUnidad = value; OnPropertyChanged(nameof(SourceUnidad)); } }
    }

    public string SourceCategoria
    {
        get => sourceCategoria;
        set { if (sourceCategoria != value) { sourceCategoria = value; OnPropertyChanged(nameof(SourceCategoria)); } }
    }

    /// <summary>
    /// Quantity feeds both subtotals, so both and the delta pair are re-announced; DeltaUnitarioClp
    /// is not, since it reads only prices.
    /// </summary>
    public decimal CantidadTotal
    {
        get => cantidadTotal;
        set
        {
            if (cantidadTotal != value)
            {
                cantidadTotal = value;
                OnPropertyChanged(nameof(CantidadTotal));
                OnPropertyChanged(nameof(SubtotalActualClp));
                OnPropertyChanged(nameof(NuevoSubtotalClp));
                OnPropertyChanged(nameof(DeltaClp));
                OnPropertyChanged(nameof(DeltaFormatted));
            }
        }
    }

    /// <summary>
    /// Raises the current subtotal and both deltas but not NuevoSubtotalClp, which ignores the
    /// current price.
    /// </summary>
    public decimal PrecioActualClp
    {
        get => precioActualClp;
        set
        {
            if (precioActualClp != value)
            {
                precioActualClp = value;
                OnPropertyChanged(nameof(PrecioActualClp));
                OnPropertyChanged(nameof(SubtotalActualClp));
                OnPropertyChanged(nameof(DeltaClp));
                OnPropertyChanged(nameof(DeltaFormatted));
                OnPropertyChanged(nameof(DeltaUnitarioClp));
            }
        }
    }

    /// <summary>
    /// For example, quantity 2.5 at price 10000 gives 25000.
    /// </summary>
    public decimal SubtotalActualClp => CantidadTotal * PrecioActualClp;

    public string TargetCodigo
    {
        get => targetCodigo;
        set { if (targetCodigo != value) { targetCodigo = value; OnPropertyChanged(nameof(TargetCodigo)); } }
    }

    public string TargetDescripcion
    {
        get => targetDescripcion;
        set { if (targetDescripcion != value) { targetDescripcion = value; OnPropertyChanged(nameof(TargetDescripcion)); } }
    }

    public string TargetUnidad
    {
        get => targetUnidad;
        set { if (targetUnidad != value) { targetUnidad = value; OnPropertyChanged(nameof(TargetUnidad)); } }
    }

    public string TargetCategoria
    {
        get => targetCategoria;
        set { if (targetCategoria != value) { targetCategoria = value; OnPropertyChanged(nameof(TargetCategoria)); } }
    }

    public string TargetProveedor { get; set; } = "";

    /// <summary>
    /// Mirrors PrecioActualClp: re-announces the new subtotal and both deltas, but not
    /// SubtotalActualClp.
    /// </summary>
    public decimal NuevoPrecioClp
    {
        get => nuevoPrecioClp;
        set
        {
            if (nuevoPrecioClp != value)
            {
                nuevoPrecioClp = value;
                OnPropertyChanged(nameof(NuevoPrecioClp));
                OnPropertyChanged(nameof(NuevoSubtotalClp));
                OnPropertyChanged(nameof(DeltaClp));
                OnPropertyChanged(nameof(DeltaFormatted));
                OnPropertyChanged(nameof(DeltaUnitarioClp));
            }
        }
    }

    public decimal NuevoSubtotalClp => CantidadTotal * NuevoPrecioClp;

    /// <summary>
    /// True in exactly the cases where PartidaDisplay does not return its "Presupuesto General"
    /// default.
    /// </summary>
    public bool HasPartida => !string.IsNullOrWhiteSpace(PartidaCodigo) || !string.IsNullOrWhiteSpace(PartidaDescripcion);

    /// <summary>
    /// Shows the code when present; otherwise "PART" if only a description exists, or "GLOBAL" when
    /// both are blank.
    /// </summary>
    public string PartidaBadgeText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PartidaCodigo))
                return string.IsNullOrWhiteSpace(PartidaDescripcion) ? "GLOBAL" : "PART";
            return PartidaCodigo;
        }
    }

    /// <summary>
    /// A target counts only when it is non-blank and differs from the source code ignoring case, so
    /// mapping "ab1" to "AB1" is not treated as having a target.
    /// </summary>
    public bool HasTarget => !string.IsNullOrWhiteSpace(TargetCodigo) && !string.Equals(TargetCodigo, SourceCodigo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sign goes before the currency symbol and the magnitude uses N0 in the current culture,
    /// which rounds away decimals. For example, -1500.4 becomes "-$ 1,500" under an en-US culture,
    /// and exactly zero gives "$ 0".
    /// </summary>
    public string DeltaFormatted => DeltaClp > 0 ? "+$ " + DeltaClp.ToString("N0") : DeltaClp < 0 ? "-$ " + (-DeltaClp).ToString("N0") : "$ 0";

    /// <summary>
    /// Equals quantity times the price difference: quantity 3 with prices moving from 1000 to 1200
    /// gives 600.
    /// </summary>
    public decimal DeltaClp => NuevoSubtotalClp - SubtotalActualClp;

    public decimal DeltaUnitarioClp => NuevoPrecioClp - PrecioActualClp;

    public decimal TargetMatUf { get; set; }
    public decimal TargetMoClp { get; set; }
    public decimal TargetMoUf { get; set; }

    /// <summary>
    /// Also raises StatusDisplay, since its text derives only from Status.
    /// </summary>
    public FamilyMappingStatus Status
    {
        get => status;
        set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusDisplay)); } }
    }

    /// <summary>
    /// Any status other than the four named ones shows "Sin cambio".
    /// </summary>
    public string StatusDisplay => Status switch
    {
        FamilyMappingStatus.InCubicacion => "En Cubicación",
        FamilyMappingStatus.InBank => "En Banco",
        FamilyMappingStatus.Manual => "Personalizado",
        FamilyMappingStatus.NotFound => "No Encontrado",
        _ => "Sin cambio",
    };

    public int OccurrencesCount { get; set; }
    public string Origen { get; set; } = "Cubicacion";
}
