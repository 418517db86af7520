namespace MileTo;

/// <summary>
/// Resumen del tablero eléctrico con verificación normativa SEC Chile.
/// </summary>
public sealed record TableroSecSummary(
    string TableroId,
    string TableroNombre,
    string Descripcion,
    int TotalCircuitos,
    int CircuitosActivos,
    int CircuitosReserva,
    decimal PotenciaTotalInstaladaKw,
    decimal FactorSimultaneidad,
    decimal PotenciaTotalDemandaKw,
    decimal PotenciaFaseRKw,
    decimal PotenciaFaseSKw,
    decimal PotenciaFaseTKw,
    decimal CorrienteFaseRA,
    decimal CorrienteFaseSA,
    decimal CorrienteFaseTA,
    decimal CorrienteMaximaA,
    decimal CorrienteDemandaA,
    decimal PorcentajeDesbalance,
    bool ConformeSec,
    string DisyuntorGeneralSugerido,
    string DiferencialGeneralSugerido,
    string AlimentadorSugerido,
    string DuctoAlimentadorSugerido,
    IReadOnlyList<CircuitoSecSummary> Circuitos);
