/*
 * Immutable record holding one circuit's summary row: power, current, protection and wiring values
 * as given.
 */
namespace MileTo;

public sealed record CircuitoSecSummary(
    int Numero,
    string Descripcion,
    string Tipo,
    string Sistema,
    string Fase,
    decimal PotenciaW,
    decimal PotenciaKw,
    decimal CorrienteA,
    string Disyuntor,
    string Diferencial,
    string Conductor,
    string Canalizacion);
