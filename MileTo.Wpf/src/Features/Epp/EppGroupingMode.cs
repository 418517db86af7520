/*
 * Three Epp grouping modes: Categoria, Cuadrilla and Fase.
 */
namespace MileTo.Wpf.Features.Epp;

public enum EppGroupingMode
{
    Categoria,
    Cuadrilla,
    Fase,
}
