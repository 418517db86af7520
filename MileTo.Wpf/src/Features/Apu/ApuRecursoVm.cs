/*
 * Wraps one ApuRecursoRow for data binding, reading and writing every value straight through to
 * the row rather than keeping copies. Each setter first asks the optional edit-permission callback
 * and silently drops the value when editing is not allowed. Cost figures such as CostoBaseUf,
 * MermaUf and CostoUnitUf are read from the row, so this class computes none of them. When one of
 * the five numeric inputs changes, RefreshCalculated raises notifications for every cost figure,
 * flag and tooltip that depends on it. The issue flags and tooltips are derived from Rendimiento,
 * PrecioUf, CodigoMaterial and Descripcion.
 */
using System;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Apu;

public sealed class ApuRecursoVm : ViewModelBase
{
    /// <summary>
    /// Called on every set rather than once, so the permission can change after the view model is
    /// built; a null callback means editing is always allowed (see AllowEdit).
    /// </summary>
    private readonly Func<bool>? canEdit;

    public ApuRecursoVm(ApuRecursoRow source, Func<bool>? canEdit = null)
    {
        Source = source;
        this.canEdit = canEdit;
    }

    public ApuRecursoRow Source { get; }
    private bool AllowEdit => canEdit?.Invoke() ?? true;

    /// <summary>
    /// TipoLabel and EsManodeObra both derive from Tipo, so both are notified along with Tipo
    /// itself.
    /// </summary>
    public ApuTipoRecurso Tipo { get => Source.Tipo; set { if (!AllowEdit) return; if (Source.Tipo != value) { Source.Tipo = value; OnPropertyChanged(); OnPropertyChanged(nameof(TipoLabel)); OnPropertyChanged(nameof(EsManodeObra)); } } }
    public string TipoLabel => Source.Tipo.ToString();
    /// <summary>
    /// The value is normalized before it is stored, so reading the property back may give a
    /// different string than was assigned. Unlike the numeric setters, there is no equality check,
    /// so a notification is raised on every assignment.
    /// </summary>
    public string CodigoMaterial { get => Source.CodigoMaterial; set { if (!AllowEdit) return; Source.CodigoMaterial = CodeHelper.Normalize(value); OnPropertyChanged(); } }
    public string Descripcion { get => Source.Descripcion; set { if (!AllowEdit) return; Source.Descripcion = value; OnPropertyChanged(); } }
    public string Unidad { get => Source.Unidad; set { if (!AllowEdit) return; Source.Unidad = value; OnPropertyChanged(); } }
    /// <summary>
    /// Unchanged values return early; a real change notifies this property and then every dependent
    /// cost, flag and tooltip through RefreshCalculated.
    /// </summary>
    public decimal Rendimiento { get => Source.Rendimiento; set { if (!AllowEdit) return; if (Source.Rendimiento != value) { Source.Rendimiento = value; OnPropertyChanged(); RefreshCalculated(); } } }
    public decimal PrecioUf { get => Source.PrecioUf; set { if (!AllowEdit) return; if (Source.PrecioUf != value) { Source.PrecioUf = value; OnPropertyChanged(); RefreshCalculated(); } } }
    public decimal ValorHHUf { get => Source.ValorHHUf; set { if (!AllowEdit) return; if (Source.ValorHHUf != value) { Source.ValorHHUf = value; OnPropertyChanged(); RefreshCalculated(); } } }
    public decimal MermaPct { get => Source.MermaPct; set { if (!AllowEdit) return; if (Source.MermaPct != value) { Source.MermaPct = value; OnPropertyChanged(); RefreshCalculated(); } } }
    public decimal ImprevistosPct { get => Source.ImprevistosPct; set { if (!AllowEdit) return; if (Source.ImprevistosPct != value) { Source.ImprevistosPct = value; OnPropertyChanged(); RefreshCalculated(); } } }
    public decimal CostoBaseUf => Source.CostoBaseUf;
    public decimal MermaUf => Source.MermaUf;
    public decimal CostoUnitUf => Source.CostoUnitUf;
    public string FuentePrecio { get => Source.FuentePrecio; set { if (!AllowEdit) return; Source.FuentePrecio = value; OnPropertyChanged(); } }
    public DateTime FechaPrecio { get => Source.FechaPrecio; set { if (!AllowEdit) return; Source.FechaPrecio = value; OnPropertyChanged(); } }
    public string Estado => Source.Estado;
    public string Nota { get => Source.Nota; set { if (!AllowEdit) return; Source.Nota = value; OnPropertyChanged(); } }
    /// <summary>
    /// HasPrecio and PrecioFormatted read PrecioBaseUf, a different row property from the editable
    /// PrecioUf.
    /// </summary>
    public bool HasPrecio => Source.PrecioBaseUf > 0m;
    public string EstadoColor => Source.Estado switch { "OK" => "#1E7A4B", "Falta precio" => "#B23434", _ => "#9A6A10" };
    /// <summary>
    /// N0 rounds to a whole number and adds the current culture's group separators, e.g. 12345.6
    /// shows as "$ 12,346" under en-US.
    /// </summary>
    public string PrecioFormatted => $"$ {Source.PrecioBaseUf:N0}";
    public string CostoFormatted => $"$ {Source.CostoUnitUf:N0}";

    public bool EsManodeObra => Source.Tipo is ApuTipoRecurso.ManoObra or ApuTipoRecurso.HH;
    /// <summary>
    /// True only for labor types whose description contains one of four keywords, ignoring case;
    /// e.g. a ManoObra row described as "Jefe de obra" matches "JEFE DE".
    /// </summary>
    public bool EsCargoIndirecto => EsManodeObra && !string.IsNullOrWhiteSpace(Descripcion) && (Descripcion.Contains("SUPERVISOR", StringComparison.OrdinalIgnoreCase) || Descripcion.Contains("JEFE DE", StringComparison.OrdinalIgnoreCase) || Descripcion.Contains("PREVENCIONISTA", StringComparison.OrdinalIgnoreCase) || Descripcion.Contains("ADMINISTRADOR", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// True if any one of the four conditions holds; IssueTooltip decides which single message
    /// describes it.
    /// </summary>
    public bool HasIssue => Rendimiento <= 0m || PrecioUf <= 0m || string.IsNullOrWhiteSpace(CodigoMaterial) || EsCargoIndirecto;

    public bool RendimientoZero => Rendimiento <= 0m;
    public string RendimientoTooltip
    {
        get
        {
            // For labor, Rendimiento is read as hours per unit, so the daily crew advance is 8 /
            // Rendimiento; e.g. 0.5 HH/m gives 16.0 m/día. Labor rows at zero fall through to the
            // zero warning.
            if (EsManodeObra && Rendimiento > 0m)
            {
                var jornadaDia = 8m;
                var avance = jornadaDia / Rendimiento;
                return $"Mano de Obra: {Rendimiento:N4} HH/{Unidad} · Avance cuadrilla: {avance:N1} {Unidad}/día (jornada 8h)";
            }
            if (Rendimiento <= 0m)
                return "⚠️ Rendimiento en 0. Requiere indicar consumo.";
            return $"Consumo unitario: {Rendimiento:N4} {Unidad}";
        }
    }

    public string IssueTooltip
    {
        get
        {
            // Checks run in priority order and only the first failing one is reported; e.g. a row
            // with no price and no code shows only the price warning. The indirect-labor check
            // comes before the missing-code check.
            if (Rendimiento <= 0m) return "⚠️ Rendimiento unitario en 0. Requiere indicar consumo.";
            if (PrecioUf <= 0m) return "⚠️ Sin precio unitario ($0).";
            if (EsCargoIndirecto) return "⚠️ Aviso: Este cargo es Mano de Obra Indirecta (pertenece a Gastos Generales). Si el presupuesto tiene GG %, incluirlo en el APU duplica el costo de supervisión; solo se usa en contratos directos sin GG.";
            if (string.IsNullOrWhiteSpace(CodigoMaterial)) return "ℹ️ Recurso sin código normalizado.";
            return "Recurso válido y costea correctamente.";
        }
    }

    /// <summary>
    /// Only raises change notifications for values that depend on the numeric inputs; the new
    /// values come from the row's own getters when the bindings re-read them.
    /// </summary>
    public void RefreshCalculated()
    {
        OnPropertyChanged(nameof(CostoBaseUf));
        OnPropertyChanged(nameof(MermaUf));
        OnPropertyChanged(nameof(CostoUnitUf));
        OnPropertyChanged(nameof(PrecioFormatted));
        OnPropertyChanged(nameof(CostoFormatted));
        OnPropertyChanged(nameof(HasPrecio));
        OnPropertyChanged(nameof(HasIssue));
        OnPropertyChanged(nameof(RendimientoZero));
        OnPropertyChanged(nameof(RendimientoTooltip));
        OnPropertyChanged(nameof(IssueTooltip));
    }
}
