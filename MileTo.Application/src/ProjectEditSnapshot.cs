/*
 * Holds an editable flat copy of project settings: identity text, currency and exchange rates,
 * commercial percentages and model, scope and conditions text, validity, and per-category markup
 * factors. Clone copies every property into a new instance, and ContentEquals compares the same
 * set. A caller can therefore keep a baseline clone and compare it against the edited instance to
 * detect changes. Any property added here must also be added to both methods, or copies will drop
 * it and comparisons will ignore it.
 */
namespace MileTo;

public sealed class ProjectEditSnapshot
{
    public string Nombre { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Ubicacion { get; set; } = "";
    public string TipoProyecto { get; set; } = "";
    public string UsuarioNombre { get; set; } = "";
    public string UsuarioRol { get; set; } = "";
    /// <summary>
    /// New snapshots start in CLP and the Borrador state, and ContentEquals treats these defaults
    /// like any other value.
    /// </summary>
    public string MonedaPresupuesto { get; set; } = "CLP";
    public string EstadoPresupuesto { get; set; } = "Borrador";
    /// <summary>
    /// Rates and percentages default to 0, and no fallback value is applied here.
    /// </summary>
    public decimal ValorUfClp { get; set; }
    public decimal TipoCambioUsdClp { get; set; }
    public decimal TipoCambioEurClp { get; set; }
    public decimal GastosGeneralesPct { get; set; }
    public decimal UtilidadPct { get; set; }
    public decimal RiesgoPct { get; set; }
    public decimal DescuentoPct { get; set; }
    public decimal IvaPct { get; set; }
    public CommercialCostingModel CommercialModel { get; set; }
    public CommercialProfile CommercialProfile { get; set; }
    public bool AllowPartidaCommercialOverrides { get; set; } = true;
    /// <summary>
    /// Stored as a free string, so any difference in spelling or casing counts as a change in
    /// ContentEquals.
    /// </summary>
    public string ApuCostingMode { get; set; } = "CubicacionMasApuComplementarios";
    public decimal MetrosCuadrados { get; set; }
    public string ScopeText { get; set; } = "";
    public string ExclusionsText { get; set; } = "";
    public string CommercialConditionsText { get; set; } = "";
    /// <summary>
    /// Defaults to 30 days, and a negative or zero value is kept as given.
    /// </summary>
    public int ValidityDays { get; set; } = 30;
    public bool OcultarGgYUtilidadEnResumen { get; set; } = true;
    /// <summary>
    /// Each markup is a decimal factor with its own category default, such as 1.50, and any value
    /// is stored as assigned.
    /// </summary>
    public decimal MarkupConductores { get; set; } = 1.50m;
    public decimal MarkupCanalizacion { get; set; } = 1.44m;
    public decimal MarkupTableros { get; set; } = 1.10m;
    public decimal MarkupProtecciones { get; set; } = 1.12m;
    public decimal MarkupIluminacion { get; set; } = 1.17m;
    public decimal MarkupEquipos { get; set; } = 1.12m;
    public decimal MarkupEnchufes { get; set; } = 1.15m;
    public decimal MarkupPuestaTierra { get; set; } = 1.20m;
    public decimal MarkupAccesorios { get; set; } = 1.14m;

    /// <summary>
    /// Members are copied one by one. If CommercialModel or CommercialProfile are reference types,
    /// the clone shares those instances with the source.
    /// </summary>
    public ProjectEditSnapshot Clone()
    {
        return new ProjectEditSnapshot
        {
            Nombre = Nombre,
            Cliente = Cliente,
            Ubicacion = Ubicacion,
            TipoProyecto = TipoProyecto,
            UsuarioNombre = UsuarioNombre,
            UsuarioRol = UsuarioRol,
            MonedaPresupuesto = MonedaPresupuesto,
            EstadoPresupuesto = EstadoPresupuesto,
            ValorUfClp = ValorUfClp,
            TipoCambioUsdClp = TipoCambioUsdClp,
            TipoCambioEurClp = TipoCambioEurClp,
            GastosGeneralesPct = GastosGeneralesPct,
            UtilidadPct = UtilidadPct,
            RiesgoPct = RiesgoPct,
            DescuentoPct = DescuentoPct,
            IvaPct = IvaPct,
            CommercialModel = CommercialModel,
            CommercialProfile = CommercialProfile,
            AllowPartidaCommercialOverrides = AllowPartidaCommercialOverrides,
            ApuCostingMode = ApuCostingMode,
            MetrosCuadrados = MetrosCuadrados,
            ScopeText = ScopeText,
            ExclusionsText = ExclusionsText,
            CommercialConditionsText = CommercialConditionsText,
            ValidityDays = ValidityDays,
            OcultarGgYUtilidadEnResumen = OcultarGgYUtilidadEnResumen,
            MarkupConductores = MarkupConductores,
            MarkupCanalizacion = MarkupCanalizacion,
            MarkupTableros = MarkupTableros,
            MarkupProtecciones = MarkupProtecciones,
            MarkupIluminacion = MarkupIluminacion,
            MarkupEquipos = MarkupEquipos,
            MarkupEnchufes = MarkupEnchufes,
            MarkupPuestaTierra = MarkupPuestaTierra,
            MarkupAccesorios = MarkupAccesorios
        };
    }

    /// <summary>
    /// Compares every property with ==. Strings are compared ordinally and case-sensitively, and
    /// decimals by numeric value, so 1.5 equals 1.50. A null other returns false.
    /// </summary>
    public bool ContentEquals(ProjectEditSnapshot? other)
    {
        return other is not null
            && Nombre == other.Nombre
            && Cliente == other.Cliente
            && Ubicacion == other.Ubicacion
            && TipoProyecto == other.TipoProyecto
            && UsuarioNombre == other.UsuarioNombre
            && UsuarioRol == other.UsuarioRol
            && MonedaPresupuesto == other.MonedaPresupuesto
            && EstadoPresupuesto == other.EstadoPresupuesto
            && ValorUfClp == other.ValorUfClp
            && TipoCambioUsdClp == other.TipoCambioUsdClp
            && TipoCambioEurClp == other.TipoCambioEurClp
            && GastosGeneralesPct == other.GastosGeneralesPct
            && UtilidadPct == other.UtilidadPct
            && RiesgoPct == other.RiesgoPct
            && DescuentoPct == other.DescuentoPct
            && IvaPct == other.IvaPct
            && CommercialModel == other.CommercialModel
            && CommercialProfile == other.CommercialProfile
            && AllowPartidaCommercialOverrides == other.AllowPartidaCommercialOverrides
            && ApuCostingMode == other.ApuCostingMode
            && MetrosCuadrados == other.MetrosCuadrados
            && ScopeText == other.ScopeText
            && ExclusionsText == other.ExclusionsText
            && CommercialConditionsText == other.CommercialConditionsText
            && ValidityDays == other.ValidityDays
            && OcultarGgYUtilidadEnResumen == other.OcultarGgYUtilidadEnResumen
            && MarkupConductores == other.MarkupConductores
            && MarkupCanalizacion == other.MarkupCanalizacion
            && MarkupTableros == other.MarkupTableros
            && MarkupProtecciones == other.MarkupProtecciones
            && MarkupIluminacion == other.MarkupIluminacion
            && MarkupEquipos == other.MarkupEquipos
            && MarkupEnchufes == other.MarkupEnchufes
            && MarkupPuestaTierra == other.MarkupPuestaTierra
            && MarkupAccesorios == other.MarkupAccesorios;
    }
}
