/*
 * Turns the budget session and a final review summary into dashboard view-model data: workflow
 * steps, alerts, next-step guidance, a readiness checklist, price validity, a version comparison,
 * a cost split and KPI cards. The session, shell navigation host and currency service are injected
 * once and only read. No other state is kept between calls. The steps from BuildWorkflow are meant
 * to be passed to DetermineNextStep, which works only from their titles and flags. Every
 * navigation command calls shell.RequestNavigate, and some are disabled while the empty state is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Dashboard;

public sealed class DashboardReadinessCoordinator
{
    private readonly BudgetProjectSession session;
    private readonly IShellNavigationHost shell;
    private readonly ICurrencyConversionService currency;

    public DashboardReadinessCoordinator(
        BudgetProjectSession session,
        IShellNavigationHost shell,
        ICurrencyConversionService currency)
    {
        this.session = session;
        this.shell = shell;
        this.currency = currency;
    }

    /// <summary>
    /// Builds six fixed steps, in order, from Proyecto to Exportar. A step is current when the
    /// previous step's condition holds and its own does not, so more than one can be current. For
    /// example, an unnamed project with partidas that still have empty takeoffs marks both Proyecto
    /// and Cubicación current. DetermineNextStep then takes the first.
    /// </summary>
    public List<DashboardWorkflowStepVm> BuildWorkflow(FinalReviewSummary review, bool showEmptyState)
    {
        var p = session.ProjectInfo;
        // Rows flagged EsTitulo are left out, so only real partidas are counted here and in
        // BuildReadiness.
        var partidasTotal = session.Itemizado.Count(x => !x.EsTitulo);
        // The default name "Proyecto sin nombre" counts as not filled in, the same as a blank
        // name.
        var projectCompleted = !string.IsNullOrWhiteSpace(p.Nombre) && p.Nombre != "Proyecto sin nombre";
        var hasData = partidasTotal > 0;
        // Takeoff and prices also require at least one partida, so an empty itemizado, where the
        // review counts are zero, never marks them done. Review readiness has no such guard.
        var takeoffReady = review.EmptyPartidas == 0 && partidasTotal > 0;
        var pricesReady = review.MaterialsWithoutPrice == 0 && partidasTotal > 0;
        var reviewReady = review.BlockingCount == 0 && review.CriticalCount == 0;
        var exportReady = review.ReadyToExport;

        // The Cubicación detail is clamped at zero: 10 partidas with 3 empty show "7 cubiertas",
        // and a larger empty count shows 0.
        var defs = new (string Title, string Detail, bool Done, bool Current, ShellRoute Route)[]
        {
            ("Proyecto", p.Nombre, projectCompleted, !projectCompleted, ShellRoute.Project),
            ("Itemizado", $"{partidasTotal:N0} partidas", hasData, projectCompleted && !hasData, ShellRoute.Itemized),
            ("Cubicación", $"{Math.Max(0, partidasTotal - review.EmptyPartidas):N0} cubiertas", takeoffReady, hasData && !takeoffReady, ShellRoute.Takeoff),
            ("Precios", review.MaterialsWithoutPrice > 0 ? $"{review.MaterialsWithoutPrice:N0} sin precio" : "Precios vigentes", pricesReady, takeoffReady && !pricesReady, ShellRoute.Prices),
            ("Revisión", DashboardCockpitComposer.BlockingLabel(review.BlockingCount), reviewReady, pricesReady && !reviewReady, ShellRoute.Review),
            ("Exportar", review.ReadyToExport ? "Listo" : "Bloqueado", exportReady, reviewReady && !exportReady, ShellRoute.OfferDocuments)
        };

        var steps = new List<DashboardWorkflowStepVm>(defs.Length);
        for (var i = 0; i < defs.Length; i++)
        {
            var (title, detail, done, current, route) = defs[i];
            // Index is 1-based. Each command captures its own route. The second lambda returns
            // false whenever showEmptyState was true when the list was built.
            steps.Add(new DashboardWorkflowStepVm
            {
                Index = i + 1,
                Title = title,
                Detail = detail,
                IsComplete = done,
                IsCurrent = current,
                IsLast = i == defs.Length - 1,
                NavigateCommand = new RelayCommand(() => shell.RequestNavigate(route), () => !showEmptyState)
            });
        }

        return steps;
    }

    /// <summary>
    /// Keeps at most 12 issues, highest severity first by the enum's value order. Warning is
    /// labelled "Mayor", and any severity other than the three named ones is labelled "Info".
    /// </summary>
    public List<DashboardAlertVm> BuildAlerts(FinalReviewSummary review)
    {
        var alerts = new List<DashboardAlertVm>();
        var ordered = review.Issues.OrderByDescending(x => x.Severity).Take(12);
        foreach (var issue in ordered)
        {
            // The category is copied to a local so that each command's lambda captures its own
            // issue's category.
            var category = issue.Category;
            alerts.Add(new DashboardAlertVm
            {
                Title = issue.Problem,
                Detail = issue.Recommendation,
                SeverityLabel = issue.Severity switch
                {
                    FinalReviewSeverity.Blocker => "Bloqueante",
                    FinalReviewSeverity.Critical => "Crítico",
                    FinalReviewSeverity.Warning => "Mayor",
                    _ => "Info",
                },
                Category = category,
                NavigateCommand = new RelayCommand(() =>
                {
                    // The route is resolved each time the command runs, not when the alert is
                    // built. The category goes through FinalReviewRouteResolver and then
                    // ShellRouteMapper.
                    var route = ShellRouteMapper.FromReviewTarget(FinalReviewRouteResolver.Resolve(category));
                    shell.RequestNavigate(route);
                })
            });
        }

        return alerts;
    }

    public DashboardNextStepResult DetermineNextStep(
        FinalReviewSummary review,
        IReadOnlyList<DashboardWorkflowStepVm> workflowSteps,
        string partidasReadyLabel)
    {
        // Picks the first current step, or else the last incomplete step, or else the last step.
        // For example, when all six are complete the choice is Exportar. The result is null only
        // for an empty list.
        var current = workflowSteps.FirstOrDefault(s => s.IsCurrent)
            ?? workflowSteps.LastOrDefault(s => !s.IsComplete)
            ?? workflowSteps.LastOrDefault();

        string nextStepTitle;
        string nextStepBreadcrumb;
        string nextStepCta;
        ShellRoute nextStepRoute;
        string nextStepExplanation;

        // Reached only with no steps, and falls back to generic text and the Takeoff route.
        if (current is null)
        {
            nextStepTitle = "Siguiente paso";
            nextStepBreadcrumb = partidasReadyLabel;
            nextStepCta = "Continuar";
            nextStepRoute = ShellRoute.Takeoff;
            nextStepExplanation = "Revise el flujo de producción para avanzar.";
        }
        else
        {
            // The "listo" title needs every step complete. Otherwise the lower-cased step title is
            // used, e.g. "Siguiente paso: cubicación".
            nextStepTitle = current.IsComplete && workflowSteps.All(s => s.IsComplete)
                ? "Proyecto listo para exportar"
                : $"Siguiente paso: {current.Title.ToLowerInvariant()}";
            nextStepBreadcrumb = $"{partidasReadyLabel} · {DashboardCockpitComposer.BlockingAlertPhrase(review.BlockingCount)}";
            // Pending blockers take priority over ReadyToExport when choosing the explanation
            // text.
            nextStepExplanation = review.BlockingCount > 0
                ? "Hay decisiones pendientes que afectan la oferta."
                : review.ReadyToExport
                    ? "El proyecto está listo para cerrar y exportar."
                    : "El proyecto avanza; continúe con el paso actual del flujo.";

            // Matches on the step titles produced by BuildWorkflow, so renaming a title there
            // sends that step to the default branch. "Precios" has no case of its own in the text
            // switch and gets the default text.
            nextStepCta = current.Title switch
            {
                "Proyecto" => "Completar proyecto",
                "Itemizado" => "Ir al itemizado",
                "Cubicación" => "Continuar cubicación",
                "APU/Costos" => "Completar APU",
                "Revisión" => "Ir a revisión",
                "Exportar" => "Cerrar oferta",
                _ => $"Continuar {current.Title.ToLowerInvariant()}"
            };

            // Any title not listed falls back to Takeoff, the same route as the null case.
            nextStepRoute = current.Title switch
            {
                "Proyecto" => ShellRoute.Project,
                "Itemizado" => ShellRoute.Itemized,
                "Cubicación" => ShellRoute.Takeoff,
                "Precios" => ShellRoute.Prices,
                "APU/Costos" => ShellRoute.Apu,
                "Revisión" => ShellRoute.Review,
                "Exportar" => ShellRoute.OfferDocuments,
                _ => ShellRoute.Takeoff
            };
        }

        // Uses the same descending order as BuildAlerts, so this is the first alert whenever
        // issues exist. The summary is filled even when the top issue is only a warning. No issues
        // gives false and empty strings.
        var topIssue = review.Issues.OrderByDescending(x => x.Severity).FirstOrDefault();
        var hasBlockingSummary = topIssue is not null;
        var blockingSummaryTitle = topIssue?.Problem ?? "";
        var blockingSummaryDetail = topIssue?.Recommendation ?? "";

        return new DashboardNextStepResult(
            nextStepTitle,
            nextStepBreadcrumb,
            nextStepExplanation,
            nextStepCta,
            nextStepRoute,
            hasBlockingSummary,
            blockingSummaryTitle,
            blockingSummaryDetail);
    }

    /// <summary>
    /// The contract gets the same partida count as BuildWorkflow, so both views count the same
    /// rows. The label reads, e.g., "7 de 10 partidas listas".
    /// </summary>
    public DashboardReadinessResult BuildReadiness(FinalReviewSummary review, bool showEmptyState)
    {
        var contract = DashboardReadinessContract.Build(
            totalPartidas: session.Itemizado.Count(x => !x.EsTitulo),
            emptyPartidas: review.EmptyPartidas,
            materialsWithoutPrice: review.MaterialsWithoutPrice,
            blockingCount: review.BlockingCount,
            criticalCount: review.CriticalCount);

        var offerPartidaCount = $"{contract.Listas:N0} de {contract.TotalPartidas:N0} partidas listas";

        var checklist = new List<DashboardOfferReadinessItemVm>();
        foreach (var row in DashboardCockpitComposer.BuildReadinessChecks(contract))
        {
            // Rows are routed by label text. Any label other than the three listed goes to Prices.
            var route = row.Label switch
            {
                "Datos del proyecto" => ShellRoute.Project,
                "Itemizado importado" => ShellRoute.Itemized,
                "Cubicación" => ShellRoute.Takeoff,
                _ => ShellRoute.Prices
            };

            // The brush is green only when Ok. Pending and other non-Ok rows are all amber.
            checklist.Add(new DashboardOfferReadinessItemVm
            {
                Label = row.Label,
                Detail = row.Status,
                IsComplete = row.Ok,
                IsWarning = row.Pending,
                StatusBrush = row.Ok ? DashboardKpiBrushes.Green : DashboardKpiBrushes.AmberRisk,
                NavigateCommand = new RelayCommand(() => shell.RequestNavigate(route), () => !showEmptyState),
            });
        }

        return new DashboardReadinessResult(
            contract,
            offerPartidaCount,
            contract.ListasPercent,
            review.BlockingCount,
            contract.RingPercent,
            checklist);
    }

    /// <summary>
    /// Materials with an unset date, default(DateTime), are left out entirely. With none dated, the
    /// result is "Sin datos" at 0%.
    /// </summary>
    public DashboardPriceValidityResult BuildPriceValidity()
    {
        var withDate = session.Materiales.Where(m => m.FechaPrecio != default(DateTime)).ToList();
        if (withDate.Count == 0)
            return new DashboardPriceValidityResult("Sin datos", "Asigne fechas en banco de precios", 0d);

        // Example: 8 dated materials, 6 of them not flagged for review, give "6/8 vigentes", "2
        // requieren revisión" and 75%. The six-month text is fixed here; the actual check is
        // whatever RequiereRevisionPrecio reports.
        var upToDate = withDate.Count(m => !m.RequiereRevisionPrecio);
        var validityPercent = Math.Min(100d, (upToDate * 100d) / withDate.Count);
        return new DashboardPriceValidityResult(
            $"{upToDate:N0}/{withDate.Count:N0} vigentes",
            upToDate == withDate.Count ? "Precios dentro del umbral de 6 meses" : $"{withDate.Count - upToDate:N0} requieren revisión",
            validityPercent);
    }

    public DashboardVersionComparisonResult BuildVersionComparison()
    {
        // Versions with the same creation date are ordered by code, ignoring case, so the last two
        // are picked the same way every time.
        var ordered = session.Versiones
            .OrderBy(v => v.FechaCreacion)
            .ThenBy(v => v.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Fewer than two versions is reported as not comparable, with a zero bar.
        if (ordered.Count < 2)
            return new DashboardVersionComparisonResult(false, "Sin versiones comparables", "Guarde al menos dos versiones del presupuesto", 0d);

        var previous = ordered[^2];
        var current = ordered[^1];
        var label = $"{previous.Codigo} → {current.Codigo}";
        // A zero or negative previous amount returns "comparable" with a zero bar, which avoids
        // dividing by it.
        if (previous.MontoVentaUf <= 0m)
            return new DashboardVersionComparisonResult(true, label, "Versión anterior sin monto registrado", 0d);

        // Example: 100 UF to 112 UF gives delta 12, a bar of 12 and "+12.0%", with the separator
        // set by culture. Changes within ±0.05% count as no change. The bar is capped at 100, so a
        // 250% rise shows as full.
        var delta = (current.MontoVentaUf - previous.MontoVentaUf) / previous.MontoVentaUf * 100m;
        var barPercent = Math.Min(100d, Math.Abs((double)delta));
        var caption = delta > 0.05m
            ? $"+{delta:N1}% en monto de venta"
            : delta < -0.05m
                ? $"{delta:N1}% en monto de venta"
                : "Sin variación relevante entre versiones";

        return new DashboardVersionComparisonResult(true, label, caption, barPercent);
    }

    /// <summary>
    /// Each share is a percentage of totalVenta, not of the four amounts added together, so they
    /// need not sum to 100. With venta 1000 and amounts 400/300/100/200, they are 40/30/10/20. A
    /// total of zero or less divides by 1 to avoid dividing by zero. Negative shares are clamped to
    /// 0.
    /// </summary>
    public DashboardCostDistributionResult BuildCostDistribution(
        decimal totalVenta,
        decimal materials,
        decimal labor,
        decimal go,
        decimal margin,
        string costMaterials,
        string costLabor,
        string costGo,
        string costMargin)
    {
        var denom = totalVenta <= 0m ? 1m : totalVenta;
        var pctMaterials = Math.Max(0m, materials / denom * 100m);
        var pctLabor = Math.Max(0m, labor / denom * 100m);
        var pctGo = Math.Max(0m, go / denom * 100m);
        var pctMargin = Math.Max(0m, margin / denom * 100m);

        // Star widths are relative and floored at 0.1, so every segment keeps a sliver and the bar
        // never has all-zero star widths.
        var segMats = new GridLength((double)Math.Max(pctMaterials, 0.1m), GridUnitType.Star);
        var segLabor = new GridLength((double)Math.Max(pctLabor, 0.1m), GridUnitType.Star);
        var segGo = new GridLength((double)Math.Max(pctGo, 0.1m), GridUnitType.Star);
        var segMargin = new GridLength((double)Math.Max(pctMargin, 0.1m), GridUnitType.Star);

        var breakdown = new List<DashboardCostShareVm>(4)
        {
            new()
            {
                Label = "Materiales", AmountLabel = costMaterials, PercentageLabel = $"{pctMaterials:N1}%",
                PercentageValue = (double)pctMaterials, Accent = DashboardExecutiveKpiAccent.Blue,
                AccentBrush = DashboardKpiBrushes.BlueDark, AccentSoftBrush = DashboardKpiBrushes.BlueSoft
            },
            new()
            {
                Label = "Mano de obra", AmountLabel = costLabor, PercentageLabel = $"{pctLabor:N1}%",
                PercentageValue = (double)pctLabor, Accent = DashboardExecutiveKpiAccent.RiskLow,
                AccentBrush = DashboardKpiBrushes.Cyan, AccentSoftBrush = DashboardKpiBrushes.GreenSoft
            },
            new()
            {
                Label = "Gastos Op. y otros", AmountLabel = costGo, PercentageLabel = $"{pctGo:N1}%",
                PercentageValue = (double)pctGo, Accent = DashboardExecutiveKpiAccent.RiskMedium,
                AccentBrush = DashboardKpiBrushes.Amber, AccentSoftBrush = DashboardKpiBrushes.AmberSoft
            },
            new()
            {
                Label = "Margen Bruto", AmountLabel = costMargin, PercentageLabel = $"{pctMargin:N1}%",
                PercentageValue = (double)pctMargin, Accent = DashboardExecutiveKpiAccent.RiskLow,
                AccentBrush = DashboardKpiBrushes.Green, AccentSoftBrush = DashboardKpiBrushes.GreenSoft
            }
        };

        return new DashboardCostDistributionResult(segMats, segLabor, segGo, segMargin, breakdown);
    }

    /// <summary>
    /// Only the name is checked, lower-cased, for substrings. Material keywords are tested first,
    /// so "Montaje de cable" becomes "Materiales". A null name gives "Otros".
    /// </summary>
    public static string GetCategoryForPartida(string item, string name)
    {
        var combined = (name ?? "").ToLowerInvariant();
        if (combined.Contains("conductor") || combined.Contains("cable") || combined.Contains("tubería") || combined.Contains("tuberia") ||
            combined.Contains("pvc") || combined.Contains("canaliz") || combined.Contains("artefacto") || combined.Contains("led") ||
            combined.Contains("enchufe") || combined.Contains("interruptor"))
            return "Materiales";

        if (combined.Contains("montaje") || combined.Contains("conexionado") || combined.Contains("instalac") || combined.Contains("mano de obra"))
            return "Mano de Obra";

        return "Otros";
    }

    /// <summary>
    /// Builds one card for each configured definition, picked out by the exact titles "TOTAL VENTA"
    /// and "PARTIDAS LISTAS" or any title containing "m²". It then always appends a MARGEN REAL
    /// card and a CONCENTRACIÓN A card.
    /// </summary>
    public List<DashboardKpiCardVm> BuildExecutiveKpis(
        DashboardPageState state,
        decimal valorUf,
        decimal totalVentaClp,
        bool hasVersionComparison,
        double versionDeltaPercent,
        int readinessPendientes,
        double partidasReadyPercent,
        string margenRealPctLabel,
        string costMargin,
        DashboardParetoSummary concentracion)
    {
        var kpis = new List<DashboardKpiCardVm>();
        var project = state.Project;

        string FormatMoney(decimal clp) =>
            currency.FormatMoneyFromClp(clp, project.MonedaPresupuesto, valorUf, project.TipoCambioUsdClp);

        static string FormatClp(decimal clp) => $"$ {clp:N0}";

        // True when the budget currency is CLP, ignoring case. When false, the CLP amount is added
        // to captions and the UF update button is shown on TOTAL VENTA.
        var primaryCurrencyCode = string.Equals(project.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

        foreach (var def in state.Executive.Kpis)
        {
            string value;
            string caption;

            if (def.Title == "TOTAL VENTA")
            {
                value = FormatMoney(totalVentaClp);
                caption = primaryCurrencyCode ? "Valor oficial" : FormatClp(totalVentaClp) + " · Valor oficial";
            }
            else if (def.Title.EndsWith("/ m²", StringComparison.OrdinalIgnoreCase) || def.Title.Contains("m²"))
            {
                // Needs a positive area. Example: 50,000,000 CLP over 500 m² gives 100,000 CLP/m²,
                // which is shown directly for CLP budgets or after conversion with valorUf
                // otherwise.
                if (project.MetrosCuadrados > 0)
                {
                    var clpPerM2 = totalVentaClp / project.MetrosCuadrados;
                    var ufPerM2 = PriceConversion.ClpToUf(clpPerM2, valorUf);
                    value = primaryCurrencyCode ? $"$ {clpPerM2:N0} / m²" : $"{ufPerM2:N3} UF / m²";
                    caption = primaryCurrencyCode ? "Total venta / m²" : $"$ {clpPerM2:N0} CLP/m² · Superficie";
                }
                else
                {
                    value = "Configurar m²";
                    caption = "Costo comercial por superficie";
                }
            }
            else
            {
                // Other cards show either the money amount from MoneyValueUf through FormatMoney
                // or their fixed text, with the configured caption.
                value = def.ValueKind == DashboardExecutiveKpiValueKind.Money
                    ? FormatMoney(def.MoneyValueUf ?? 0m)
                    : def.TextValue ?? "";
                caption = def.Caption;
            }

            // Only the PARTIDAS LISTAS card uses the pending count.
            var pendientes = def.Title == "PARTIDAS LISTAS" ? readinessPendientes : 0;

            string chipLabel;
            // The format puts an explicit sign on the delta, so 3.4 shows "+3.4% vs v. anterior"
            // and -1.2 shows "-1.2%…".
            if (def.Title == "TOTAL VENTA")
                chipLabel = hasVersionComparison ? $"{versionDeltaPercent:+0.0;-0.0;0.0}% vs v. anterior" : "Valor oficial";
            else if (def.Title == "PARTIDAS LISTAS" && pendientes > 0)
                chipLabel = $"{pendientes} pendientes";
            else if (def.Title == "PARTIDAS LISTAS")
                chipLabel = "Todo listo";
            else if (def.Title.Contains("m²"))
            {
                chipLabel = project.MetrosCuadrados > 0
                    ? $"{project.MetrosCuadrados:N0} m² útiles"
                    : "Configurar m²";
            }
            else
            {
                // The remaining cards say "Riesgo bajo" only for a RiskLow accent and otherwise
                // reuse TextValue as the chip text.
                chipLabel = def.Accent == DashboardExecutiveKpiAccent.RiskLow
                    ? "Riesgo bajo"
                    : def.TextValue ?? "";
            }

            // Medium risk maps to "warn", not "up".
            string chipKind = def.Accent switch
            {
                DashboardExecutiveKpiAccent.RiskLow => "up",
                DashboardExecutiveKpiAccent.RiskMedium => "warn",
                DashboardExecutiveKpiAccent.RiskHigh => "danger",
                _ => "mute",
            };

            // When a comparison exists, the sign of the delta overrides the accent-based chip kind
            // on TOTAL VENTA: zero or above is "up" and below zero is "danger".
            if (def.Title == "TOTAL VENTA" && hasVersionComparison)
                chipKind = versionDeltaPercent >= 0d ? "up" : "danger";

            // Only PARTIDAS LISTAS has a gauge. Both widths are floored at 0.001, so at 100% the
            // remaining column stays at 0.001 rather than zero.
            var gaugePercent = def.Title == "PARTIDAS LISTAS" ? partidasReadyPercent : 0d;
            var iconKind = def.Title == "TOTAL VENTA" ? "total"
                : def.Title == "PARTIDAS LISTAS" ? "listas"
                : def.Title.Contains("m²") ? "m2"
                : "riesgo";

            kpis.Add(new DashboardKpiCardVm
            {
                Title = def.Title,
                Value = value,
                Caption = caption,
                IsPrimary = def.IsPrimary,
                Accent = def.Accent,
                AccentBrush = DashboardKpiBrushes.ForAccent(def.Accent),
                AccentSoftBrush = DashboardKpiBrushes.ForAccentSoft(def.Accent),
                ChipLabel = chipLabel,
                ChipKind = chipKind,
                IconKind = iconKind,
                ShowUfUpdateButton = def.Title == "TOTAL VENTA" && !primaryCurrencyCode,
                GaugePercent = gaugePercent,
                GaugeFillWidth = new GridLength(Math.Max(0.001, gaugePercent), GridUnitType.Star),
                GaugeRemainWidth = new GridLength(Math.Max(0.001, 100d - gaugePercent), GridUnitType.Star)
            });
        }

        // The accent and chip come from state.Cost.MargenRealPct, while the displayed value is the
        // label passed in. At 10 or more it is low risk ("Saludable"), above 0 it is medium
        // ("Ajustado"), and otherwise it is high ("Bajo costo"). For example, 7.5 gives Ajustado.
        var margenPct = (double)state.Cost.MargenRealPct;
        var margenAccent = margenPct >= 10d
            ? DashboardExecutiveKpiAccent.RiskLow
            : margenPct > 0d ? DashboardExecutiveKpiAccent.RiskMedium : DashboardExecutiveKpiAccent.RiskHigh;

        kpis.Add(new DashboardKpiCardVm
        {
            Title = "MARGEN REAL",
            Value = margenRealPctLabel,
            Caption = costMargin + " · margen sobre la venta neta",
            Accent = margenAccent,
            AccentBrush = DashboardKpiBrushes.ForAccent(margenAccent),
            AccentSoftBrush = DashboardKpiBrushes.ForAccentSoft(margenAccent),
            ChipLabel = margenPct >= 10d ? "Saludable" : margenPct > 0d ? "Ajustado" : "Bajo costo",
            ChipKind = margenPct >= 10d ? "up" : margenPct > 0d ? "warn" : "danger",
            IconKind = "margen",
        });

        // Fifteen or fewer A-type partidas read as "Foco". This includes zero, which still shows
        // the "Aún sin partidas" caption.
        kpis.Add(new DashboardKpiCardVm
        {
            Title = "CONCENTRACIÓN A",
            Value = $"{concentracion.PctA:N1}%",
            Caption = concentracion.CountA > 0
                ? $"{concentracion.CountA} partidas cubren el 80% del costo directo"
                : "Aún sin partidas críticas Tipo A",
            Accent = DashboardExecutiveKpiAccent.Blue,
            AccentBrush = DashboardKpiBrushes.BlueDark,
            AccentSoftBrush = DashboardKpiBrushes.BlueSoft,
            ChipLabel = concentracion.CountA <= 15 ? "Foco" : "Dispersa",
            ChipKind = concentracion.CountA <= 15 ? "mute" : "warn",
            IconKind = "concentracion",
        });

        return kpis;
    }
}
