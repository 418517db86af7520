/*
 * Three Uf update outcomes: Actualizado, SinCambios and SoloLectura.
 */
namespace MileTo.Wpf.Features.Dashboard;

public enum UfUpdateStatus
{
    Actualizado,
    SinCambios,
    SoloLectura
}
