namespace MileTo.Wpf.Navigation;

/// <summary>
/// Política única de visibilidad/navegabilidad por route — Administración 2.0 / Fase A.
///
/// Todas las superficies (sidebar, command palette, breadcrumb menu, selector de proyecto,
/// código) deben consultar esta clase en lugar de conocer el listado de rutas por su cuenta.
///
/// Política inicial: todas las rutas son <see cref="NavVisibility.Visible"/>.
/// </summary>
public static class NavVisibilityPolicy
{
    /// <summary>Política de visibilidad del route; `Visible` por defecto.</summary>
    public static NavVisibility Get(ShellRoute route) => route switch
    {
        _ => NavVisibility.Visible
    };

    /// <summary>True si aparece en sidebar/list. False en rutas `Hidden`.</summary>
    public static bool IsListed(ShellRoute route) =>
        Get(route) == NavVisibility.Visible;

    /// <summary>True si puede ser accesible vía deep-link (siempre true; informativo).</summary>
    public static bool IsNavigable(ShellRoute route) =>
        Get(route) != NavVisibility.Hidden;
}
