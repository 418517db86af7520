using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.Project;

/// <summary>
/// Aplica los defaults de indicadores financieros del proyecto (GG, utilidad,
/// mermas, herramientas, moneda, riesgo, descuento, IVA, UF/clp, USD/clp, tasa IVA)
/// tanto en el momento de crear un proyecto nuevo (<see cref="InitializeNewProject"/>)
/// como al abrir uno existente que todavía tiene esos campos sin valor
/// (<see cref="Apply"/>).
/// </summary>
internal static class ProjectFinancialDefaultsService
{
    /// <summary>
    /// Crea un proyecto nuevo (snapshot vacío + metadata de auditoría) desde cero,
    /// aplicando los defaults financieros de <paramref name="preferences"/> desde el
    /// arranque — no solo como fallback de campos vacíos. Punto de entrada único para
    /// el flujo "Nuevo proyecto"; el caller no debe aplicar defaults por su cuenta.
    /// </summary>
    public static void InitializeNewProject(
        BudgetProjectSession session,
        string userName,
        string userRole,
        UserPreferences preferences)
    {
        // The order of arguments must match the parameter order of NewProject; they are all
        // positional.
        session.NewProject(
            userName,
            userRole,
            preferences.DefaultGastosGeneralesPct,
            preferences.DefaultUtilidadPct,
            preferences.DefaultMermasPct,
            preferences.DefaultHerramientasPct,
            preferences.DefaultMoneda,
            preferences.DefaultRiesgoPct,
            preferences.DefaultDescuentoPct,
            preferences.DefaultIvaPct);
    }

    /// <summary>
    /// Fills only the financial fields the opened project still lacks; fields that already hold a
    /// value are kept. Exchange rates come from the local indicator cache, never from a live fetch.
    /// </summary>
    public static void Apply(
        BudgetProjectSession session,
        UserPreferences preferences,
        bool recordAvailableRates = false)
    {
        // A read-only session is left untouched, so opening a project in read-only mode never
        // changes it.
        if (session.IsReadOnly)
        {
            return;
        }

        var cache = EconomicIndicatorCache.TryRead();
        // A stale cache is dropped whole, so UF and USD are passed as null rather than old rates;
        // both come from the same fetch time.
        if (cache is not null && EconomicIndicatorCache.IsStale(cache.FetchedAt))
        {
            cache = null;
        }

        session.ApplyMissingFinancialDefaults(
            preferences,
            cache?.UfClp,
            cache?.UsdClp,
            cache?.FetchedAt,
            recordAvailableRates);
    }
}
