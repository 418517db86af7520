using System;

namespace MileTo;

/// <summary>
/// Constructor dependencies for <see cref="DashboardPresenter"/>.
/// Defined as a positional record so every collaborator is required and named
/// at the call site.
/// </summary>
public sealed record DashboardPresenterServices(
    IBudgetCalculationService BudgetCalculation,
    IPartidaCompletionService PartidaCompletion,
    IFinalReviewService FinalReview,
    DashboardExecutiveService Executive);

/// <summary>
/// Builds the dashboard state from a session or from data passed in; the alert summary from the
/// last build is kept so callers can read it without rebuilding.
/// </summary>
public sealed class DashboardPresenter
{
    private readonly DashboardPresenterServices services;
    private readonly BudgetProjectSession? session;
    /// <summary>
    /// Session state version at the last cache reset; it starts null, so the first build against a
    /// session always resets the cache.
    /// </summary>
    private int? lastBuiltStateVersion;

    public FinalReviewSummary? LastAlertSummary { get; private set; }
    public int? LastAlertTotalIssues { get; private set; }

    /// <summary>
    /// Without a session the incremental cache is never reset by this presenter, and the
    /// parameterless BuildPageState works on an empty project.
    /// </summary>
    public DashboardPresenter(DashboardPresenterServices services) : this(services, null)
    {
    }

    public DashboardPresenter(DashboardPresenterServices services, BudgetProjectSession? session)
    {
        this.services = services;
        this.session = session;
    }

    /// <summary>
    /// Invalida el resumen de alertas mantenido por el presenter.
    /// Debe llamarse cada vez que se carga un nuevo proyecto en
    /// <see cref="BudgetProjectSession"/> para evitar que los datos de un
    /// proyecto previo se sirvan en el nuevo.
    /// </summary>
    public void ClearAlertCache()
    {
        LastAlertSummary = null;
        LastAlertTotalIssues = null;
    }

    /// <summary>
    /// With no session, this builds from an empty project with version 0 and not dirty.
    /// </summary>
    public DashboardPageState BuildPageState()
    {
        var data = session?.Data ?? new ProjectFileData();
        return BuildPageState(
            data,
            session?.IsDirty ?? false,
            session?.StateVersion ?? 0);
    }

    public DashboardPageState BuildPageState(ProjectFileData data, bool isDirty = false, int stateVersion = 0)
    {
        data ??= new ProjectFileData();
        var cost = BuildCost(data);
        var alerts = BuildAlerts(data);
        var partidaCompletion = services.PartidaCompletion.Build(data.Itemizado, data.Cubicacion);
        var project = data.Proyecto ?? new ProjectInfoRow();
        // A blank or whitespace-only currency falls back to "CLP"; any other value is trimmed, so
        // " UF " becomes "UF".
        var currency = string.IsNullOrWhiteSpace(project.MonedaPresupuesto)
            ? "CLP"
            : project.MonedaPresupuesto.Trim();
        var executive = services.Executive.BuildViewModel(
            cost,
            alerts,
            data.Itemizado,
            project,
            currency);

        return new DashboardPageState(
            project,
            cost,
            alerts,
            partidaCompletion,
            executive,
            isDirty,
            stateVersion,
            AppClock.Now);
    }

    /// <summary>
    /// Shares the calculation service's incremental cache, so results within one state version can
    /// reuse partida work.
    /// </summary>
    public CostBreakdown BuildCost(ProjectFileData data)
    {
        data ??= new ProjectFileData();

        // El cache incremental per-partida se resetea una sola vez por
        // versión de estado de la sesión. Dentro de una misma versión el
        // cache se conserva.
        if (session is not null && lastBuiltStateVersion != session.StateVersion)
        {
            services.BudgetCalculation.ResetIncrementalCache();
            lastBuiltStateVersion = session.StateVersion;
        }

        var settings = BudgetSettings.FromProject(data.Proyecto);
        // The settings are enriched from the project data before the calculation, so the budget
        // sees the same inputs as the review in BuildAlerts.
        ExcelCostosBridge.EnrichFromProjectData(settings, data);

        return services.BudgetCalculation.CalculateBudget(
            data.Cubicacion,
            settings,
            data.Apus,
            data.Itemizado,
            data.OrdenesCambio);
    }

    public FinalReviewSummary BuildAlerts(ProjectFileData data)
    {
        data ??= new ProjectFileData();
        var settings = ExcelCostosBridge.EnrichFromProjectData(BudgetSettings.FromProject(data.Proyecto), data);
        var summary = services.FinalReview.Build(
            data.Itemizado,
            data.Materiales,
            data.Cubicacion,
            data.Apus,
            data.Proyecto,
            settings,
            null,
            data.Proyecto?.AntecedentesTecnicos);
        // Each call replaces the cached summary, so the last data built wins, even data that did
        // not come from the session.
        LastAlertSummary = summary;
        // Only blocking issues are counted here, not every issue in the summary.
        LastAlertTotalIssues = summary.BlockingCount;
        return summary;
    }
}
