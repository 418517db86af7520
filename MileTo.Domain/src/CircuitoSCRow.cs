/*
 * Holds one subcalculation circuit row: its route (tray and conduit metres, optionally split per
 * floor), cable and conduit choices, connected fixtures and box counts. It derives quantities from
 * them through chained computed properties. Effective metres feed LargoBandeja and LargoTuberia,
 * and fixture drop heights are added to the conduit length. Conductor count and the waste factor
 * then turn those lengths into rounded cable metres. Every length is 0 unless Estado is "Activo",
 * and Clone gives an independent copy under a new circuit number.
 */
namespace MileTo;

/// <summary>Circuito de Subcalculo: recorrido + artefactos conectados (por fila).</summary>
public sealed class CircuitoSCRow
{
    /// <summary>
    /// A new GUID in "N" format (32 hex digits, no hyphens) for each instance; Clone also assigns a
    /// fresh one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public int Numero { get; set; } = 1;

    public string Tipo { get; set; } = "A";

    public string Estado { get; set; } = "Activo";

    public string Descripcion { get; set; } = "";

    public string Ubicacion { get; set; } = "";

    public decimal DistanciaTablero { get; set; }

    public decimal LargoCircuito { get; set; }

    public decimal MetrosBandeja { get; set; }

    public decimal MetrosTuberia { get; set; }

    public decimal MetrosTuberia2 { get; set; }

    /// <summary>Trayecto por piso (zona en plano). Si vacío, usa <see cref="MetrosBandeja"/> / <see cref="MetrosTuberia"/> totales (compatibilidad).</summary>
    public List<CircuitoPisoTramo> PisosTramos { get; set; } = new();

    /// <summary>
    /// Any tramo switches the effective metres to the per-floor sums, even when those sums are 0,
    /// and the row-level totals are then ignored.
    /// </summary>
    public bool TienePisos => PisosTramos.Count > 0;

    /// <summary>Metros de bandeja usados en cubicación (por piso o total).</summary>
    public decimal MetrosBandejaEfectivo => !TienePisos
        ? MetrosBandeja
        : PisosTramos.Sum(t => t.MetrosBandeja);

    public decimal MetrosTuberiaEfectivo => !TienePisos
        ? MetrosTuberia
        : PisosTramos.Sum(t => t.MetrosTuberia);

    public string TipoRecorrido { get; set; } = "Tubería";

    public string TipoTuberia { get; set; } = "PVCLH";

    public string SeccionTuberia { get; set; } = "20mm";

    public string TipoTuberia2 { get; set; } = "PVCLH";

    public string SeccionTuberia2 { get; set; } = "20mm";

    public string TipoBandeja { get; set; } = "";

    public decimal AnchoBandeja { get; set; }

    public string ConductorDerivacion { get; set; } = "H07V-U";

    public string SeccionDerivacion { get; set; } = "4mm2";

    public string ConductorDistribucion { get; set; } = "H07V-U";

    public string SeccionDistribucion { get; set; } = "1.5mm2";

    public decimal NumConductores { get; set; } = 3;

    public string Sistema { get; set; } = "M";

    public string FaseRst { get; set; } = "";

    public decimal PotenciaW { get; set; }

    public decimal MermaPct { get; set; }

    public List<ArtefactoSCRow> Artefactos { get; set; } = new();

    public decimal SensoresMovimiento { get; set; }

    public decimal Senaleticas { get; set; }

    public decimal CintaLedMts { get; set; }

    public decimal MontajesAlumbrado { get; set; }

    public decimal Cajas58 { get; set; }

    public decimal Cajas100x100 { get; set; }

    /// <summary>
    /// Defaults to one box, which TotalCajas counts when no fixtures are listed.
    /// </summary>
    public decimal Cajas100x65 { get; set; } = 1;

    public bool EsPorBandeja =>
        string.Equals(TipoRecorrido, "Bandeja", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive exact match, so reserve states are not active and all their lengths are 0.
    /// </summary>
    public bool EsActivo =>
        string.Equals(Estado, "Activo", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reserva equipada (estado que comienza con «Reserva»).</summary>
    public bool EsReservaEquipada =>
        Estado.StartsWith("Reserva", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// MermaPct is a percentage, so 5 gives 1.05.
    /// </summary>
    public decimal FactorMerma => 1m + (MermaPct / 100m);

    /// <summary>
    /// Each fixture adds Cantidad × AlturaBajada; two sockets at 2.20 m add 4.4 m of conduit.
    /// </summary>
    public decimal MetrosAltura =>
        EsActivo ? Artefactos.Sum(a => a.Cantidad * a.AlturaBajada) : 0;

    public decimal LargoTuberia => EsActivo
        ? MetrosTuberiaEfectivo + MetrosAltura
        : 0;

    /// <summary>
    /// Reads the row-level MetrosTuberia2 even when PisosTramos exist.
    /// </summary>
    public decimal LargoTuberia2 => EsActivo ? MetrosTuberia2 : 0;

    public decimal LargoTuberiaTotal => LargoTuberia + LargoTuberia2;

    /// <summary>
    /// Takes conduit length × conductors × waste and rounds to whole metres with halves going up.
    /// For example, 10 m of conduit plus 4.4 m of drops, with 3 conductors and 5% waste, gives 14.4
    /// × 3 × 1.05 = 45.36, which rounds to 45.
    /// </summary>
    public decimal LargoDerivacion => EsActivo
        ? Math.Round(LargoTuberiaTotal * NumConductores * FactorMerma, 0, MidpointRounding.AwayFromZero)
        : 0;

    /// <summary>
    /// Same formula over tray metres: 20 × 3 × 1.05 = 63.
    /// </summary>
    public decimal LargoDistribucion => EsActivo
        ? Math.Round(LargoBandeja * NumConductores * FactorMerma, 0, MidpointRounding.AwayFromZero)
        : 0;

    public decimal LargoBandeja => EsActivo ? MetrosBandejaEfectivo : 0;

    public decimal LargoTotal => LargoBandeja + LargoTuberia + LargoTuberia2;

    /// <summary>
    /// Math.Round without a mode rounds halves to even, so 2.5 manual boxes count as 2. A new row
    /// counts 1 because of the Cajas100x65 default.
    /// </summary>
    public int TotalCajas => (int)Math.Round(Cajas58 + Cajas100x100 + Cajas100x65);

    /// <summary>
    /// Only fixtures with a positive quantity and a non-blank name count as points.
    /// </summary>
    public bool TieneElementosConPunto =>
        Artefactos.Any(a => a.Cantidad > 0 && !string.IsNullOrWhiteSpace(a.Nombre));

    public decimal TotalElementosConPunto =>
        TieneElementosConPunto
            ? Artefactos.Where(a => a.Cantidad > 0 && !string.IsNullOrWhiteSpace(a.Nombre)).Sum(a => a.Cantidad)
            : 0;

    /// <summary>Cajas si no hay artefactos: fallback a campo manual.</summary>
    public decimal TotalCajasEfectivas =>
        TieneElementosConPunto
            ? TotalElementosConPunto
            : TotalCajas;

    /// <summary>
    /// Cajas de salida en el punto de entrada a tuberia (AI &gt;= 1 con bandeja previa y tramo de tuberia).
    /// Coincide con subcalculo manual: 3 artefactos -> 3 cajas.
    /// </summary>
    public int CajasSalidaBandeja
    {
        get
        {
            // Exit boxes are counted only where an active circuit has both a tray leg and a
            // conduit leg; otherwise the result is 0.
            if (!EsActivo || LargoBandeja <= 0 || LargoTuberia <= 0)
                return 0;

            // Unlike TotalCajas, halves round up here, and the result is never below 1. So 2.5
            // gives 3, and no points with no manual boxes still gives 1.
            int n = (int)Math.Round(TotalCajasEfectivas, MidpointRounding.AwayFromZero);
            return Math.Max(1, n);
        }
    }

    /// <summary>
    /// Builds new PisosTramos and Artefactos lists with new element objects, so editing the clone's
    /// lists leaves the source untouched. Id is a fresh GUID and Numero comes from the caller.
    /// </summary>
    public CircuitoSCRow Clone(int nuevoNumero) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Numero = nuevoNumero,
        Tipo = Tipo,
        Estado = Estado,
        Descripcion = Descripcion,
        Ubicacion = Ubicacion,
        DistanciaTablero = DistanciaTablero,
        LargoCircuito = LargoCircuito,
        MetrosBandeja = MetrosBandeja,
        MetrosTuberia = MetrosTuberia,
        MetrosTuberia2 = MetrosTuberia2,
        PisosTramos = PisosTramos.Select(t => new CircuitoPisoTramo
        {
            ZonaId = t.ZonaId,
            ZonaNombre = t.ZonaNombre,
            MetrosBandeja = t.MetrosBandeja,
            MetrosTuberia = t.MetrosTuberia
        }).ToList(),
        TipoRecorrido = TipoRecorrido,
        TipoTuberia = TipoTuberia,
        SeccionTuberia = SeccionTuberia,
        TipoTuberia2 = TipoTuberia2,
        SeccionTuberia2 = SeccionTuberia2,
        TipoBandeja = TipoBandeja,
        AnchoBandeja = AnchoBandeja,
        ConductorDerivacion = ConductorDerivacion,
        SeccionDerivacion = SeccionDerivacion,
        ConductorDistribucion = ConductorDistribucion,
        SeccionDistribucion = SeccionDistribucion,
        NumConductores = NumConductores,
        Sistema = Sistema,
        FaseRst = FaseRst,
        PotenciaW = PotenciaW,
        MermaPct = MermaPct,
        Artefactos = Artefactos.Select(a => new ArtefactoSCRow
        {
            Nombre = a.Nombre,
            Categoria = a.Categoria,
            Cantidad = a.Cantidad,
            ZonaId = a.ZonaId,
            AlturaBajada = a.AlturaBajada
        }).ToList(),
        SensoresMovimiento = SensoresMovimiento,
        Senaleticas = Senaleticas,
        CintaLedMts = CintaLedMts,
        MontajesAlumbrado = MontajesAlumbrado,
        Cajas58 = Cajas58,
        Cajas100x100 = Cajas100x100,
        Cajas100x65 = Cajas100x65
    };
}

/// <summary>Trayecto de alimentación a una zona (piso) en planos multinivel.</summary>
public sealed class CircuitoPisoTramo
{
    public string ZonaId { get; set; } = "";

    public string ZonaNombre { get; set; } = "";

    public decimal MetrosBandeja { get; set; }

    public decimal MetrosTuberia { get; set; }

    public decimal MetrosTuberia2 { get; set; }
}
