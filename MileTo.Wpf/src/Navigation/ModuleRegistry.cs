namespace MileTo.Wpf.Navigation;

/// <summary>
/// Advanced items show only in an extended menu mode; Hidden items never show.
/// </summary>
public enum NavVisibility
{
    Visible,
    Advanced,
    Hidden,
}

/// <summary>
/// Fase lógica del producto sobre la que se organiza el menú lateral.
/// </summary>
public enum ShellLifecyclePhase
{
    /// <summary>1. Presupuesto y negociación.</summary>
    Presupuesto = 1,

    /// <summary>2. Planificación operativa.</summary>
    Planificacion = 2,

    /// <summary>3. Ejecución y seguimiento en campo.</summary>
    Ejecucion = 3,
}
