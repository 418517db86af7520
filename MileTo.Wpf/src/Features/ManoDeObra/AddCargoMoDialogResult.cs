/*
 * Immutable values returned from a dialog: text fields default to empty strings, and the fraction
 * and headcount default to 1.
 */
using System.Windows;

namespace MileTo.Wpf.Features.ManoDeObra;

public sealed class AddCargoMoDialogResult
{
    public string Tag { get; init; } = "";
    public string Nombre { get; init; } = "";
    public decimal SueldoBase { get; init; }
    public decimal FraccionObra { get; init; } = 1m;
    public int Dotacion { get; init; } = 1;
}
