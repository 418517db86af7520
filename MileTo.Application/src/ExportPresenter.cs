/*
 * Builds the export option lists and the export context from snapshots of the session's project.
 * The partida and area lists come from a fresh snapshot unless the caller passes one. BuildContext
 * narrows a snapshot to the chosen scope and attaches the offer settings. It then runs the
 * dashboard build over the scoped data to get the net sale total in UF and the review alerts.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

public sealed class ExportPresenterServices(DashboardPresenterServices dashboard)
{
    public DashboardPresenterServices Dashboard { get; } = dashboard ?? throw new ArgumentNullException(nameof(dashboard));
}

public sealed class ExportPresenter(ExportPresenterServices services, BudgetProjectSession session)
{
    private readonly ExportPresenterServices _services = services ?? throw new ArgumentNullException(nameof(services));
    private readonly BudgetProjectSession _session = session ?? throw new ArgumentNullException(nameof(session));
    /// <summary>
    /// Built without a session, so BuildCost never resets the calculation service's incremental
    /// cache on its own.
    /// </summary>
    private readonly DashboardPresenter _dashboard = new(services.Dashboard);

    public IReadOnlyList<ExportPartidaOption> BuildPartidaOptions()
    {
        return BuildPartidaOptions(_session.CreateSnapshot());
    }

    public IReadOnlyList<ExportPartidaOption> BuildPartidaOptions(ProjectFileData snapshot)
    {
        return ExportScopeService.BuildPartidaOptions(snapshot);
    }

    public IReadOnlyList<string> BuildAreaOptions()
    {
        return BuildAreaOptions(_session.CreateSnapshot());
    }

    public IReadOnlyList<string> BuildAreaOptions(ProjectFileData snapshot)
    {
        return ExportScopeService.BuildAreaOptions(snapshot);
    }

    public ExportProjectContext BuildContext(
        ExportScopeMode scopeMode,
        string? partidaId,
        string? area,
        OfferPdfSettings offerSettings,
        ExportCorporateThemeSettings corporateTheme,
        ExportReportTemplateSettings reportTemplate)
    {
        var snapshot = _session.CreateSnapshot();
        var data = ExportScopeService.ApplyScope(snapshot, scopeMode, partidaId, area);
        data.Proyecto.OfertaPdf = offerSettings;

        // Passes the session's dirty flag and state version, so the page state reflects the
        // session while costs and alerts come from the scoped data.
        var pageState = _dashboard.BuildPageState(data, _session.IsDirty, _session.StateVersion);
        return new ExportProjectContext
        {
            Data = data,
            CurrentProjectPath = _session.CurrentProjectPath,
            ExportedBy = _session.CurrentUserName,
            ExportedAt = AppClock.Now,
            OfferNetAmountUf = pageState.Cost.TotalVentaNetoUf,
            ReviewSummary = pageState.Alerts,
            CorporateTheme = corporateTheme,
            ReportTemplate = reportTemplate
        };
    }
}
