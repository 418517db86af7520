namespace MileTo;

/// <summary>Un registro del catálogo de artefactos. Todos los campos son planos primitivos (string o decimal).</summary>
public record ArtefactoCatalogoItem
{
    /// <summary>
    /// Every string defaults to an empty string, so rows missing from JSON deserialize without
    /// nulls.
    /// </summary>
    public string ArtefactoId { get; init; } = "";
    public string CodigoArt { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string UARt { get; init; } = "";
    public decimal CantidadArt { get; init; }
    public string CodigoMatriz { get; init; } = "";
    public string NormaFuente { get; init; } = "";
    public string NormaReferencia { get; init; } = "";
    public string SistemaId { get; init; } = "";

    // Campos de selección de APU para el artefacto
    public string ApuId { get; init; } = "";
    /// <summary>
    /// These APU fields are copies of the selected APU's data kept on the catalog row. Changing the
    /// APU itself does not update them here.
    /// </summary>
    public string ApuCode { get; init; } = "";
    public string ApuDescription { get; init; } = "";
    public string ApuUnit { get; init; } = "";
}

/// <summary>Fila del potencial de partidas del presupuesto: conceptos que el proyecto podría tener.
/// Pertenece al padre "Presupuesto" del árbol. Una fila real no asignada a ningún espacio es "potencial".</summary>
public record ArtefactoSCRow
{
    /// <summary>
    /// The id is an empty string by default. Nothing in this record enforces uniqueness.
    /// </summary>
    public string ArtefactoSCId { get; init; } = "";
    public string CodigoArt { get; init; } = "";
    public string Nombre { get; init; } = "";
    public decimal CantidadArt { get; init; }
    public string UARt { get; init; } = "";
    public string NivelNorma { get; init; } = "";
    public string NormaReferencia { get; init; } = "";
    public string CodigoCale { get; init; } = "";
    public string CodigoPrefijo { get; init; } = "";
    public string CodigoSufijo { get; init; } = "";
    public string SistemaCodigo { get; init; } = "";
    public string SistemaId { get; init; } = "";
    public string ArtefactoId { get; init; } = "";
    public string ApuId { get; init; } = "";
    public string ApuCode { get; init; } = "";
    public string ApuDescription { get; init; } = "";
    public string ApuUnit { get; init; } = "";
}

/// <summary>Un circuito eléctrico: agrupación lógica de artefactos dentro de un conjunto.
/// Persiste desde pre-presupuesto. Todos los campos planos string/decimal.</summary>
public record CircuitoSCRow
{
    /// <summary>
    /// A circuit links to its set only by ConjuntoElectricoId, and the empty-string default means
    /// no set.
    /// </summary>
    public string CircuitoId { get; init; } = "";
    public string ConjuntoElectricoId { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public decimal Amperaje { get; init; }
    public decimal Power { get; init; }
    public string WattMode { get; init; } = "";
    public decimal Fdp { get; init; }
    public decimal Cantidad { get; init; }
    /// <summary>
    /// The default system comes from ElectricalWirePropertyRule, so rows without this field pick up
    /// that rule's value on load.
    /// </summary>
    public string SistemaElectrico { get; init; } = ElectricalWirePropertyRule.SistemaElectricoDefault;
}

public record CommercialPartidaRule
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Rows without a rule type deserialize as ExpansionPartida.
    /// </summary>
    public CommercialPartidaRuleType RuleType { get; init; } = CommercialPartidaRuleType.ExpansionPartida;

    public string ArtefactoId { get; init; } = "";
    public string ApuId { get; init; } = "";
    public string ConceptoId { get; init; } = "";

    public string MaterialId { get; init; } = "";
    public string RendimientoId { get; init; } = "";
    public string FinancierasId { get; init; } = "";
    public string PrimariasId { get; init; } = "";
    public string CadenaConceptoTexto { get; init; } = "";
    public string Lote { get; init; } = "";
    public string EspecialidadTicket { get; init; } = "";
    public string Pista { get; init; } = "";

    public string TipoIi { get; init; } = "";
    public string TipoPi { get; init; } = "";
    public string TipoPg { get; init; } = "";
    public string TipoMp { get; init; } = "";
    public string TipoMn { get; init; } = "";
    public string TipoPp { get; init; } = "";
    public string TipoOb { get; init; } = "";

    public string Otro { get; init; } = "";
    public string Indirecto { get; init; } = "";
    public string Sobrecosto { get; init; } = "";
    public string Utilidad { get; init; } = "";
    /// <summary>
    /// This defaults to 1, not 0, when it is absent from JSON.
    /// </summary>
    public int RecomendacionReunion { get; init; } = 1;
}

/// <summary>Un tramo del cableado eléctrico: la longitud de cable para un circuto en un piso específico.
/// Persiste desde pre-presupuesto. La longitud es manual (sin cálculos automáticos).</summary>
public record CircuitoPisoTramo
{
    public string CircuitoPisoTramoId { get; init; } = "";
    public string CircuitoId { get; init; } = "";
    public string PisoId { get; init; } = "";

    /// <summary>En vigor: geométrico + codo + vertical (ductos verticales administrador; totales pre-cap; uno por circuito·piso).
    /// Legado columna JSON <c>LongitudManual</c>.</summary>
    public decimal Longitud { get; init; }

    /// <summary>Tramo geométrico: solo coordenadas del sistema (sin codo ni vertical).</summary>
    public decimal Geometrico { get; init; }

    /// <summary>Codo manual en el piso (longitud extra por curvatura u otro concepto local).</summary>
    public decimal Codo { get; init; }

    /// <summary>Columna vertical manual en el piso.</summary>
    public decimal Vertical { get; init; }

    /// <summary>Cantidad de fases del circuito en este piso (default 4).</summary>
    public decimal IdFa { get; init; } = 4;

    /// <summary>
    /// These conductor material fields are stored as plain strings. No link to the material record
    /// is checked here.
    /// </summary>
    public string MaterialConductorCuRow { get; init; } = "";
    public string MaterialConductorCuCodigo { get; init; } = "";
    public string MaterialConductorCuDescripcion { get; init; } = "";
    public string SistemaElectrico { get; init; } = ElectricalWirePropertyRule.SistemaElectricoDefault;
    public decimal CalibreCuFasesMm2 { get; init; }
    public decimal CalibreCuNeutroMm2 { get; init; }
    public decimal CalibreCuTierraMm2 { get; init; }
    public decimal OptAmp5 { get; init; }
    /// <summary>
    /// The defaults are 1, 75 and 1. Note that Idfa, with a lower-case f, is a separate property
    /// from IdFa above, whose default is 4.
    /// </summary>
    public decimal Idcon { get; init; } = 1;
    public decimal Idfa { get; init; } = 75;
    public decimal Idte { get; init; } = 1;

    /// <summary>Factor de caída de tensión porcentual (0 = leer tabla por N filas fase).</summary>
    public decimal Vcp { get; init; }

    /// <summary>
    /// The cable gauge is kept as text, apart from the three decimal mm² gauges above.
    /// </summary>
    public string CalibreCableCuMm2 { get; init; } = "";
    public string AlimentacionPrimariaLabel { get; init; } = "";
    public string PisoNombre { get; init; } = "";
    public string ArticuladorLabel { get; init; } = "";
}

/// <summary>Una fila de <c>ConjuntoElectricoRow.ConjuntoRecursos</c> en memoria/JSON — mismos datos que persisten en la tabla <c>conjuntos_recursos</c>. El FK solo existe a nivel de relacional.
/// Vincula explícitamente <see cref="ConjuntoElectricoId"/> con <see cref="SistemaId"/> (<see cref="RecursosDeArtefactoRow.SistemaId"/>).
/// Enlaza al conjunto eléctrico por su <c>ConjuntoElectricoId</c>.</summary>
public record ConjuntoRecursoRow
{
    /// <summary>
    /// The set and system links are string ids only. Nothing here checks that they exist.
    /// </summary>
    public string ConjuntoRecursoId { get; init; } = "";
    public string ConjuntoElectricoId { get; init; } = "";
    public string SistemaId { get; init; } = "";
    public decimal Cantidad { get; init; }
    public string Familia { get; init; } = "";
    public string CodigoResurs { get; init; } = "";
    public string ClaseRmactMo { get; init; } = "";
    public string PartOrPaq { get; init; } = "";
    public string IdMoRe { get; init; } = "";
    public string Financieras { get; init; } = "";
    public string Primarias { get; init; } = "";
}

public record ResourceTimelineItem
{
    /// <summary>
    /// All strings default to empty, and Rendimiento defaults to 0.
    /// </summary>
    public string ResourceId { get; init; } = "";
    public string ArtefactoId { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Unidad { get; init; } = "";
    public decimal Rendimiento { get; init; }
}
