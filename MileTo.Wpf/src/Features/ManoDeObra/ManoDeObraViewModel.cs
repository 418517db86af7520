/*
 * Drives a labour-cost page: it builds monthly staffing per role ("cargo"), prices it, and
 * publishes the results as tables, KPI strings and chart bars. Load seeds the roles once from the
 * session's project data, or from built-in defaults. Every later change goes through Recalcular,
 * which rebuilds all derived output from CargosDef, the curve parameters and the per-cell
 * overrides. PersistToSession then writes roles, parameters and totals back to the project. Grid
 * edits can be applied at once (SetOverride) or staged and applied later on Apply or navigation
 * (Stage*, FlushStaffingEdits, TryDiscardChanges). Projection-task logic is handed to a
 * coordinator that reads and changes this object's state through internal members.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.ManoDeObra;

/// <summary>
/// ViewModel for the Mano de Obra page.
/// </summary>
public sealed class ManoDeObraViewModel : ViewModelBase, IRefreshablePage, IPageWithPendingChanges, IPageWithCommitChanges
{
    // Fallback salaries if not stored per project
    private static readonly Dictionary<string, decimal> DefaultSueldos = new()
    {
        ["M1"] = 750_000m,
        ["AA"] = 650_000m,
        ["AD"] = 1_237_500m,
        ["SV"] = 1_466_667m,
        ["CA"] = 916_667m,
        ["OT"] = 779_167m,
        ["BG"] = 595_833m,
        ["PR"] = 641_667m
    };
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly WpfUndoService? undo;
    /// <summary>
    /// Manual headcounts keyed "{cargoId}_{monthIndex}", with a zero-based month index. A key here
    /// wins over the curve or fixed value for that role and month in Recalcular, and it is the only
    /// source of the per-month lists that PersistToSession saves.
    /// </summary>
    private readonly Dictionary<string, int> cellOverrides = new();
    private bool canEdit;
    private bool isLoading;
    /// <summary>
    /// Set on the first Load that finds an open project, so roles are seeded and saved parameters
    /// read only once per instance. Later Loads only refresh UF, edit rights and totals.
    /// </summary>
    private bool hasLoaded;
    /// <summary>
    /// Tells PersistToSession whether the last totals come from a real calculation. Before the
    /// first Recalcular, stored project totals are only overwritten by positive values.
    /// </summary>
    private bool hasRecalculated;
    /// <summary>
    /// While true, OnEditorChanged returns at once, so rebuilding editors after a salary reset
    /// cannot set off a sync, recalculation and save for each editor.
    /// </summary>
    private bool suppressSalaryLoop;
    /// <summary>
    /// Totals from the last Recalcular, in CLP regardless of the UF view, written to the project by
    /// PersistToSession.
    /// </summary>
    private decimal lastTotalMoClp;
    private decimal lastTotalDirClp;
    private int peakHeadcount;
    private int totalMeses = 12;
    private decimal valorUf = 39_000m;
    private decimal leyesSocialesPct = 35m;
    private bool viewInUf;
    private string curvePreset = "bell";
    /// <summary>
    /// Set by any staged cell edit or staged dot pico. FlushStaffingEdits clears it and applies the
    /// staged state, and TryDiscardChanges throws the staged state away.
    /// </summary>
    private bool staffingEditsPending;
    /// <summary>
    /// Only one staged indirect dot pico is held. Staging another role replaces pendingDotCargo and
    /// pendingDotPico, so only the last one is applied on flush.
    /// </summary>
    private bool dotPicoPending;
    private string? pendingDotCargo;
    private int pendingDotPico;


    /// <summary>
    /// Chooses whether the chart shows headcount or headcount times 22. Changing it rebuilds the
    /// bars from the current Meses without recalculating costs.
    /// </summary>
    private bool isPersonasMode = true;
    public bool IsPersonasMode
    {
        get => isPersonasMode;
        set
        {
            if (SetProperty(ref isPersonasMode, value))
            {
                OnPropertyChanged(nameof(IsDiasHombreMode));
                RebuildChart(Meses);
            }
        }
    }

    public bool IsDiasHombreMode
    {
        get => !isPersonasMode;
        set => IsPersonasMode = !value;
    }

    private System.Windows.Thickness chartMeanLineMargin;
    public System.Windows.Thickness ChartMeanLineMargin
    {
        get => chartMeanLineMargin;
        private set => SetProperty(ref chartMeanLineMargin, value);
    }

    private System.Windows.Thickness chartMeanBadgeMargin;
    public System.Windows.Thickness ChartMeanBadgeMargin
    {
        get => chartMeanBadgeMargin;
        private set => SetProperty(ref chartMeanBadgeMargin, value);
    }

    private string chartMeanLabel = "Media: 0 pers.";
    public string ChartMeanLabel
    {
        get => chartMeanLabel;
        private set => SetProperty(ref chartMeanLabel, value);
    }

    private bool hasChartData;
    public bool HasChartData
    {
        get => hasChartData;
        private set => SetProperty(ref hasChartData, value);
    }

    /// <summary>
    /// Turns month data into stacked bar percentages scaled to the busiest month, and places the
    /// mean line. Example: totals 2, 6 and 10 give mean 6 and maxTotal 10. The line sits at 60, and
    /// a month with 4 directa and 2 indirecta gets DirPct 40 and IndPct 20.
    /// </summary>
    private void RebuildChart(MoMesInfo[] meses)
    {
        ChartBars.Clear();
        if (meses is null || meses.Length == 0)
        {
            HasChartData = false;
            return;
        }

        HasChartData = true;
        var mean = meses.Average(m => m.DotTotal);
        // The floor of 1 keeps the percentage divisions below from dividing by zero when every
        // month has no staff.
        var maxTotal = Math.Max(1, meses.Max(m => m.DotTotal));
        
        // Leave space for the "Media" labels
        var meanLineHeightPercent = maxTotal > 0 ? (100.0 * mean / maxTotal) : 0.0;
        // The line height is kept between 4 and 116. The mean can never exceed the max, so the
        // upper bound does not change it; the lower bound keeps a near-zero mean line visible.
        meanLineHeightPercent = Math.Max(4.0, Math.Min(116.0, meanLineHeightPercent));
        
        ChartMeanLineMargin = new System.Windows.Thickness(0, 0, 0, meanLineHeightPercent);
        // The badge bottom value is the line height minus 8, floored at 0. Example: a height of 60
        // gives 52, and a height of 5 gives 0.
        ChartMeanBadgeMargin = new System.Windows.Thickness(0, 0, 4, Math.Max(0.0, meanLineHeightPercent - 8.0));

        if (IsPersonasMode)
        {
            ChartMeanLabel = $"Media: {mean:F1} pers.";
            foreach (var m in meses)
            {
                var dirPct = 100.0 * m.DotDir / maxTotal;
                var indPct = 100.0 * m.DotInd / maxTotal;

                ChartBars.Add(new MoChartBarVm
                {
                    Label = $"M{m.Numero}",
                    DirPct = dirPct,
                    IndPct = indPct,
                    Tip = $"Mes {m.Numero} - {m.DotTotal} pers. ({m.DotDir} dir + {m.DotInd} ind) - {Fmt(m.CostoTotal)}"
                });
            }
        }
        else
        {
            // Man-day values are the headcounts multiplied by 22. The bar heights stay the same as
            // in person mode, because multiplying every value by the same factor leaves the ratios
            // unchanged.
            var meanDH = mean * 22.0;
            ChartMeanLabel = $"Media: {meanDH:F0} DH";
            foreach (var m in meses)
            {
                double totalDH = m.DotTotal * 22.0;
                double dirDH = m.DotDir * 22.0;
                double indDH = m.DotInd * 22.0;

                ChartBars.Add(new MoChartBarVm
                {
                    Label = $"M{m.Numero}",
                    DirPct = 100.0 * m.DotDir / maxTotal,
                    IndPct = 100.0 * m.DotInd / maxTotal,
                    Tip = $"Mes {m.Numero} - {totalDH:N0} DH ({dirDH:N0} dir + {indDH:N0} ind) - {Fmt(m.CostoTotal)}"
                });
            }
        }
        // These notifications are raised again together after the rebuild, so bindings refresh
        // even when SetProperty found a value unchanged.
        OnPropertyChanged(nameof(ChartMeanLabel));
        OnPropertyChanged(nameof(ChartMeanLineMargin));
        OnPropertyChanged(nameof(ChartMeanBadgeMargin));
        OnPropertyChanged(nameof(HasChartData));
    }
    private bool showEmptyState = true;

    /// <summary>
    /// Holds the role definitions for both groups, with EsDirecta deciding the group. Id keys the
    /// overrides and the editors; Tag is the short code shown and used for salary lookups.
    /// </summary>
    public MoCargoDef[] CargosDef { get; private set; } = Array.Empty<MoCargoDef>();
    public MoMesInfo[] Meses { get; private set; } = Array.Empty<MoMesInfo>();
    public MoTableRow[] DotacionRows { get; private set; } = Array.Empty<MoTableRow>();
    public MoCostRow[] CostRows { get; private set; } = Array.Empty<MoCostRow>();
    public ObservableCollection<MoCargoEditorVm> DirectaEditors { get; } = new();
    public ObservableCollection<MoCargoEditorVm> IndirectaEditors { get; } = new();
    public ObservableCollection<MoChartBarVm> ChartBars { get; } = new();

    /// <summary>
    /// Gets the session, workspace and undo service from the application host and hands them to the
    /// main constructor.
    /// </summary>
    public ManoDeObraViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.UndoService)
    {
    }

    /// <summary>
    /// The undo service is optional. Every undo call below uses ?., so when it is absent, changes
    /// are applied without an undo point.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public ManoDeObraViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService workspace, WpfUndoService? undo = null)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.undo = undo;
        // The coordinator is built with this instance so it can read and change staffing through
        // the internal members further down.
        _projectionCoordinator = new ManoDeObraProjectionCoordinator(this);
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // The editing commands can only run while CanEdit is true. The currency and open-project
        // commands have no such condition.
        ApplyCommand = new RelayCommand(ExecuteApply, () => CanEdit);
        ResetParamsCommand = new RelayCommand(ExecuteResetParams, () => CanEdit);
        ResetSueldosCommand = new RelayCommand(ExecuteResetSueldos, () => CanEdit);
        GuardarParamsComoDefaultCommand = new RelayCommand(ExecuteGuardarParamsComoDefault, () => CanEdit);
        GuardarSueldosComoDefaultCommand = new RelayCommand(ExecuteGuardarSueldosComoDefault, () => CanEdit);
        TakeProjectionCommand = new RelayCommand(ExecuteTakeProjection, () => CanEdit);
        ApplyAverageProjectionCommand = new RelayCommand(ExecuteApplyAverageProjection, () => CanEdit);
        AddDirectaCargoCommand = new RelayCommand(ExecuteAddDirectaCargo, () => CanEdit);
        AddIndirectaCargoCommand = new RelayCommand(ExecuteAddIndirectaCargo, () => CanEdit);
        SetCurrencyClpCommand = new RelayCommand(() => SetCurrency(false));
        SetCurrencyUfCommand = new RelayCommand(() => SetCurrency(true));
    }

    public ICommand OpenProjectCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand ResetParamsCommand { get; }
    public ICommand ResetSueldosCommand { get; }
    public ICommand GuardarParamsComoDefaultCommand { get; }
    public ICommand GuardarSueldosComoDefaultCommand { get; }
    public ICommand TakeProjectionCommand { get; }
    public ICommand ApplyAverageProjectionCommand { get; }
    public ICommand AddDirectaCargoCommand { get; }
    public ICommand AddIndirectaCargoCommand { get; }
    public ICommand SetCurrencyClpCommand { get; }
    public ICommand SetCurrencyUfCommand { get; }

    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }

    /// <summary>
    /// Whenever edit rights change, each of the nine commands gated on CanEdit has its
    /// CanExecuteChanged raised, so bound buttons enable or disable without waiting for a requery.
    /// </summary>
    public bool CanEdit
    {
        get => canEdit;
        private set
        {
            if (SetProperty(ref canEdit, value))
            {
                (ApplyCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ResetParamsCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ResetSueldosCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (GuardarParamsComoDefaultCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (GuardarSueldosComoDefaultCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (TakeProjectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ApplyAverageProjectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (AddDirectaCargoCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (AddIndirectaCargoCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Current effective UF value (session value or hardcoded fallback).</summary>
    public decimal ValorUF
    {
        get => valorUf;
        private set => SetProperty(ref valorUf, value);
    }

    /// <summary>
    /// Duration in months. Setting it reshapes the projection grid, recalculates and saves, and it
    /// also notifies TotalMonths, which reads the same field.
    /// </summary>
    public int TotalMeses
    {
        get => totalMeses;
        set
        {
            // Out-of-range input is clamped, not rejected. Example: 0 becomes 1 and 500 becomes
            // 120.
            value = Math.Clamp(value, 1, 120);
            if (SetProperty(ref totalMeses, value))
            {
                FitProjectionMonths();
                Recalcular();
                OnPropertyChanged(nameof(TotalMonths));
                PersistToSession();
            }
        }
    }

    /// <summary>
    /// A percentage from 0 to 100. Recalcular uses it as a fraction, so 35 becomes 0.35 and a base
    /// of 1,000,000 gets 350,000 added.
    /// </summary>
    public decimal LeyesSocialesPct
    {
        get => leyesSocialesPct;
        set
        {
            value = Math.Clamp(value, 0m, 100m);
            if (SetProperty(ref leyesSocialesPct, value))
            {
                Recalcular();
                PersistToSession();
            }
        }
    }

    /// <summary>Curve preset for direct staff: "bell" or "flat".</summary>
    public string CurvePreset
    {
        get => curvePreset;
        set
        {
            // Any value other than "flat", including null, becomes "bell". Changing the preset
            // only recalculates; the preset is not saved by PersistToSession.
            value = value == "flat" ? "flat" : "bell";
            if (SetProperty(ref curvePreset, value))
                Recalcular();
        }
    }

    /// <summary>Manual peak headcount for directa.</summary>
    public int PeakHeadcount
    {
        // Setting the peak also writes it to every directa role's DotPico. The curve in Recalcular
        // scales this peak month by month.
        get => peakHeadcount;
        set
        {
            value = Math.Clamp(value, 0, 500);
            if (SetProperty(ref peakHeadcount, value))
            {
                foreach (var c in CargosDef.Where(x => x.EsDirecta))
                    c.DotPico = value;
                Recalcular();
                PersistToSession();
            }
        }
    }

    public bool ViewInUf
    {
        get => viewInUf;
        set
        {
            // A request to switch to UF is turned into false when the budget currency is CLP, so
            // the view stays in CLP.
            if (value && !MuestraUf) value = false; // CLP-only budget: block UF toggle
            if (SetProperty(ref viewInUf, value))
            {
                OnPropertyChanged(nameof(IsClp));
                OnPropertyChanged(nameof(IsUf));
                Recalcular();
            }
        }
    }

    public bool IsClp => !viewInUf;
    public bool IsUf => viewInUf;

    /// <summary>False when the budget currency is CLP — UF toggle and UF subtexts are hidden.</summary>
    public bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    public string KpiTotalMo { get => kpiTotalMo; private set => SetProperty(ref kpiTotalMo, value); }
    public string KpiTotalMoSub { get => kpiTotalMoSub; private set => SetProperty(ref kpiTotalMoSub, value); }
    public string KpiBase { get => kpiBase; private set => SetProperty(ref kpiBase, value); }
    public string KpiBasePct { get => kpiBasePct; private set => SetProperty(ref kpiBasePct, value); }
    public string KpiLeyes { get => kpiLeyes; private set => SetProperty(ref kpiLeyes, value); }
    public string KpiLeyesPct { get => kpiLeyesPct; private set => SetProperty(ref kpiLeyesPct, value); }
    public string KpiDirecta { get => kpiDirecta; private set => SetProperty(ref kpiDirecta, value); }
    public string KpiDirectaSub { get => kpiDirectaSub; private set => SetProperty(ref kpiDirectaSub, value); }
    public string KpiDirectaPct { get => kpiDirectaPct; private set => SetProperty(ref kpiDirectaPct, value); }
    public string KpiIndirecta { get => kpiIndirecta; private set => SetProperty(ref kpiIndirecta, value); }
    public string KpiIndirectaSub { get => kpiIndirectaSub; private set => SetProperty(ref kpiIndirectaSub, value); }
    public string KpiIndirectaPct { get => kpiIndirectaPct; private set => SetProperty(ref kpiIndirectaPct, value); }
    public string KpiBaseTrend { get => kpiBaseTrend; private set => SetProperty(ref kpiBaseTrend, value); }
    public string KpiLeyesTrend { get => kpiLeyesTrend; private set => SetProperty(ref kpiLeyesTrend, value); }
    public string ExDirPico { get => exDirPico; private set => SetProperty(ref exDirPico, value); }
    public string ExDirSueldoProm { get => exDirSueldoProm; private set => SetProperty(ref exDirSueldoProm, value); }
    public string ExDirLeyVal { get => exDirLeyVal; private set => SetProperty(ref exDirLeyVal, value); }
    public string ExIndDur { get => exIndDur; private set => SetProperty(ref exIndDur, value); }
    public string ExIndRoles { get => exIndRoles; private set => SetProperty(ref exIndRoles, value); }
    public string ExIndSueldoProm { get => exIndSueldoProm; private set => SetProperty(ref exIndSueldoProm, value); }
    public string PeakLabel { get => peakLabel; private set => SetProperty(ref peakLabel, value); }
    public string TotalBarLabel { get => totalBarLabel; private set => SetProperty(ref totalBarLabel, value); }
    public string TotalBarSub { get => totalBarSub; private set => SetProperty(ref totalBarSub, value); }
    public string TotalBarValue { get => totalBarValue; private set => SetProperty(ref totalBarValue, value); }
    public string TotalBarUf { get => totalBarUf; private set => SetProperty(ref totalBarUf, value); }
    public string SumBase { get => sumBase; private set => SetProperty(ref sumBase, value); }
    public string SumLeyes { get => sumLeyes; private set => SetProperty(ref sumLeyes, value); }
    public string SumDirecta { get => sumDirecta; private set => SetProperty(ref sumDirecta, value); }
    public string SumIndirecta { get => sumIndirecta; private set => SetProperty(ref sumIndirecta, value); }
    public string SumPromMes { get => sumPromMes; private set => SetProperty(ref sumPromMes, value); }
    public string SumRight { get => sumRight; private set => SetProperty(ref sumRight, value); }
    public string FootDir { get => footDir; private set => SetProperty(ref footDir, value); }
    public string FootInd { get => footInd; private set => SetProperty(ref footInd, value); }
    public string CostHint { get => costHint; private set => SetProperty(ref costHint, value); }
    public string ChipMeses { get => chipMeses; private set => SetProperty(ref chipMeses, value); }
    public string ChipUf { get => chipUf; private set => SetProperty(ref chipUf, value); }

    // KPI / Summary strings
    private string kpiTotalMo = "$ 0";
    private string kpiTotalMoSub = "";
    private string kpiBase = "$ 0";
    private string kpiBasePct = "0% del total MO";
    private string kpiLeyes = "$ 0";
    private string kpiLeyesPct = "0% del total MO";
    private string kpiDirecta = "$ 0";
    private string kpiDirectaSub = "";
    private string kpiDirectaPct = "0% del total MO";
    private string kpiIndirecta = "$ 0";
    private string kpiIndirectaSub = "";
    private string kpiIndirectaPct = "0% del total MO";
    private string kpiBaseTrend = "";
    private string kpiLeyesTrend = "";
    private string exDirPico = "";
    private string exDirSueldoProm = "";
    private string exDirLeyVal = "";
    private string exIndDur = "";
    private string exIndRoles = "";
    private string exIndSueldoProm = "";
    private string peakLabel = "M4 - M8";
    private string totalBarLabel = "";
    private string totalBarSub = "";
    private string totalBarValue = "$ 0";
    private string totalBarUf = "";
    private string sumBase = "$ 0";
    private string sumLeyes = "$ 0";
    private string sumDirecta = "$ 0";
    private string sumIndirecta = "$ 0";
    private string sumPromMes = "$ 0";
    private string sumRight = "";
    private string footDir = "";
    private string footInd = "";
    private string costHint = "CLP · incluye 35% leyes";
    private string chipMeses = "12 meses";
    private string chipUf = "$ 37.998";

    /// <summary>
    /// Refresh and Load are the same operation. Edit rights and UF value are re-read on every call,
    /// even after seeding has already run.
    /// </summary>
    public void Refresh() => Load();

    /// <summary>
    /// With no open project it shows the empty state, turns off editing and stops. Otherwise it
    /// refreshes the UF value and seeds once, then recalculates. It saves only when applying a
    /// saved projection changed directa staffing.
    /// </summary>
    public void Load()
    {
        IsLoading = true;
        try
        {
            // The empty-state check comes first because CanEdit depends on it. A read-only session
            // still loads the data but keeps every editing command disabled.
            ShowEmptyState = !workspace.HasOpenProject;
            CanEdit = !ShowEmptyState && !session.IsReadOnly;

            if (ShowEmptyState)
            {
                return;
            }

            var changedDirectaFromProjection = false;

            // UF value from the session, with a hardcoded fallback
            ValorUF = session.ValorUfClp > 0 ? session.ValorUfClp : 39_000m;
            // MuestraUf is computed from the session's budget currency, so it is re-announced here
            // for when a different project is open.
            OnPropertyChanged(nameof(MuestraUf));
            if (!MuestraUf) ViewInUf = false;

            // The parameters are written to the fields directly, not through the setters. This
            // way, loading neither recalculates nor saves partway through, and the change
            // notifications are raised by hand.
            if (!hasLoaded)
            {
                hasLoaded = true;
                var pi = session.ProjectInfo;

                // Load parameters
                if (pi.MoDuracionMeses > 0)
                    totalMeses = Math.Clamp(pi.MoDuracionMeses, 1, 120);
                // Unlike the duration, the stored social-charges value is used as it is, clamped
                // to 0–100, with no fallback. A stored 0 therefore loads as 0%.
                leyesSocialesPct = Math.Clamp(pi.LeyesSocialesMoPct, 0m, 100m);
                OnPropertyChanged(nameof(TotalMeses));
                OnPropertyChanged(nameof(TotalMonths));
                OnPropertyChanged(nameof(LeyesSocialesPct));

                // Seed staff
                SeedCargos();
                // The order matters: roles must exist before projection tasks load, the projection
                // grid is fitted to the loaded duration, and only then can a saved projection be
                // applied to directa staffing.
                LoadProjectionTasks();
                FitProjectionMonths();
                changedDirectaFromProjection = ApplySavedProjectionToDirecta();
            }

            // The save, when one happens, comes after Recalcular so it writes the totals that were
            // just computed.
            Recalcular();
            if (changedDirectaFromProjection)
                PersistToSession();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds everything derived: monthly headcount per role, costs, the staffing and cost
    /// tables, KPI strings, editor figures and the chart. It does nothing while no roles are
    /// loaded.
    /// </summary>
    public void Recalcular()
    {
        // CargosDef is empty until the first seeding, so calls from setters before Load return
        // here.
        if (CargosDef.Length == 0) return;

        var meses = totalMeses;
        var vUf = valorUf;
        var leyes = leyesSocialesPct / 100m;
        var directa = CargosDef.Where(c => c.EsDirecta).ToArray();
        var indirecta = CargosDef.Where(c => !c.EsDirecta).ToArray();

        foreach (var cargo in directa)
        {
            // A directa role with no peak of its own takes the page-wide peak. This only changes
            // the shown DotPico, because the curve below uses peakHeadcount either way.
            if (cargo.DotPico <= 0 && peakHeadcount > 0)
                cargo.DotPico = peakHeadcount;
        }

        // Curve phases: ramp-up (25%), peak (40%), ramp-down (rest)
        var rampUp = Math.Max(1, (int)Math.Round(meses * 0.25));
        // Example with 12 months: ramp-up is round(3) = 3 and peak is round(4.8) = 5, leaving a
        // ramp-down of 4, with the peak from M4 to M8. Math.Round rounds halves to even, so 10
        // months give a ramp-up of 2, not 3. With 1 month, ramp-up and peak are each forced to 1.
        var peak = Math.Max(1, (int)Math.Round(meses * 0.4));
        var rampDown = Math.Max(0, meses - rampUp - peak);
        var peakStart = rampUp + 1;
        var peakEnd = rampUp + peak;

        var mesInfos = new MoMesInfo[meses];
        var dotacionPorCargo = new Dictionary<string, int[]>();
        foreach (var cargo in CargosDef)
            dotacionPorCargo[cargo.Id] = new int[meses];

        decimal totalBase = 0m, totalLeyes = 0m, total = 0m, totalDir = 0m, totalInd = 0m;

        // Each month's directa headcount comes from its phase factor, and each role's value is an
        // override if one exists, else the curve, else the fixed DotPico.
        for (var i = 0; i < meses; i++)
        {
            double factor;
            string fase;
            if (i < rampUp)
            {
                // Ramp-up rises linearly to 1. Example with a ramp-up of 3 and a peak of 10:
                // months 1–3 give round(3.33) = 3, round(6.67) = 7 and 10.
                factor = (i + 1d) / rampUp;
                fase = "ramp-up";
            }
            else if (i < rampUp + peak)
            {
                factor = 1d;
                fase = "peak";
            }
            else
            {
                // Ramp-down falls without reaching 0. Example with a ramp-down of 4 and a peak of
                // 10: factors 0.8, 0.6, 0.4 and 0.2 give 8, 6, 4 and 2.
                factor = 1d - (i - rampUp - peak + 1d) / (rampDown + 1);
                fase = "ramp-down";
            }

            // In flat mode every month uses the full peak and the phase factor is ignored,
            // although the phase label is still recorded.
            var flat = curvePreset == "fixed" || curvePreset == "flat";
            var dotDirecta = flat ? peakHeadcount : (int)Math.Round(factor * peakHeadcount);

            foreach (var cargo in CargosDef)
            {
                // An override replaces the value for that one cell only. Indirecta roles without
                // overrides keep the same DotPico in every month.
                if (cellOverrides.TryGetValue($"{cargo.Id}_{i}", out var manual))
                    dotacionPorCargo[cargo.Id][i] = manual;
                else if (cargo.EsDirecta)
                    dotacionPorCargo[cargo.Id][i] = dotDirecta;
                else
                    dotacionPorCargo[cargo.Id][i] = cargo.DotPico;
            }

            // Directa cost is salary times headcount. Indirecta cost is also scaled by
            // FraccionObra. Example: 3 people at 750,000 with 35% charges give a base of
            // 2,250,000, charges of 787,500 and a cost of 3,037,500.
            var baseDir = directa.Sum(c => c.SueldoBase * dotacionPorCargo[c.Id][i]);
            var baseInd = indirecta.Sum(c => c.SueldoBase * c.FraccionObra * dotacionPorCargo[c.Id][i]);
            var leyesDir = baseDir * leyes;
            var leyesInd = baseInd * leyes;
            var baseMes = baseDir + baseInd;
            var leyesMes = leyesDir + leyesInd;
            var costoMes = baseMes + leyesMes;
            var dotDir = directa.Sum(c => dotacionPorCargo[c.Id][i]);
            var dotInd = indirecta.Sum(c => dotacionPorCargo[c.Id][i]);

            totalBase += baseMes;
            totalLeyes += leyesMes;
            total += costoMes;
            totalDir += baseDir + leyesDir;
            totalInd += baseInd + leyesInd;

            mesInfos[i] = new MoMesInfo
            {
                Numero = i + 1,
                Fase = fase,
                DotDir = dotDir,
                DotInd = dotInd,
                CostoStr = Fmt(costoMes),
                CostoTotal = costoMes
            };
        }
        Meses = mesInfos;

        var sueldoDir = directa.Sum(c => c.SueldoBase);
        var sueldoInd = indirecta.Sum(c => c.SueldoBase * c.FraccionObra);

        // Staffing table: directa
        var rows = new List<MoTableRow>();
        // The directa badge adds up the stored DotPico values, not the busiest month of the curve.
        // That busiest month is reported separately in ExDirPico.
        var picoDir = directa.Sum(c => c.DotPico);
        rows.Add(new MoTableRow { IsGroupHeader = true, GroupLabel = "MO Directa", GroupBadge = $"{picoDir} pico", GroupBadgeType = "dir" });
        foreach (var cargo in directa)
        {
            var dots = dotacionPorCargo[cargo.Id];
            var totalCargo = 0m;
            for (var i = 0; i < meses; i++)
                totalCargo += cargo.SueldoBase * dots[i] * (1m + leyes);

            rows.Add(new MoTableRow
            {
                Tag = cargo.Tag,
                CargoId = cargo.Id,
                Nombre = cargo.Nombre,
                EsDirecta = true,
                DotPico = cargo.DotPico,
                DotacionStr = cargo.DotPico.ToString(CultureInfo.InvariantCulture),
                SueldoBaseStr = Fmt(cargo.SueldoBase),
                FraccionStr = "—",
                LeyesStr = Fmt(cargo.SueldoBase * leyes),
                TotalMensualStr = Fmt(cargo.SueldoBase * (1m + leyes)),
                Dotaciones = dots,
                TotalStr = Fmt(totalCargo)
            });
        }

        // Monthly directa headcounts and the total cost across months for the subtotal row. The
        // cost matches totalDir because it uses the same product per cell.
        var dotDirMes = new int[meses];
        var costoDirTotal = 0m;
        for (var i = 0; i < meses; i++)
        {
            dotDirMes[i] = directa.Sum(c => dotacionPorCargo[c.Id][i]);
            costoDirTotal += directa.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase * (1m + leyes));
        }
        rows.Add(new MoTableRow
        {
            IsSubtotal = true,
            EsDirecta = true,
            Tag = "",
            Nombre = "Subtotal MO Directa",
            DotPico = picoDir,
            DotacionStr = picoDir.ToString(CultureInfo.InvariantCulture),
            SueldoBaseStr = Fmt(sueldoDir),
            FraccionStr = "—",
            LeyesStr = Fmt(sueldoDir * leyes),
            TotalMensualStr = Fmt(sueldoDir * (1m + leyes)),
            Dotaciones = dotDirMes,
            TotalStr = Fmt(costoDirTotal)
        });

        // Staffing table: indirecta
        var picoInd = indirecta.Sum(c => c.DotPico);
        rows.Add(new MoTableRow { IsGroupHeader = true, GroupLabel = "MO Indirecta", GroupBadge = $"{picoInd} roles fijos", GroupBadgeType = "ind" });
        foreach (var cargo in indirecta)
        {
            var dots = dotacionPorCargo[cargo.Id];
            var sueldoEfectivo = cargo.SueldoBase * cargo.FraccionObra;
            var totalCargo = 0m;
            for (var i = 0; i < meses; i++)
                totalCargo += sueldoEfectivo * dots[i] * (1m + leyes);

            // Part-time indirecta roles show their fraction in the headcount column; others show
            // DotPico times fraction. Example: a fraction of 0.5 shows "0,5", and 2 people at a
            // fraction of 1 show "2".
            var dotacionStr = cargo.FraccionObra > 0m && cargo.FraccionObra < 1m
                ? cargo.FraccionObra.ToString("0.##", CultureInfo.GetCultureInfo("es-CL"))
                : (cargo.DotPico * cargo.FraccionObra).ToString("0.##", CultureInfo.GetCultureInfo("es-CL"));
            // When the formatted value is "0", it becomes "0" if the fraction is 0 and otherwise
            // the plain DotPico. Example: DotPico 0 with a fraction of 1 still ends as "0".
            if (string.IsNullOrWhiteSpace(dotacionStr) || dotacionStr == "0")
                dotacionStr = cargo.FraccionObra == 0m ? "0" : cargo.DotPico.ToString(CultureInfo.InvariantCulture);

            rows.Add(new MoTableRow
            {
                Tag = cargo.Tag,
                CargoId = cargo.Id,
                Nombre = cargo.Nombre,
                EsDirecta = false,
                DotPico = cargo.DotPico,
                DotacionStr = dotacionStr,
                SueldoBaseStr = Fmt(sueldoEfectivo),
                FraccionObra = cargo.FraccionObra,
                FraccionStr = FraccionStr(cargo.FraccionObra),
                LeyesStr = Fmt(sueldoEfectivo * leyes),
                TotalMensualStr = Fmt(sueldoEfectivo * (1m + leyes)),
                Dotaciones = dots,
                TotalStr = Fmt(totalCargo)
            });
        }

        var dotIndMes = new int[meses];
        var costoIndTotal = 0m;
        for (var i = 0; i < meses; i++)
        {
            dotIndMes[i] = indirecta.Sum(c => dotacionPorCargo[c.Id][i]);
            costoIndTotal += indirecta.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase * c.FraccionObra * (1m + leyes));
        }
        rows.Add(new MoTableRow
        {
            IsSubtotal = true,
            EsDirecta = false,
            Tag = "",
            Nombre = "Subtotal MO Indirecta",
            DotPico = picoInd,
            DotacionStr = picoInd.ToString(CultureInfo.InvariantCulture),
            SueldoBaseStr = Fmt(sueldoInd),
            FraccionStr = "—",
            LeyesStr = Fmt(sueldoInd * leyes),
            TotalMensualStr = Fmt(sueldoInd * (1m + leyes)),
            Dotaciones = dotIndMes,
            TotalStr = Fmt(costoIndTotal)
        });

        var dotTotalMes = new int[meses];
        for (var i = 0; i < meses; i++)
            dotTotalMes[i] = dotDirMes[i] + dotIndMes[i];

        // The grand-total headcount is the busiest month's combined headcount, not a sum of peaks.
        // Example: monthly totals 5, 9 and 7 give 9.
        var maxDotacion = dotTotalMes.Length != 0 ? dotTotalMes.Max() : 0;
        rows.Add(new MoTableRow
        {
            IsGrandTotal = true,
            Tag = "",
            Nombre = "Total dotación",
            DotPico = maxDotacion,
            DotacionStr = maxDotacion.ToString(CultureInfo.InvariantCulture),
            SueldoBaseStr = Fmt(sueldoDir + sueldoInd),
            FraccionStr = "—",
            LeyesStr = Fmt((sueldoDir + sueldoInd) * leyes),
            TotalMensualStr = Fmt((sueldoDir + sueldoInd) * (1m + leyes)),
            Dotaciones = dotTotalMes,
            TotalStr = Fmt(total)
        });
        DotacionRows = rows.ToArray();

        // These totals feed PersistToSession. hasRecalculated lets it overwrite stored totals,
        // including with 0.
        lastTotalMoClp = total;
        lastTotalDirClp = totalDir;
        hasRecalculated = true;

        // Cost table
        CostRows = new[]
        {
            new MoCostRow
            {
                // The Base, Leyes and Total columns show one person's monthly cost per group.
                // CostosStr holds each month's actual cost from the computed headcounts, and
                // TotalFinalStr the total over the whole duration.
                Label = "MO Directa (base + leyes)",
                Tag = "dir",
                BaseStr = Fmt(sueldoDir),
                LeyesStr = Fmt(sueldoDir * leyes),
                TotalStr = Fmt(sueldoDir * (1m + leyes)),
                CostosStr = mesInfos.Select((_, i) => Fmt(directa.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase * (1m + leyes)))).ToArray(),
                TotalFinalStr = Fmt(totalDir)
            },
            new MoCostRow
            {
                Label = "MO Indirecta (base + leyes)",
                Tag = "ind",
                BaseStr = Fmt(sueldoInd),
                LeyesStr = Fmt(sueldoInd * leyes),
                TotalStr = Fmt(sueldoInd * (1m + leyes)),
                CostosStr = mesInfos.Select((_, i) => Fmt(indirecta.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase * c.FraccionObra * (1m + leyes)))).ToArray(),
                TotalFinalStr = Fmt(totalInd)
            },
            new MoCostRow
            {
                IsSubtotal = true,
                Label = "Sueldos base",
                Tag = "base",
                BaseStr = Fmt(sueldoDir + sueldoInd),
                LeyesStr = "—",
                TotalStr = Fmt(sueldoDir + sueldoInd),
                CostosStr = mesInfos.Select((_, i) =>
                    Fmt(directa.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase) +
                        indirecta.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase * c.FraccionObra))).ToArray(),
                TotalFinalStr = Fmt(totalBase)
            },
            new MoCostRow
            {
                IsSubtotal = true,
                Label = $"Leyes sociales ({Math.Round(leyesSocialesPct)}%)",
                Tag = "leyes",
                BaseStr = "—",
                LeyesStr = Fmt((sueldoDir + sueldoInd) * leyes),
                TotalStr = Fmt((sueldoDir + sueldoInd) * leyes),
                CostosStr = mesInfos.Select((_, i) =>
                    Fmt((directa.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase) +
                         indirecta.Sum(c => dotacionPorCargo[c.Id][i] * c.SueldoBase * c.FraccionObra)) * leyes)).ToArray(),
                TotalFinalStr = Fmt(totalLeyes)
            },
            new MoCostRow
            {
                IsGrandTotal = true,
                Label = "Total mes",
                BaseStr = Fmt(sueldoDir + sueldoInd),
                LeyesStr = Fmt((sueldoDir + sueldoInd) * leyes),
                TotalStr = Fmt((sueldoDir + sueldoInd) * (1m + leyes)),
                CostosStr = mesInfos.Select(m => m.CostoStr).ToArray(),
                TotalFinalStr = Fmt(total)
            }
        };

        // KPIs and summaries
        var pctBase = total > 0 ? totalBase / total * 100m : 0m;
        // Each share is guarded against a zero total, so a project with no staff shows 0% instead
        // of failing with a division error.
        var pctLeyes = total > 0 ? totalLeyes / total * 100m : 0m;
        var pctDir = total > 0 ? totalDir / total * 100m : 0m;
        var pctInd = total > 0 ? totalInd / total * 100m : 0m;
        var promMes = meses > 0 ? total / meses : 0m;
        var promSueldoDir = directa.Length != 0 ? directa.Average(c => c.SueldoBase) : 0m;
        var promSueldoInd = indirecta.Length != 0 ? indirecta.Average(c => c.SueldoBase * c.FraccionObra) : 0m;
        var picoDirMes = dotDirMes.Length != 0 ? dotDirMes.Max() : 0;

        KpiTotalMo = Fmt(total);
        KpiTotalMoSub = $"{meses} meses - pico {peakHeadcount} pers.";
        KpiBase = Fmt(totalBase);
        KpiBasePct = $"{pctBase:N1}% del total MO";
        KpiLeyes = Fmt(totalLeyes);
        KpiLeyesPct = $"{pctLeyes:N1}% del total MO";
        KpiDirecta = Fmt(totalDir);
        KpiDirectaSub = $"{directa.Length} cargos - variable";
        KpiDirectaPct = $"{pctDir:N1}% del total";
        KpiIndirecta = Fmt(totalInd);
        KpiIndirectaSub = $"{indirecta.Length} roles - fijo";
        KpiIndirectaPct = $"{pctInd:N1}% del total";
        KpiBaseTrend = "Base imponible";
        KpiLeyesTrend = $"{Math.Round(leyesSocialesPct)}% leyes";
        ExDirPico = $"{picoDirMes} pers.";
        ExDirSueldoProm = FmtClp(promSueldoDir);
        ExDirLeyVal = FmtClp(promSueldoDir * leyes);
        ExIndDur = $"{meses} meses";
        ExIndRoles = $"{indirecta.Length}";
        ExIndSueldoProm = FmtClp(promSueldoInd);
        PeakLabel = $"M{peakStart} – M{peakEnd}";
        ChipMeses = $"{meses} meses";
        ChipUf = FmtClp(vUf);
        CostHint = (viewInUf ? "UF" : "CLP") + $" - incluye {Math.Round(leyesSocialesPct)}% leyes";
        TotalBarLabel = $"Costo total mano de obra - {meses} meses";
        TotalBarSub = $"Directa {pctDir:N1}% - Indirecta {pctInd:N1}% - Curva {(curvePreset == "flat" ? "plana" : "campana")} - Pico M{peakStart}–M{peakEnd}";
        TotalBarValue = Fmt(total);
        // The secondary figure is in the other currency: CLP when viewing UF, UF when viewing CLP
        // and the budget allows UF, and empty for CLP-only budgets.
        TotalBarUf = viewInUf ? FmtClp(total) : MuestraUf ? FmtUf(total, vUf) : "";
        SumBase = Fmt(totalBase);
        SumLeyes = Fmt(totalLeyes);
        SumDirecta = Fmt(totalDir);
        SumIndirecta = Fmt(totalInd);
        SumPromMes = Fmt(promMes);
        // When viewing UF, only the grand total is converted; the monthly average is always shown
        // in CLP.
        SumRight = viewInUf
            ? FmtUf(total, vUf) + "  -  " + FmtClp(promMes) + "/mes"
            : FmtClp(total) + "  -  " + FmtClp(promMes) + "/mes";
        FootDir = FmtClp(promSueldoDir) + " - " + FmtClp(promSueldoDir * (1m + leyes));
        FootInd = FmtClp(promSueldoInd) + " - " + FmtClp(promSueldoInd * (1m + leyes));

        // Editors show salary plus charges, so they must be updated after every change in the
        // charges percentage.
        foreach (var editor in DirectaEditors.Concat(IndirectaEditors))
            editor.UpdateConLeyes(leyes);

        // The chart is rebuilt from this month array after it has been stored in Meses, so the
        // chart and the tables show the same numbers.
        RebuildChart(mesInfos);
        OnPropertyChanged(nameof(CargosDef));
        OnPropertyChanged(nameof(Meses));
        OnPropertyChanged(nameof(DotacionRows));
        OnPropertyChanged(nameof(CostRows));
    }

    /// <summary>
    /// Owns the projection-task state and logic. The public projection members below pass straight
    /// through to it.
    /// </summary>
    private readonly ManoDeObraProjectionCoordinator _projectionCoordinator;

    public MoProjectionTaskVm[] ProjectionTasks => _projectionCoordinator.ProjectionTasks;

    public bool IsApplyingProjection => _projectionCoordinator.IsApplyingProjection;

    internal BudgetProjectSession Session => session;

    internal IProjectWorkspaceService Workspace => workspace;

    /// <summary>
    /// The coordinator receives the live dictionary, so its changes show up in the next Recalcular
    /// and PersistToSession.
    /// </summary>
    internal Dictionary<string, int> CellOverrides => cellOverrides;

    /// <summary>Internal peak headcount setter for coordinator. Does NOT auto-persist or re-trigger.</summary>
    internal int InternalPeakHeadcount
    {
        // Unlike PeakHeadcount, this also leaves the directa DotPico values untouched and raises
        // no PeakHeadcount notification; the coordinator must do both when it needs them.
        get => peakHeadcount;
        set => peakHeadcount = value;
    }

    /// <summary>
    /// These let the coordinator reach the protected notification and the private recalculation and
    /// save steps without making them public.
    /// </summary>
    internal void TriggerPropertyChanged(string name) => OnPropertyChanged(name);
    internal void TriggerRecalcular() => Recalcular();
    internal void TriggerPersistToSession() => PersistToSession();

    private void LoadProjectionTasks() => _projectionCoordinator.LoadProjectionTasks();

    private bool ApplySavedProjectionToDirecta() => _projectionCoordinator.ApplySavedProjectionToDirecta();

    public void FitProjectionMonths() => _projectionCoordinator.FitProjectionMonths();

    public void AddProjectionTask(string? name = null) => _projectionCoordinator.AddProjectionTask(name);

    public void RemoveProjectionTask(string id) => _projectionCoordinator.RemoveProjectionTask(id);

    public void RenameProjectionTask(string id, string name) => _projectionCoordinator.RenameProjectionTask(id, name);

    public bool SetProjectionQuantity(string id, int monthIndex, int value) => _projectionCoordinator.SetProjectionQuantity(id, monthIndex, value);

    public void FlushProjectionEdits() => _projectionCoordinator.FlushProjectionEdits();

    public int ProjectionMonthTotal(int monthIndex) => _projectionCoordinator.ProjectionMonthTotal(monthIndex);

    public double ProjectionMonthlyAverage() => _projectionCoordinator.ProjectionMonthlyAverage();

    public int ProjectionMonthlyAverageRounded() => _projectionCoordinator.ProjectionMonthlyAverageRounded();

    public bool ProjectionMonthIsPeak(int monthIndex) => _projectionCoordinator.ProjectionMonthIsPeak(monthIndex);

    /// <summary>
    /// Reads the same field as TotalMeses; the TotalMeses setter raises a notification for it.
    /// </summary>
    public int TotalMonths => totalMeses;

    /// <summary>
    /// Copies the editors' values into the role definitions before recalculating, so unsynced
    /// editor text is included in the saved result.
    /// </summary>
    private void ExecuteApply()
    {
        if (!CanEdit) return;
        SyncEditorsToCargos();
        Recalcular();
        PersistToSession();
    }

    /// <summary>
    /// Restores duration, charges and curve from the user's saved defaults, falling back to 12
    /// months, 35% and "bell". It then clears all overrides and every role's dot pico, indirecta
    /// included.
    /// </summary>
    private void ExecuteResetParams()
    {
        if (!CanEdit) return;
        // Each setter below may recalculate and save on its own when its value changes; the final
        // Recalcular and PersistToSession cover the case where none did.
        var defaults = MileTo.Wpf.Infrastructure.WpfAppHost.Current?.UserPreferencesStore?.Load();
        TotalMeses = defaults?.DefaultMoDuracionMeses > 0 ? defaults.DefaultMoDuracionMeses : 12;
        LeyesSocialesPct = defaults?.DefaultLeyesSocialesMoPct > 0 ? defaults.DefaultLeyesSocialesMoPct : 35m;
        CurvePreset = !string.IsNullOrWhiteSpace(defaults?.DefaultMoCurvePreset) ? defaults.DefaultMoCurvePreset : "bell";
        cellOverrides.Clear();
        // The field is zeroed directly because the PeakHeadcount setter would also recalculate and
        // save before the overrides and dot picos are cleared.
        peakHeadcount = 0;
        OnPropertyChanged(nameof(PeakHeadcount));
        foreach (var c in CargosDef) c.DotPico = 0;
        RebuildEditors();
        Recalcular();
        PersistToSession();
    }

    /// <summary>Saves current parameters (duration, leyes sociales, curve) as global defaults in user preferences.</summary>
    private void ExecuteGuardarParamsComoDefault()
    {
        // With no preferences store, the values are built but not saved, and the confirmation
        // dialog is still shown.
        var store = MileTo.Wpf.Infrastructure.WpfAppHost.Current?.UserPreferencesStore;
        var prefs = store?.Load() ?? new UserPreferences();
        prefs.DefaultMoDuracionMeses   = TotalMeses;
        prefs.DefaultLeyesSocialesMoPct = LeyesSocialesPct;
        prefs.DefaultMoCurvePreset     = CurvePreset;
        store?.Save(prefs);
        MileTo.Wpf.Infrastructure.WpfDialogService.Info(
            "Parámetros guardados",
            $"Se guardaron los parámetros de Mano de Obra en preferencias globales:\n" +
            $"• Duración: {TotalMeses} meses\n" +
            $"• Leyes Sociales: {LeyesSocialesPct:N1}%\n" +
            $"• Curva: {CurvePreset}\n" +
            $"Se conservarán en actualizaciones y se aplicarán a nuevos presupuestos.");
    }

    /// <summary>
    /// Each role's salary is looked up in this order: preferences by Tag, preferences by Id, the
    /// built-in table by Tag, then by Id. A role found in none of them keeps its current salary.
    /// </summary>
    private void ExecuteResetSueldos()
    {
        if (!CanEdit) return;
        var defaults = MileTo.Wpf.Infrastructure.WpfAppHost.Current?.UserPreferencesStore?.Load();
        // Preferences that hold a salary table replace the built-in table for the first two
        // lookups; the built-in table is still tried afterwards for roles missing there.
        var sueldoDefaults = defaults?.DefaultSueldos ?? DefaultSueldos;
        foreach (var c in CargosDef)
        {
            if (sueldoDefaults.TryGetValue(c.Tag, out var sueldo) ||
                sueldoDefaults.TryGetValue(c.Id, out sueldo) ||
                DefaultSueldos.TryGetValue(c.Tag, out sueldo) ||
                DefaultSueldos.TryGetValue(c.Id, out sueldo))
                c.SueldoBase = sueldo;
        }

        // The flag is reset in finally, so a failure during the rebuild cannot leave editor
        // changes ignored for good.
        suppressSalaryLoop = true;
        try
        {
            RebuildEditors();
        }
        finally
        {
            suppressSalaryLoop = false;
        }

        Recalcular();
        PersistToSession();
    }

    /// <summary>
    /// Each positive salary is stored under Tag, Id and Nombre, so later lookups by Tag or Id
    /// (ResetSueldos, SeedCargos) can find it.
    /// </summary>
    private void ExecuteGuardarSueldosComoDefault()
    {
        var store = MileTo.Wpf.Infrastructure.WpfAppHost.Current?.UserPreferencesStore;
        var prefs = store?.Load() ?? new UserPreferences();
        prefs.DefaultSueldos ??= new Dictionary<string, decimal>();
        foreach (var c in CargosDef)
        {
            if (c.SueldoBase <= 0) continue;
            if (!string.IsNullOrWhiteSpace(c.Tag)) prefs.DefaultSueldos[c.Tag] = c.SueldoBase;
            if (!string.IsNullOrWhiteSpace(c.Id))  prefs.DefaultSueldos[c.Id]  = c.SueldoBase;
            if (!string.IsNullOrWhiteSpace(c.Nombre)) prefs.DefaultSueldos[c.Nombre] = c.SueldoBase;
        }
        store?.Save(prefs);
        MileTo.Wpf.Infrastructure.WpfDialogService.Info(
            "Sueldos predeterminados guardados",
            "Los sueldos actuales se han guardado en sus preferencias globales.\n" +
            "Se conservarán en actualizaciones y se aplicarán a nuevos presupuestos.");
    }

    private void ExecuteTakeProjection()
    {
        _projectionCoordinator.ExecuteTakeProjection();
    }

    private void ExecuteApplyAverageProjection()
    {
        _projectionCoordinator.ExecuteApplyAverageProjection();
    }

    /// <summary>
    /// Adds a directa role through a dialog. The role's dot pico starts at the current page-wide
    /// peak, and an undo point is taken before the role list changes.
    /// </summary>
    private void ExecuteAddDirectaCargo()
    {
        if (!CanEdit) return;

        // The suggested tag starts at "D" plus one more than the number of directa roles and rises
        // until no tag matches, ignoring case. Example: with roles M1, AA and a D3 already
        // present, "D3" is taken, so "D4" is suggested.
        var nextNum = CargosDef.Count(c => c.EsDirecta) + 1;
        var suggestedTag = "D" + nextNum;
        while (CargosDef.Any(c => string.Equals(c.Tag, suggestedTag, StringComparison.OrdinalIgnoreCase)))
        {
            nextNum++;
            suggestedTag = "D" + nextNum;
        }

        // The dialog gets the same case-insensitive check, so a tag the user types in cannot
        // duplicate an existing one.
        var dlg = new AddCargoMoDialog(
            isDirecta: true,
            suggestedTag: suggestedTag,
            defaultSueldo: 750_000m,
            tagExistsCheck: tag => CargosDef.Any(c => string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase)))
        {
            Owner = Application.Current?.MainWindow
        };

        if (dlg.ShowDialog() != true || dlg.Result == null)
        {
            return;
        }

        var res = dlg.Result;
        // A new GUID in "N" format gives an Id that cannot clash with the tag-based Ids of seeded
        // roles, so override keys stay distinct.
        var newDef = new MoCargoDef
        {
            Id = Guid.NewGuid().ToString("N"), // Unique ID
            Nombre = res.Nombre,
            Tag = res.Tag,
            EsDirecta = true,
            DotPico = peakHeadcount,
            SueldoBase = res.SueldoBase,
            FraccionObra = 1m
        };

        // The undo point is pushed with the session before CargosDef is replaced, so undoing
        // returns to the list without the new role.
        undo?.PushUndoPoint(session, "Agregar puesto directo '" + newDef.Nombre + "'");

        // A new array is assigned instead of changing the old one in place, and editors, totals
        // and storage are rebuilt from it in that order.
        CargosDef = CargosDef.Concat(new[] { newDef }).ToArray();
        RebuildEditors();
        Recalcular();
        PersistToSession();
        OnPropertyChanged(nameof(CargosDef));

        ShellNotificationService.Instance.ShowSuccess("Mano de Obra", $"Puesto directo '{newDef.Nombre}' agregado exitosamente.");
    }

    private void ExecuteAddIndirectaCargo()
    {
        if (!CanEdit) return;

        var nextNum = CargosDef.Count(c => !c.EsDirecta) + 1;
        var suggestedTag = "I" + nextNum;
        while (CargosDef.Any(c => string.Equals(c.Tag, suggestedTag, StringComparison.OrdinalIgnoreCase)))
        {
            nextNum++;
            suggestedTag = "I" + nextNum;
        }

        var dlg = new AddCargoMoDialog(
            isDirecta: false,
            suggestedTag: suggestedTag,
            defaultSueldo: 850_000m,
            tagExistsCheck: tag => CargosDef.Any(c => string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase)))
        {
            Owner = Application.Current?.MainWindow
        };

        if (dlg.ShowDialog() != true || dlg.Result == null)
        {
            return;
        }

        var res = dlg.Result;
        var newDef = new MoCargoDef
        {
            Id = Guid.NewGuid().ToString("N"), // Unique ID
            Nombre = res.Nombre,
            Tag = res.Tag,
            EsDirecta = false,
            DotPico = res.Dotacion,
            SueldoBase = res.SueldoBase,
            FraccionObra = res.FraccionObra
        };

        undo?.PushUndoPoint(session, "Agregar puesto indirecto '" + newDef.Nombre + "'");

        CargosDef = CargosDef.Concat(new[] { newDef }).ToArray();
        RebuildEditors();
        Recalcular();
        PersistToSession();
        OnPropertyChanged(nameof(CargosDef));

        ShellNotificationService.Instance.ShowSuccess("Mano de Obra", $"Puesto indirecto '{newDef.Nombre}' agregado exitosamente.");
    }

    /// <summary>
    /// Removes a role after confirmation. At least one directa role must remain, but the indirecta
    /// group may be emptied.
    /// </summary>
    private void DeleteCargo(MoCargoEditorVm editor)
    {
        if (!CanEdit) return;

        var isDirect = editor.Def.EsDirecta;
        var countInSameGroup = CargosDef.Count(c => c.EsDirecta == isDirect);

        if (isDirect && countInSameGroup <= 1)
        {
            WpfDialogService.Warning("Mano de Obra", "Debe existir al menos un puesto en Mano de Obra Directa.");
            return;
        }

        if (!WpfDialogService.Confirm("Eliminar puesto", $"¿Está seguro de que desea eliminar el puesto '{editor.Nombre}'?\nSe eliminarán sus dotaciones y cálculos asociados.", true))
        {
            return;
        }

        undo?.PushUndoPoint(session, "Eliminar puesto '" + editor.Nombre + "'");

        // Remove the cargo from the array
        CargosDef = CargosDef.Where(c => c.Id != editor.Id).ToArray();

        // Remove all associated cell overrides
        var prefix = editor.Id + "_";
        // Overrides are found by the "{id}_" prefix, so the deleted role's cells are dropped from
        // the saved monthly lists on the next save.
        var keysToRemove = cellOverrides.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        foreach (var k in keysToRemove)
        {
            cellOverrides.Remove(k);
        }

        RebuildEditors();
        Recalcular();
        PersistToSession();
        OnPropertyChanged(nameof(CargosDef));

        ShellNotificationService.Instance.ShowSuccess("Mano de Obra", $"Puesto '{editor.Nombre}' eliminado.");
    }

    private void SetCurrency(bool uf) => ViewInUf = uf;

    /// <summary>
    /// Callback given to every editor. Any committed edit resyncs all editors, recalculates and
    /// saves.
    /// </summary>
    private void OnEditorChanged()
    {
        if (suppressSalaryLoop) return;
        SyncEditorsToCargos();
        Recalcular();
        PersistToSession();
    }

    /// <summary>
    /// Editors are matched to roles by Id. An editor whose role is gone is skipped. FraccionObra is
    /// copied only for indirecta roles and is clamped to 0–1.
    /// </summary>
    private void SyncEditorsToCargos()
    {
        foreach (var editor in DirectaEditors.Concat(IndirectaEditors))
        {
            var def = CargosDef.FirstOrDefault(c => c.Id == editor.Id);
            if (def is null) continue;
            def.Nombre      = editor.Nombre;
            def.Tag         = editor.Tag;
            def.SueldoBase  = editor.SueldoBase;
            if (!def.EsDirecta)
                def.FraccionObra = ClampFraccion(editor.FraccionObra);
        }
    }

    private static decimal ClampFraccion(decimal n) => Math.Clamp(n, 0m, 1m);

    private static string FraccionStr(decimal n) =>
        n.ToString("N2", CultureInfo.GetCultureInfo("es-CL"));

    /// <summary>
    /// Formats for the current view. In UF, a value of 3,900,000 at a UF of 39,000 shows "100,000
    /// UF"; in CLP, 1,234,567.6 shows "$ 1.234.568". valorUf is only ever given positive values, so
    /// the division cannot be by zero.
    /// </summary>
    private string Fmt(decimal n)
    {
        if (viewInUf)
            return (n / valorUf).ToString("N3", CultureInfo.GetCultureInfo("es-CL")) + " UF";
        return "$ " + Math.Round(n).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
    }

    /// <summary>
    /// Always CLP, whatever the view; used where a figure must stay in pesos.
    /// </summary>
    private static string FmtClp(decimal n) =>
        "$ " + Math.Round(n).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));

    private string FmtUf(decimal n, decimal vUf) =>
        (n / vUf).ToString("N3", CultureInfo.GetCultureInfo("es-CL")) + " UF";

    /// <summary>
    /// Writes roles, duration, charges and the latest totals into the session's project, resyncs
    /// the dependent EPP and operating-cost data, and marks those areas dirty. It does nothing with
    /// no open project or in a read-only session.
    /// </summary>
    private void PersistToSession()
    {
        if (!workspace.HasOpenProject || session.IsReadOnly) return;

        var proj = session.Data;
        var meses = totalMeses;

        // Update projections arrays persisted in session data to keep consistent with dotacion
        proj.MoDirecta = CargosDef
            .Where(c => c.EsDirecta)
            .Select(c => new MoDirectaRow
            {
                Id = c.Id,
                Cargo = c.Nombre,
                Tag = c.Tag,
                Dotacion = c.DotPico,
                SueldoMensualClp = c.SueldoBase,
                DotacionMensual = BuildMensualList(c.Id, meses)
            })
            .ToList();

        // Indirecta rows also carry the clamped fraction. In both groups DotacionMensual comes
        // from the overrides only, never from the computed curve.
        proj.MoIndirecta = CargosDef
            .Where(c => !c.EsDirecta)
            .Select(c => new MoIndirectaRow
            {
                Id = c.Id,
                Cargo = c.Nombre,
                Tag = c.Tag,
                Dotacion = c.DotPico,
                SueldoMensualClp = c.SueldoBase,
                FraccionObra = ClampFraccion(c.FraccionObra),
                DotacionMensual = BuildMensualList(c.Id, meses)
            })
            .ToList();

        // If the project has no Proyecto object yet, the session's ProjectInfo is filled and then
        // attached, so Proyecto is set after any save.
        var pi = proj.Proyecto ?? session.ProjectInfo;
        pi.MoDuracionMeses = totalMeses;
        pi.LeyesSocialesMoPct = leyesSocialesPct;
        if (hasRecalculated)
        {
            pi.MoTotalClp = lastTotalMoClp;
            pi.MoDirectaClp = lastTotalDirClp;
        }
        else
        {
            // Before any calculation, a save made during seeding keeps previously stored totals,
            // replacing them only with positive values.
            if (lastTotalMoClp > 0) pi.MoTotalClp = lastTotalMoClp;
            if (lastTotalDirClp > 0) pi.MoDirectaClp = lastTotalDirClp;
        }
        proj.Proyecto = pi;

        // Sync to Epp and GastosOp
        EppBudgetData.SyncEppAndGoFromMo(proj);

        // The dependent data is synced before the scopes are marked dirty, so whatever reacts to
        // the dirty flags sees the updated EPP and operating costs.
        session.MarkDirty(
            ProjectDirtyScope.Parse("mo_directa"),
            ProjectDirtyScope.Parse("mo_indirecta"),
            ProjectDirtyScope.Epp,
            ProjectDirtyScope.GastosOperacionales,
            ProjectDirtyScope.ProjectInfo);
    }

    /// <summary>
    /// Builds one entry per month: the override value, or -1 for a month left to the curve. Example
    /// for 3 months with only month 2 overridden to 4: [-1, 4, -1]. A role with no overrides gets
    /// an empty list.
    /// </summary>
    private List<int> BuildMensualList(string cargoId, int meses)
    {
        var list = new List<int>(meses);
        bool hasAny = false;
        for (var i = 0; i < meses; i++)
        {
            var key = $"{cargoId}_{i}";
            if (cellOverrides.TryGetValue(key, out var val))
            {
                list.Add(val);
                hasAny = true;
            }
            else
            {
                list.Add(-1); // -1 means "compute automatically"
            }
        }
        return hasAny ? list : new List<int>();
    }

    /// <summary>
    /// The counterpart of BuildMensualList: entries of 0 or more become overrides and -1 entries
    /// are skipped. Entries past the current duration are still loaded, but Recalcular never reads
    /// them.
    /// </summary>
    private void LoadMensualOverrides(string cargoId, List<int>? mensual)
    {
        if (string.IsNullOrWhiteSpace(cargoId) || mensual == null || mensual.Count == 0)
            return;

        for (var i = 0; i < mensual.Count; i++)
        {
            if (mensual[i] >= 0)
            {
                cellOverrides[$"{cargoId}_{i}"] = mensual[i];
            }
        }
    }

    /// <summary>
    /// Builds CargosDef from the project's saved rows, or from the built-in roles when a group has
    /// none. It restores the saved overrides and saves when defaults were created, names were
    /// normalized or old demo staffing was found.
    /// </summary>
    private void SeedCargos()
    {
        var proj = session.Data;
        var cargos = new List<MoCargoDef>();
        var normalizedNames = false;

        var defaults = MileTo.Wpf.Infrastructure.WpfAppHost.Current?.UserPreferencesStore?.Load();
        // The salary fallback for each role is the saved preference table if present, then the
        // built-in table, then a fixed amount per group.
        var sueldoDefaults = defaults?.DefaultSueldos ?? DefaultSueldos;

        // Re-use session's direct roles if existing
        if (proj.MoDirecta is { Count: > 0 })
        {
            int i = 0;
            foreach (var row in proj.MoDirecta)
            {
                // A missing tag is guessed from the role name. The directa index rises for every
                // row, so unmatched names get D1, D2 and so on by position.
                var tag = !string.IsNullOrWhiteSpace(row.Tag) ? row.Tag : GuessTag(row.Cargo, true, i);
                // Directa names go through the normalizer. A GUID-like stored name marks the
                // project for saving so the replacement name is written back.
                var nombre = MoCargoNameNormalizer.ResolveDirectaNombre(row.Cargo, i);
                if (MoCargoNameNormalizer.IsGuidLike(row.Cargo))
                    normalizedNames = true;

                cargos.Add(new MoCargoDef
                {
                    Id = string.IsNullOrWhiteSpace(row.Id) ? tag : row.Id,
                    Nombre = string.IsNullOrWhiteSpace(nombre) ? tag : nombre,
                    Tag = tag,
                    EsDirecta = true,
                    DotPico = Math.Max(0, row.Dotacion),
                    SueldoBase = row.SueldoMensualClp > 0 ? row.SueldoMensualClp : sueldoDefaults.GetValueOrDefault(tag, 700_000m)
                });
                // The index counts every directa row, including those whose tag was stored rather
                // than guessed.
                i++;
            }
        }
        else
        {
            // Default directa roles
            cargos.Add(new MoCargoDef { Id = "M1", Nombre = "Maestro eléctrico", Tag = "M1", EsDirecta = true, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("M1", 750_000m) });
            cargos.Add(new MoCargoDef { Id = "AA", Nombre = "Ayudante eléctrico", Tag = "AA", EsDirecta = true, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("AA", 650_000m) });
        }

        // Re-use session's indirect roles if existing
        if (proj.MoIndirecta is { Count: > 0 })
        {
            int i = 0;
            foreach (var row in proj.MoIndirecta)
            {
                // In the indirecta loop the index only rises when a tag has to be guessed, so
                // unmatched names are numbered I1, I2 in the order of untagged rows.
                var tag = !string.IsNullOrWhiteSpace(row.Tag) ? row.Tag : GuessTag(row.Cargo, false, i++);
                cargos.Add(new MoCargoDef
                {
                    Id = string.IsNullOrWhiteSpace(row.Id) ? tag : row.Id,
                    Nombre = string.IsNullOrWhiteSpace(row.Cargo) ? tag : row.Cargo,
                    Tag = tag,
                    EsDirecta = false,
                    DotPico = Math.Max(0, row.Dotacion),
                    SueldoBase = row.SueldoMensualClp > 0 ? row.SueldoMensualClp : sueldoDefaults.GetValueOrDefault(tag, 800_000m),
                    FraccionObra = row.FraccionEfectiva
                });
            }
        }
        else
        {
            // Default indirect roles
            cargos.Add(new MoCargoDef { Id = "AD", Nombre = "Administrador de obra", Tag = "AD", EsDirecta = false, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("AD", 1_237_500m) });
            cargos.Add(new MoCargoDef { Id = "SV", Nombre = "Supervisor de obra", Tag = "SV", EsDirecta = false, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("SV", 1_466_667m) });
            cargos.Add(new MoCargoDef { Id = "CA", Nombre = "Capataz de obra", Tag = "CA", EsDirecta = false, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("CA", 916_667m) });
            cargos.Add(new MoCargoDef { Id = "OT", Nombre = "Oficina técnica", Tag = "OT", EsDirecta = false, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("OT", 779_167m) });
            cargos.Add(new MoCargoDef { Id = "BG", Nombre = "Encargado de bodega", Tag = "BG", EsDirecta = false, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("BG", 595_833m) });
            cargos.Add(new MoCargoDef { Id = "PR", Nombre = "Prevencionista de riesgos", Tag = "PR", EsDirecta = false, DotPico = 0, SueldoBase = sueldoDefaults.GetValueOrDefault("PR", 641_667m) });
        }

        // The page-wide peak becomes the largest directa dot pico, or 0 with no directa roles, and
        // is written to the field so the setter does not push it to every role.
        CargosDef = cargos.ToArray();
        peakHeadcount = cargos.Where(c => c.EsDirecta).Select(c => c.DotPico).DefaultIfEmpty(0).Max();
        OnPropertyChanged(nameof(PeakHeadcount));

        // Overrides are reloaded after the Ids are settled so they can be matched to the roles
        // just built.
        ReloadCommittedOverrides();

        // When this old pattern is found, all dot picos, the peak and every override are reset to
        // zero and saved at once.
        if (IsLegacyDemoDotacion(cargos))
        {
            foreach (var c in cargos)
                c.DotPico = 0;
            peakHeadcount = 0;
            OnPropertyChanged(nameof(PeakHeadcount));
            cellOverrides.Clear();
            PersistToSession();
        }
        else
        {
            var hasDirecta = proj.MoDirecta is { Count: > 0 };
            var hasIndirecta = proj.MoIndirecta is { Count: > 0 };
            // A project with no saved roles in either group gets the defaults saved right away;
            // one with saved roles is only saved again when names were normalized.
            if (!hasDirecta && !hasIndirecta)
                PersistToSession();
            else if (normalizedNames)
                PersistToSession();
        }

        RebuildEditors();
        OnPropertyChanged(nameof(CargosDef));
    }

    /// <summary>
    /// True only when both groups have roles, every directa dot pico is exactly 77 and every
    /// indirecta dot pico is exactly 1.
    /// </summary>
    private static bool IsLegacyDemoDotacion(List<MoCargoDef> list)
    {
        var directa = list.Where(c => c.EsDirecta).ToArray();
        var indirecta = list.Where(c => !c.EsDirecta).ToArray();
        if (directa.Length == 0 || indirecta.Length == 0)
            return false;
        if (!directa.All(c => c.DotPico == 77))
            return false;
        return indirecta.All(c => c.DotPico == 1);
    }

    /// <summary>
    /// Recreates one editor per role, split by group and kept in CargosDef order. Each editor gets
    /// the current charges fraction plus the callbacks for edit and delete.
    /// </summary>
    private void RebuildEditors()
    {
        DirectaEditors.Clear();
        IndirectaEditors.Clear();
        var leyes = leyesSocialesPct / 100m;
        foreach (var c in CargosDef.Where(x => x.EsDirecta))
        {
            var ed = new MoCargoEditorVm(c, "Dotación variable según etapa", OnEditorChanged, DeleteCargo);
            ed.UpdateConLeyes(leyes);
            DirectaEditors.Add(ed);
        }
        foreach (var c in CargosDef.Where(x => !x.EsDirecta))
        {
            var ed = new MoCargoEditorVm(c, "Dotación fija todos los meses", OnEditorChanged, DeleteCargo);
            ed.UpdateConLeyes(leyes);
            IndirectaEditors.Add(ed);
        }
    }

    /// <summary>
    /// Keyword matching on the lowercased name, checked in a fixed order, so the first match wins.
    /// Example: "Ayudante de bodega" gives "AA", not "BG". Names with no keyword get "D" or "I"
    /// plus index + 1.
    /// </summary>
    private static string GuessTag(string? cargo, bool directa, int index)
    {
        var n = (cargo ?? "").ToLowerInvariant();
        if (n.Contains("maestro"))
            return "M1";
        if (n.Contains("ayudante")) return "AA";
        if (n.Contains("administrador")) return "AD";
        if (n.Contains("supervisor")) return "SV";
        if (n.Contains("capataz")) return "CA";
        if (n.Contains("oficina")) return "OT";
        if (n.Contains("bodega")) return "BG";
        if (n.Contains("prevencion")) return "PR";
        return (directa ? "D" : "I") + (index + 1);
    }

    /// <summary>Called by the grid for per-cell manual override.</summary>
    public void SetOverride(string cargoId, int monthIdx, int count)
    {
        // Applies a single cell straight away, unlike StageOverride. Negative counts are stored as
        // 0, and a month index past the duration is stored but not used by Recalcular.
        if (!CanEdit || string.IsNullOrWhiteSpace(cargoId) || monthIdx < 0) return;
        cellOverrides[$"{cargoId}_{monthIdx}"] = Math.Max(0, count);
        Recalcular();
        PersistToSession();
    }

    /// <summary>Removes manual override for a single cell.</summary>
    public void ClearOverride(string cargoId, int monthIdx)
    {
        if (!CanEdit || string.IsNullOrWhiteSpace(cargoId) || monthIdx < 0) return;
        if (!cellOverrides.Remove($"{cargoId}_{monthIdx}")) return;
        Recalcular();
        PersistToSession();
    }

    /// <summary>
    /// Only checks the key; it does not look at edit rights or duration.
    /// </summary>
    public bool HasOverride(string cargoId, int monthIdx) =>
        cellOverrides.ContainsKey($"{cargoId}_{monthIdx}");

    /// <summary>Pending staffing edits (monthly override or dot pico) awaiting Apply or navigation.</summary>
    public bool HasPendingChanges => staffingEditsPending || dotPicoPending;

    /// <summary>
    /// The interface members pass through to the public ones, so the shell and direct callers get
    /// the same behaviour.
    /// </summary>
    bool IPageWithPendingChanges.HasPendingChanges => HasPendingChanges;

    bool IPageWithPendingChanges.TryDiscardChanges() => TryDiscardChanges();

    bool IPageWithCommitChanges.TryApplyChanges() => TryApplyChanges();

    /// <summary>Reverts in-memory staffing without applying it to the project.</summary>
    public bool TryDiscardChanges()
    {
        // The staged dot pico was never applied to the role, so clearing the pending slot is
        // enough to drop it.
        dotPicoPending = false;
        pendingDotCargo = null;
        staffingEditsPending = false;
        // Staged cell edits were written into cellOverrides, so the saved overrides are reloaded
        // to remove them. Load then recalculates without seeding again, since hasLoaded is already
        // true.
        ReloadCommittedOverrides();
        Load();
        return true;
    }

    /// <summary>Restores the monthly overrides stored in the project, dropping unapplied ones.</summary>
    private void ReloadCommittedOverrides()
    {
        var proj = session.Data;
        cellOverrides.Clear();
        // Override keys here come from row.Id, or from a tag guessed with index 0 when the id is
        // blank. Only rows with an Id line up with the cargo Ids that SeedCargos builds.
        if (proj.MoDirecta is { Count: > 0 })
        {
            foreach (var row in proj.MoDirecta)
            {
                var tag = string.IsNullOrWhiteSpace(row.Id) ? GuessTag(row.Cargo, true, 0) : row.Id;
                LoadMensualOverrides(tag, row.DotacionMensual);
            }
        }
        if (proj.MoIndirecta is { Count: > 0 })
        {
            foreach (var row in proj.MoIndirecta)
            {
                var tag = string.IsNullOrWhiteSpace(row.Id) ? GuessTag(row.Cargo, false, 0) : row.Id;
                LoadMensualOverrides(tag, row.DotacionMensual);
            }
        }
    }

    /// <summary>Stores staffing in the view as pending; it is only applied on Apply or page navigation.</summary>
    public void StageOverride(string cargoId, int monthIdx, int count)
    {
        // Records the edit without recalculating or saving. Setting a cell to its current value
        // does nothing and leaves the pending flag as it was.
        if (!CanEdit || string.IsNullOrWhiteSpace(cargoId) || monthIdx < 0) return;
        var key = $"{cargoId}_{monthIdx}";
        count = Math.Max(0, count);
        if (cellOverrides.TryGetValue(key, out var current) && current == count) return;
        cellOverrides[key] = count;
        staffingEditsPending = true;
    }

    /// <summary>
    /// Returns false when editing is off or the cell had no override, so the caller knows whether
    /// anything changed.
    /// </summary>
    public bool StageClearOverride(string cargoId, int monthIdx)
    {
        if (!CanEdit || string.IsNullOrWhiteSpace(cargoId) || monthIdx < 0) return false;
        if (!cellOverrides.Remove($"{cargoId}_{monthIdx}")) return false;
        staffingEditsPending = true;
        return true;
    }

    /// <summary>Applies a pending staffing edit after the user commits it.</summary>
    public void FlushStaffingEdits()
    {
        // Does nothing when nothing is staged. The flag is cleared before applying, then any
        // staged dot pico is applied, and one recalculation and save cover both kinds of edit.
        if (!staffingEditsPending) return;
        staffingEditsPending = false;
        ApplyStagedDotPico();
        Recalcular();
        PersistToSession();
    }

    /// <summary>
    /// Always reports success; there is no validation step that could refuse the staged edits.
    /// </summary>
    public bool TryApplyChanges()
    {
        FlushStaffingEdits();
        return true;
    }

    /// <summary>
    /// Only records the value, floored at 0. The role is not checked until ApplyStagedDotPico,
    /// where an unknown or directa Id is ignored.
    /// </summary>
    public void StageIndirectDotPico(string cargoId, int value)
    {
        if (!CanEdit || string.IsNullOrWhiteSpace(cargoId)) return;
        pendingDotCargo = cargoId;
        pendingDotPico = Math.Max(0, value);
        dotPicoPending = true;
        staffingEditsPending = true;
    }

    /// <summary>
    /// Drops the staged dot pico only if it belongs to this role. staffingEditsPending stays set,
    /// so a later flush still runs, with nothing else staged.
    /// </summary>
    public bool StageClearDotPico(string cargoId)
    {
        if (!dotPicoPending || !string.Equals(pendingDotCargo, cargoId, StringComparison.Ordinal))
            return false;
        dotPicoPending = false;
        pendingDotCargo = null;
        return true;
    }

    /// <summary>Changes indirect headcount (dot pico) and clears monthly overrides for that role. Auto-persists.</summary>
    public void SetIndirectDotPico(string cargoId, int value)
    {
        // Unlike the staged path, this applies at once. When nothing changed, no recalculation or
        // save follows.
        if (!TrySetIndirectDotPico(cargoId, value)) return;
        Recalcular();
        PersistToSession();
    }

    /// <summary>Sets the worked fraction for an indirect role and applies it by syncing the editor.</summary>
    public void SetCargoFraccion(string cargoId, decimal fraccion)
    {
        // Only indirecta roles are handled. Setting a fraction also forces the role's dot pico to
        // 1, and a call that matches both values already stored does nothing.
        if (!CanEdit || string.IsNullOrWhiteSpace(cargoId)) return;
        var def = CargosDef.FirstOrDefault(c => c.Id == cargoId && !c.EsDirecta);
        if (def is null) return;
        fraccion = ClampFraccion(fraccion);
        if (def.FraccionObra == fraccion && def.DotPico == 1) return;
        def.FraccionObra = fraccion;
        def.DotPico = 1;
        // When the role has an editor, the new fraction goes in as editor text and is committed
        // there. Without an editor, this method recalculates and saves itself.
        var editor = IndirectaEditors.FirstOrDefault(e => e.Id == cargoId);
        if (editor is not null)
        {
            editor.FraccionEditText = FraccionStr(fraccion);
            editor.CommitEdit();
        }
        else
        {
            Recalcular();
            PersistToSession();
        }
    }

    /// <summary>
    /// Clears the pending slot before applying, so the staged value is used only once, even if the
    /// role turns out not to exist.
    /// </summary>
    private void ApplyStagedDotPico()
    {
        if (!dotPicoPending) return;
        dotPicoPending = false;
        var cargoId = pendingDotCargo;
        pendingDotCargo = null;
        TrySetIndirectDotPico(cargoId, pendingDotPico);
    }

    /// <summary>
    /// Returns false for a blank Id, an unknown or directa role, or an unchanged value. In those
    /// cases callers skip recalculation.
    /// </summary>
    private bool TrySetIndirectDotPico(string? cargoId, int value)
    {
        if (string.IsNullOrWhiteSpace(cargoId)) return false;
        var def = CargosDef.FirstOrDefault(c => c.Id == cargoId && !c.EsDirecta);
        if (def is null) return false;
        value = Math.Max(0, value);
        if (def.DotPico == value) return false;
        def.DotPico = value;
        // A new fixed headcount is meant to cover every month, so this role's per-month overrides
        // are removed.
        ClearMonthlyOverrides(cargoId);
        return true;
    }

    /// <summary>
    /// Removes only keys of the form "{cargoId}_" plus digits.
    /// </summary>
    private void ClearMonthlyOverrides(string cargoId)
    {
        var prefix = cargoId + "_";
        var keys = cellOverrides.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();
        foreach (var key in keys)
        {
            var suffix = key[prefix.Length..];
            // Requiring an all-digit suffix keeps keys of a role whose Id begins with this Id plus
            // an underscore. Example: clearing "A" removes "A_3" but not "A_B_3".
            if (suffix.Length > 0 && suffix.All(char.IsDigit))
                cellOverrides.Remove(key);
        }
    }
}
