/*
 * Holds the editable option lists of the subcalculation module and a factory for their starting
 * values. Most lists are plain strings offered as choices. Sistemas pairs a system code with a
 * conductor count and waste percentage, Flexibles maps a conduit diameter to a flexible type and
 * metres per box, and Artefactos holds fixture templates with drop heights. Instance properties
 * start empty, and only Default fills them.
 */
namespace MileTo;

/// <summary>Listas editables del módulo Subcálculo (conductores, tuberías, flexibles, artefactos).</summary>
public sealed class CubicacionScConfig
{
    /// <summary>
    /// Returns a new instance with new lists on each call, so callers can edit the result without
    /// altering later defaults. It lists six circuit system codes, with CO and C both labelled
    /// Computación.
    /// </summary>
    public static CubicacionScConfig Default() => new()
    {
        SistemasCircuito =
        [
            new SistemaCircuitoSC { Codigo = "A", Nombre = "Alumbrado" },
            new SistemaCircuitoSC { Codigo = "E", Nombre = "Enchufe" },
            new SistemaCircuitoSC { Codigo = "CL", Nombre = "Clima" },
            new SistemaCircuitoSC { Codigo = "CO", Nombre = "Computación" },
            new SistemaCircuitoSC { Codigo = "C", Nombre = "Computación" },
            new SistemaCircuitoSC { Codigo = "F", Nombre = "Fuerza" }
        ],
        Tipos = new List<string> { "Alumbrado", "Enchufe", "Clima", "Computación", "Emergencia" },
        TiposRecorrido = new List<string> { "Tubería", "Bandeja" },
        TiposBandeja = new List<string>
        {
            "Bandeja perforada",
            "Bandeja tipo escalerilla",
            "Bandeja lisa"
        },
        TiposTuberia = new List<string> { "PVC", "EMT", "CAÑERIA", "PVCLH" },
        DiametrosTuberia = new List<string>
        {
            "16mm", "20mm", "25mm", "32mm", "40mm", "50mm", "63mm"
        },
        TiposConductor = new List<string>
        {
            "NYA", "H07V-U", "SUPERFLEX", "THHN", "RVK", "XTU", "EVA", "EVANOTOX", "RZ1-K"
        },
        SeccionesConductor = new List<string>
        {
            "1.5mm2", "2.5mm2", "4mm2", "6mm2", "10mm2", "16mm2",
            "2.08mm2", "3.31mm2", "5.26mm2", "8.37mm2", "13.3mm2", "21.2mm2"
        },
        TiposCaja = new List<string> { "Caja 5/8", "Caja 100x100", "Caja 100x65" },
        Sistemas = new List<SistemaSC>
        {
            new() { Nombre = "M", Descripcion = "MONOFASICO", NumConductores = 3, MermaPct = 5 },
            new() { Nombre = "T", Descripcion = "TRIFASICO", NumConductores = 5, MermaPct = 8 },
            new() { Nombre = "EM", Descripcion = "EMERGENCIA", NumConductores = 3, MermaPct = 5 }
        },
        Flexibles = new List<FlexibleMapSC>
        {
            new() { Diametro = "16mm", TipoFlexible = "TUBERIA FLEXIBLE 16mm", MetrosPorCaja = 0.5m },
            new() { Diametro = "20mm", TipoFlexible = "TUBERIA FLEXIBLE 20mm", MetrosPorCaja = 0.5m },
            new() { Diametro = "25mm", TipoFlexible = "TUBERIA FLEXIBLE 25mm", MetrosPorCaja = 0.6m },
            new() { Diametro = "32mm", TipoFlexible = "TUBERIA FLEXIBLE 32mm", MetrosPorCaja = 0.7m }
        },
        Artefactos = new List<ArtefactoCatalogoItem>
        {
            new() { Nombre = "INT 9/12", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/15", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/24", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/32", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/12+IDRO", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/15+IDRO", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/24+IDRO", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "INT 9/32+IDRO", Categoria = "Interruptor", AlturaBajada = 1.30m },
            new() { Nombre = "ENCH S10", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH D10", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH T10", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH S16", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH D16", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH T16", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH S10+IDRO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH D10+IDRO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH T10+IDRO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH S16+IDRO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH D16+IDRO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH T16+IDRO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH MONO", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Nombre = "ENCH TRIFA", Categoria = "Enchufe", AlturaBajada = 2.20m },
            new() { Tag = "DW12", Nombre = "Downlight LED 12W", Categoria = "Luminaria", AlturaBajada = 0 },
            new() { Nombre = "Cinta LED perimetral", Categoria = "Luminaria", AlturaBajada = 0 },
            new() { Nombre = "Señalética de salida", Categoria = "Señalética", AlturaBajada = 0 },
            new() { Nombre = "Sensor de movimiento", Categoria = "Sensor", AlturaBajada = 0 },
            new() { Tag = "MDL", Nombre = "Montaje luminaria", Categoria = "Montaje", AlturaBajada = 0 }
        }
    };

    /// <summary>Códigos de sistema (columna C) y etiqueta para selector de circuito.</summary>
    public List<SistemaCircuitoSC> SistemasCircuito { get; set; } = new();

    /// <summary>
    /// Property initializers give empty lists, so JSON that omits a key leaves that list empty
    /// instead of taking Default's values.
    /// </summary>
    public List<string> Tipos { get; set; } = new();

    public List<string> TiposRecorrido { get; set; } = new();

    public List<string> TiposBandeja { get; set; } = new();

    public List<string> TiposTuberia { get; set; } = new();

    public List<string> DiametrosTuberia { get; set; } = new();

    public List<string> TiposConductor { get; set; } = new();

    /// <summary>Tabla tipo «Seccion / Mm2»; si no hay filas, se usa <see cref="SeccionesConductor"/> solo como texto.</summary>
    public List<SeccionesConductorSC> SeccionesConductorDetalle { get; set; } = new();

    /// <summary>
    /// Plain labels used when SeccionesConductorDetalle has no rows. Default fills only this list
    /// and leaves the detail table empty.
    /// </summary>
    public List<string> SeccionesConductor { get; set; } = new();

    public List<string> TiposCaja { get; set; } = new();

    /// <summary>
    /// Each entry pairs a code with a conductor count and waste. Take Default's T entry (5
    /// conductors, 8%): a circuit holding those values turns 10 m of conduit into 10 × 5 × 1.08 =
    /// 54 m of cable.
    /// </summary>
    public List<SistemaSC> Sistemas { get; set; } = new();

    /// <summary>
    /// Default maps only 16 to 32 mm, at 0.5 to 0.7 m per box; the larger diameters in
    /// DiametrosTuberia have no entry.
    /// </summary>
    public List<FlexibleMapSC> Flexibles { get; set; } = new();

    /// <summary>
    /// Entries pass through ArtefactoCatalogoItemJsonConverter, so the JSON may list plain names or
    /// objects. In Default only DW12 and MDL carry a Tag, switches drop 1.30 m and sockets 2.20 m.
    /// A circuit row holding four fixtures at 1.30 m therefore adds 5.2 m to MetrosAltura.
    /// </summary>
    public List<ArtefactoCatalogoItem> Artefactos { get; set; } = new();
}

/// <summary>Una fila: calibre normativo (texto) y equivalente en mm² para cubicación.</summary>
public sealed class SeccionesConductorSC
{
    public string Seccion { get; set; } = "";

    /// <summary>
    /// Cross-section in mm² for the Seccion label; it stays 0 when not given.
    /// </summary>
    public decimal Mm2 { get; set; }
}
