/*
 * Numbers the production steps one to six in order; the default value 0 matches no step.
 */
namespace MileTo.Wpf.Shell;

public enum ShellProductionStep
{
    Datos = 1,
    Itemizado = 2,
    Cubicacion = 3,
    Precios = 4,
    Revision = 5,
    Exportar = 6
}
