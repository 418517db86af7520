/*
 * Defines parametric electrical assemblies and the business types an assembly may carry. Each
 * assembly is a named set of resources with editable parameters and overhead percentages. Each
 * ConjuntoRecursoRow pairs a resource type with its quantity settings (yield, factor, spacing,
 * minimum, calculation kind) and with price, hourly value and waste that its comments describe as
 * derived from a master material or labor record.
 */
namespace MileTo;

/// <summary>Tipología de negocio del conjunto paramétrico.</summary>
public static class ConjuntoTipo
{
    public const string PuntoEnchufe = "Punto de enchufe";
    public const string PuntoAlumbrado = "Punto de alumbrado";
    public const string Alimentador = "Alimentador";
    public const string Tablero = "Tablero";
    public const string Bandeja = "Bandeja";
    public const string Canalizacion = "Canalización";
    public const string PuestaTierra = "Puesta a tierra";
    public const string General = "General";
    /// <summary>
    /// Holds all eight constants in declaration order. TipoConjunto is a free string, so nothing
    /// here forces it to be one of them.
    /// </summary>
    public static readonly string[] All =
    [
        PuntoEnchufe, PuntoAlumbrado, Alimentador, Tablero, Bandeja, Canalizacion, PuestaTierra, General
    ];
}

public sealed class ConjuntoRecursoRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ApuTipoRecurso Tipo { get; set; }
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Rendimiento { get; set; } = 1m;
    public decimal Factor { get; set; } = 1m;
    public decimal Espaciamiento { get; set; } = 1m;
    public decimal Minimo { get; set; }
    public TipoCalculoParametrico TipoCalculo { get; set; }
    public string MaestroId { get; set; } = "";
    public string Operacion { get; set; } = "";
    /// <summary>UF derivado del Material/Mano de Obra maestro.</summary>
    public decimal PrecioUf { get; set; }
    /// <summary>UF/hh derivado del Material/Mano de Obra maestro.</summary>
    public decimal ValorHHUf { get; set; }
    /// <summary>Merma derivada del Material maestro.</summary>
    public decimal MermaPct { get; set; }
}

public sealed class ConjuntoElectricoRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>Tipología de negocio; default <see cref="ConjuntoTipo.General"/>.</summary>
    public string TipoConjunto { get; set; } = ConjuntoTipo.General;
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "UN";
    public string Keywords { get; set; } = "";
    /// <summary>Parámetros editables del conjunto (catálogo, mano de obra, equipo, etc.).</summary>
    public Dictionary<string, decimal> Parametros { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same defaults as ApuRow: 3% tools, 0% waste and transport, 2% contingency.
    /// </summary>
    public decimal HerramientasPct { get; set; } = 3m;
    public decimal MermaPct { get; set; }
    public decimal TransportePct { get; set; }
    public decimal ImprevistosAlzaPct { get; set; } = 2m;
    public List<ConjuntoRecursoRow> Recursos { get; set; } = [];
    /// <summary>
    /// Starts at 1, and nothing in this class increments it or refreshes ActualizadoEn.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime ActualizadoEn { get; set; } = AppClock.Now;
}
