namespace MileTo;

/// <summary>
/// Reloj de aplicación con soporte de mock para tests deterministas.
///
/// Uso en producción:
///   AppClock.Now                 → DateTime.Now
///
/// Uso en tests [Trait("Category","Deterministic")]:
///   AppClock.SetProvider(() => new DateTime(2025, 6, 15, 10, 0, 0));
///   // ... tests ...
///   AppClock.Reset();  // restaurar en [TestCleanup]
/// </summary>
public static class AppClock
{
    /// <summary>
    /// A single static field shared by the whole process, so a provider set in one test leaks into
    /// every other test until Reset runs.
    /// </summary>
    private static Func<DateTime>? _provider;

    /// <summary>
    /// Obtiene la fecha y hora actual de la aplicación.
    /// Usa el provider inyectado si fue configurado; de lo contrario usa DateTime.Now.
    /// </summary>
    public static DateTime Now => _provider != null ? _provider() : DateTime.Now;

    /// <summary>
    /// Configura un provider personalizado de tiempo.
    /// Útil para tests deterministas.
    /// </summary>
    /// <param name="provider">
    /// Función que retorna la fecha/hora a usar.
    /// Pasar <c>null</c> para restaurar el comportamiento por defecto.
    /// </param>
    public static void SetProvider(Func<DateTime> provider)
    {
        // Passing null is accepted despite the non-nullable signature and makes Now fall back to
        // DateTime.Now.
        _provider = provider;
    }

    /// <summary>
    /// Elimina el provider inyectado y vuelve a DateTime.Now.
    /// Siempre invocar en <c>[TestCleanup]</c> para no contaminar otros tests.
    /// </summary>
    public static void Reset()
    {
        _provider = null;
    }
}
