/*
 * Defines two records that hold already-formatted strings: one for each resource row of the sheet,
 * and one for each closing concept.
 */
namespace MileTo.Wpf.Features.Apu;

public sealed record FichaRecursoItem(
    string Tipo,
    string Codigo,
    string Descripcion,
    string Unidad,
    string Rendimiento,
    string PrecioUnitario,
    string Subtotal);

public sealed record FichaCierreItem(
    string Concepto,
    string Porcentaje,
    string MontoClp,
    string MontoUf);
