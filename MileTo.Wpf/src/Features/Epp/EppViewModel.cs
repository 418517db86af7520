/*
 * Backs the EPP and clothing budget page. It loads the project's EPP data from the shared
 * BudgetProjectSession into three observable section lists, lets the user edit items inline, and
 * writes each accepted change back to the session and to the GO 3.5 category. Item quantities come
 * from EppBudgetData formulas fed by months of work, replacement cycles and staffing read from the
 * MO data, so changing any of those drivers recomputes the quantities. RecalcTotals is the common
 * refresh point: it sums subtotals, rebuilds the labels and regenerates the crew and phase
 * breakdowns from the sections. Two flags coordinate the flow: suppressDirty stops loads from
 * recomputing or persisting, and suppressSessionReload stops this page's own session writes from
 * reloading the page.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace MileTo.Wpf.Features.Epp;

/// <summary>
/// Modelo de presentación de EPP e indumentaria.
/// Tres grupos canónicos: M.O. Directa, M.O. Indirecta y Accesorios Opcionales. Edición inline por ítem.
/// </summary>
public sealed class EppViewModel : SessionAwareViewModelBase, IRefreshablePage, IPageWithPendingChanges, IPageWithCommitChanges
{
    /// <summary>
    /// The shell is used only for navigation and opening projects, the session holds the project
    /// data that is read and written, and the workspace only answers whether a project is open.
    /// </summary>
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;

    /// <summary>
    /// Starts true so the page shows its empty state until LoadFromSession finds an open project.
    /// </summary>
    private bool showEmptyState = true;
    private bool isLoading;
    private bool hasPendingChanges;
    private bool canEdit;
    /// <summary>
    /// While true, the driver setters skip the quantity formula and MarkDirty returns early, so
    /// values loaded from stored data are kept as they are and are not persisted again.
    /// </summary>
    private bool suppressDirty;
    /// <summary>
    /// Set only around calls to session.MarkDirty made by this class, so OnSessionChanged ignores
    /// the notifications those calls produce instead of reloading the page.
    /// </summary>
    private bool suppressSessionReload;
    private int mesesObra;
    /// <summary>
    /// These defaults of 3 and 6 months match the fallbacks ApplyEppToUi uses when the stored
    /// cycles are zero or negative.
    /// </summary>
    private int mesesDirecta = 3;
    private int mesesIndirecta = 6;
    private int dotacionDirecta;
    private int dotacionIndirecta;
    private bool opcionalesIncluidos = true;
    private decimal totalEpp;
    private decimal totalMoDirecta;
    private decimal totalMoIndirecta;
    private decimal totalAccOpcionales;
    private string statusMessage = "";
    private string moSyncLabel = "Sin MO";
    /// <summary>
    /// Holds "dir", "ind" or "opc". DefaultCantidad picks its formula from this value, and
    /// AddFromCatalog uses it to choose a section when catalogTargetSeccion is null.
    /// </summary>
    private string catalogTargetSide = "opc";
    private EppSeccionVm? catalogTargetSeccion;
    /// <summary>
    /// Snapshot taken after each load and each save. Cancel restores it.
    /// </summary>
    private EppBudgetData? baselineEpp;
    private EppGroupingMode groupingMode;

    public EppGroupingMode GroupingMode
    {
        get => groupingMode;
        set
        {
            // The dependent computed properties are raised only when the mode actually changes, so
            // the view's toggles and headings switch together.
            if (SetProperty(ref groupingMode, value))
            {
                OnPropertyChanged(nameof(IsGroupingCategoria));
                OnPropertyChanged(nameof(IsGroupingCuadrilla));
                OnPropertyChanged(nameof(IsGroupingFase));
                OnPropertyChanged(nameof(CurrentGroupingTitle));
                OnPropertyChanged(nameof(CurrentGroupingSubtitle));
            }
        }
    }

    public bool IsGroupingCategoria => GroupingMode == EppGroupingMode.Categoria;
    public bool IsGroupingCuadrilla => GroupingMode == EppGroupingMode.Cuadrilla;
    public bool IsGroupingFase => GroupingMode == EppGroupingMode.Fase;

    /// <summary>
    /// Any mode other than Cuadrilla or Fase, including Categoria, falls through to the standard
    /// heading.
    /// </summary>
    public string CurrentGroupingTitle => GroupingMode switch
    {
        EppGroupingMode.Cuadrilla => "Desglose de EPP Agrupado por Cuadrilla Operativa",
        EppGroupingMode.Fase => "Desglose de EPP Agrupado por Fase y Avance de Obra",
        _ => "Desglose Estándar por Categorías de Mano de Obra"
    };

    public string CurrentGroupingSubtitle => GroupingMode switch
    {
        EppGroupingMode.Cuadrilla =>
            "Asignación de indumentaria, accesorios y protección individual por especialidad y dotación de faena.",
        EppGroupingMode.Fase =>
            "Distribución temporal del presupuesto de EPP según etapas de ejecución, dotación activa y ciclos de reposición.",
        _ =>
            "Clasificación canónica entre M.O. Directa, M.O. Indirecta y Accesorios Opcionales."
    };

    /// <summary>
    /// Each read of these properties returns a new RelayCommand. The commands only assign
    /// GroupingMode, and its setter raises the dependent notifications.
    /// </summary>
    public System.Windows.Input.ICommand SelectCategoriaViewCommand => new RelayCommand(() => GroupingMode = EppGroupingMode.Categoria);
    public System.Windows.Input.ICommand SelectCuadrillaViewCommand => new RelayCommand(() => GroupingMode = EppGroupingMode.Cuadrilla);
    public System.Windows.Input.ICommand SelectFaseViewCommand => new RelayCommand(() => GroupingMode = EppGroupingMode.Fase);

    /// <summary>
    /// Derived views that are cleared and refilled on every RecalcTotals, so items added to them
    /// directly do not survive the next recalculation.
    /// </summary>
    public ObservableCollection<EppGroupVm> CuadrillaGroups { get; } = new();
    public ObservableCollection<EppGroupVm> FaseGroups { get; } = new();

    /// <summary>
    /// RecalcTotals calls this at its end, after the section totals are current. Both breakdowns
    /// read the section collections and the driver properties.
    /// </summary>
    public void RebuildGroupedBreakdowns()
    {
        BuildCuadrillaBreakdown();
        BuildFaseBreakdown();
    }

    /// <summary>
    /// Splits the current section items over four fixed crews. Direct items go to crews 1–3 in
    /// proportion to their headcounts, indirect items go whole to crew 4, and included accessories
    /// are spread by keyword rules. Each group's share of the combined subtotal is then stored.
    /// </summary>
    private void BuildCuadrillaBreakdown()
    {
        CuadrillaGroups.Clear();

        // Both headcounts are raised to at least 1, so a project with no staffing still yields
        // nonzero crews and no division by zero below.
        int dotDir = System.Math.Max(1, DotacionDirecta);
        int dotInd = System.Math.Max(1, DotacionIndirecta);
        // Example: dotDir 20 gives montaje round(8.0)=8 and cableado round(7.0)=7, leaving
        // tableros 20-8-7=5. Math.Round on double rounds midpoints to even.
        int dotMontaje = System.Math.Max(1, (int)System.Math.Round(dotDir * 0.4));
        int dotCableado = System.Math.Max(1, (int)System.Math.Round(dotDir * 0.35));
        // Tableros takes the remainder. With dotDir 1, all three crews round to 0 or less and are
        // raised to 1, so dotCuadrillas becomes 3 and each share is one third.
        int dotTableros = System.Math.Max(1, dotDir - dotMontaje - dotCableado);
        int dotCuadrillas = dotMontaje + dotCableado + dotTableros;

        var g1 = new EppGroupVm { Titulo = "Cuadrilla 1 — Montaje y Canalización", Subtitulo = "Canalizaciones conduit, escalerillas, bandejas portacables y mallas a tierra", Icon = "🔧", BadgeText = "Faena Gruesa & Soportación", BadgeBrush = "Brush.BlueSoft", BadgeBorderBrush = "Brush.BlueFocus", AccentBrush = "Brush.Blue", Dotacion = dotMontaje };
        var g2 = new EppGroupVm { Titulo = "Cuadrilla 2 — Cableado y Tendido Eléctrico", Subtitulo = "Tendido de alimentadores, cableado de fuerza, alumbrado y control en altura", Icon = "⚡", BadgeText = "Tendido & Trabajo en Altura", BadgeBrush = "Brush.GreenSoft", BadgeBorderBrush = "Brush.Success", AccentBrush = "Brush.Success", Dotacion = dotCableado };
        var g3 = new EppGroupVm { Titulo = "Cuadrilla 3 — Tableros, Conexionado y Puesta en Marcha", Subtitulo = "Peinado de tableros, conexionado fino, protecciones y pruebas de aislamiento", Icon = "🎛\uFE0F", BadgeText = "Especialistas & Fuerza", BadgeBrush = "Brush.PurpleSoft", BadgeBorderBrush = "Brush.Violet", AccentBrush = "Brush.Violet", Dotacion = dotTableros };
        var g4 = new EppGroupVm { Titulo = "Cuadrilla 4 — Supervisión, Jefatura y Prevención APR", Subtitulo = "Jefe de faena, supervisores eléctricos, prevencionista y aseguramiento de calidad", Icon = "👷\u200D♂\uFE0F", BadgeText = "Supervisión & APR", BadgeBrush = "Brush.AmberSoft", BadgeBorderBrush = "Brush.AmberRisk", AccentBrush = "Brush.AmberRisk", Dotacion = dotInd };

        void AddIfPositive(EppGroupVm group, string concepto, string uso, decimal cantidad, decimal precio)
        {
            if (cantidad <= 0m) return;
            group.Items.Add(new EppGroupItemVm
            {
                Concepto = concepto,
                Uso = uso,
                Cantidad = cantidad,
                PrecioUnitario = precio
            });
        }

        // The cast to decimal comes before the division. Integer division of 8 by 20 would give 0,
        // but this gives 0.4. No share is computed for Tableros because it receives the remainder.
        decimal shareMontaje = (decimal)dotMontaje / dotCuadrillas;
        decimal shareCableado = (decimal)dotCableado / dotCuadrillas;

        foreach (var sec in MoDirectaSecciones)
        {
            foreach (var item in sec.Items)
            {
                // Items with zero or negative quantity or price are left out of every crew.
                if (item.Cantidad <= 0m || item.PrecioUnitario <= 0m) continue;
                decimal qtyMontaje = System.Math.Round(item.Cantidad * shareMontaje, 2);
                decimal qtyCableado = System.Math.Round(item.Cantidad * shareCableado, 2);
                // Example with shares 0.4 and 0.35 and Cantidad 12: montaje 4.80, cableado 4.20,
                // tableros 12-4.80-4.20=3.00. Taking the remainder keeps the three parts summing
                // to the original quantity despite rounding.
                decimal qtyTableros = item.Cantidad - qtyMontaje - qtyCableado;
                AddIfPositive(g1, item.Concepto, sec.Titulo, qtyMontaje, item.PrecioUnitario);
                AddIfPositive(g2, item.Concepto, sec.Titulo, qtyCableado, item.PrecioUnitario);
                AddIfPositive(g3, item.Concepto, sec.Titulo, qtyTableros, item.PrecioUnitario);
            }
        }

        foreach (var sec in MoIndirectaSecciones)
        {
            foreach (var item in sec.Items)
            {
                if (item.Cantidad <= 0m || item.PrecioUnitario <= 0m) continue;
                // Every indirect item goes whole to crew 4 under the same usage text, whatever its
                // section title.
                AddIfPositive(g4, item.Concepto, "Supervisión y Jefatura", item.Cantidad, item.PrecioUnitario);
            }
        }

        // Excluded accessories contribute nothing to this breakdown, matching RecalcTotals, which
        // leaves them out of TotalEpp.
        if (OpcionalesIncluidos)
        {
            foreach (var sec in AccOpcionalesSecciones)
            {
                foreach (var item in sec.Items)
                {
                    if (item.Cantidad <= 0m || item.PrecioUnitario <= 0m) continue;
                    // Lower-casing with the invariant culture lets the keyword checks match any
                    // capitalization, and both the accented and unaccented spelling are tested.
                    var concepto = item.Concepto.ToLowerInvariant();
                    if (concepto.Contains("arnés") || concepto.Contains("arnes") || concepto.Contains("cabo"))
                    {
                        // Example: 10 units give 6.00 to crew 2 and the remaining 4.00 to crew 1.
                        decimal qtyAltura = System.Math.Round(item.Cantidad * 0.60m, 2);
                        decimal qtyMontaje = item.Cantidad - qtyAltura;
                        AddIfPositive(g1, item.Concepto, "Montaje Elevado", qtyMontaje, item.PrecioUnitario);
                        AddIfPositive(g2, item.Concepto, "Líneas de Vida & Altura", qtyAltura, item.PrecioUnitario);
                    }
                    else if (concepto.Contains("masprot") || concepto.Contains("filtro") || concepto.Contains("fono"))
                    {
                        // Example: 10 units give 7.00 to crew 3 and 3.00 to crew 4. Crews 1 and 2
                        // receive none of these items.
                        decimal qtySalas = System.Math.Round(item.Cantidad * 0.70m, 2);
                        decimal qtyInspeccion = item.Cantidad - qtySalas;
                        AddIfPositive(g3, item.Concepto, "Salas Técnicas / Ruido", qtySalas, item.PrecioUnitario);
                        AddIfPositive(g4, item.Concepto, "Inspección de Salas", qtyInspeccion, item.PrecioUnitario);
                    }
                    else
                    {
                        // Every other accessory is split 50/30 with the remainder to supervision.
                        // For example, 10 units give 5.00, 3.00 and 2.00, and crew 3 gets none.
                        decimal qtyMontaje = System.Math.Round(item.Cantidad * 0.50m, 2);
                        decimal qtyCableado = System.Math.Round(item.Cantidad * 0.30m, 2);
                        decimal qtySupervision = item.Cantidad - qtyMontaje - qtyCableado;
                        AddIfPositive(g1, item.Concepto, "Exposición Solar", qtyMontaje, item.PrecioUnitario);
                        AddIfPositive(g2, item.Concepto, "Exposición Solar", qtyCableado, item.PrecioUnitario);
                        AddIfPositive(g4, item.Concepto, "Exposición Solar", qtySupervision, item.PrecioUnitario);
                    }
                }
            }
        }

        // Groups are added in a fixed order even when empty, so the view always shows four crews.
        CuadrillaGroups.Add(g1);
        CuadrillaGroups.Add(g2);
        CuadrillaGroups.Add(g3);
        CuadrillaGroups.Add(g4);

        // PorcentajeTotal is a fraction between 0 and 1, not a percentage. When the combined
        // subtotal is zero the division is skipped and the fractions are not assigned.
        decimal tot = CuadrillaGroups.Sum(g => g.Subtotal);
        if (tot > 0m)
        {
            foreach (var group in CuadrillaGroups) group.PorcentajeTotal = (double)(group.Subtotal / tot);
        }
    }

    /// <summary>
    /// Spreads every item with positive quantity and price over three work phases by fixed
    /// fractions of 30%, 50% and the remainder. The phase month ranges and headcounts shown in the
    /// headers come from MesesObra and the staffing figures, but they do not affect the quantity
    /// split.
    /// </summary>
    private void BuildFaseBreakdown()
    {
        FaseGroups.Clear();
        int meses = System.Math.Max(1, MesesObra);
        // Example: 12 months give mesesInicio round(3)=3 and mesesPico round(6)=6, so the headers
        // read months 1–3, 4–9 and 10–12.
        int mesesInicio = System.Math.Max(1, (int)System.Math.Round(meses * 0.25));
        int mesesPico = System.Math.Max(1, (int)System.Math.Round(meses * 0.5));
        int dotDir = System.Math.Max(1, DotacionDirecta);
        int dotInd = System.Math.Max(1, DotacionIndirecta);
        int dotTotal = dotDir + dotInd;
        // Example: 20 direct plus 5 indirect give dotTotal 25, so the start phase shows
        // round(10)=10, the peak shows 25 and the close shows round(11.25)=11.
        int dotInicio = System.Math.Max(1, (int)System.Math.Round(dotTotal * 0.4));
        int dotPico = dotTotal;
        int dotCierre = System.Math.Max(1, (int)System.Math.Round(dotTotal * 0.45));

        var f1 = new EppGroupVm { Titulo = "Fase 1 — Instalación de Faenas y Canalizaciones Iniciales", Subtitulo = $"Mes 1 a Mes {mesesInicio} · Habilitación de obra, mallas de puesta a tierra y canalizaciones principales", Icon = "🏗\uFE0F", BadgeText = $"Meses 1–{mesesInicio} (Inicio)", BadgeBrush = "Brush.BlueSoft", BadgeBorderBrush = "Brush.BlueFocus", AccentBrush = "Brush.Blue", Dotacion = dotInicio };
        var f2 = new EppGroupVm { Titulo = "Fase 2 — Montaje Electromecánico y Tendido Masivo (Pico)", Subtitulo = $"Mes {mesesInicio + 1} a Mes {mesesInicio + mesesPico} · Máxima dotación simultánea, rotación de indumentaria y trabajo en altura", Icon = "⚡", BadgeText = $"Meses {mesesInicio + 1}–{mesesInicio + mesesPico} (Peak)", BadgeBrush = "Brush.AmberSoft", BadgeBorderBrush = "Brush.AmberRisk", AccentBrush = "Brush.AmberRisk", Dotacion = dotPico };
        var f3 = new EppGroupVm { Titulo = "Fase 3 — Conexionado, Pruebas y Certificación SEC TE1", Subtitulo = $"Mes {mesesInicio + mesesPico + 1} a Mes {meses} · Conexionado fino de tableros, calibración, pruebas de carga y entrega", Icon = "✅", BadgeText = $"Meses {mesesInicio + mesesPico + 1}–{meses} (Cierre)", BadgeBrush = "Brush.GreenSoft", BadgeBorderBrush = "Brush.Success", AccentBrush = "Brush.Success", Dotacion = dotCierre };

        void AddItemToFases(string concepto, string uso, decimal cantidad, decimal precio)
        {
            if (cantidad <= 0m || precio <= 0m) return;
            // Example: cantidad 10 gives 3.00 to start and 5.00 to peak, and the close takes the
            // remainder of 2.00. Each part is added only if it is positive.
            decimal qtyInicio = System.Math.Round(cantidad * 0.30m, 2);
            decimal qtyPico = System.Math.Round(cantidad * 0.50m, 2);
            decimal qtyCierre = cantidad - qtyInicio - qtyPico;
            if (qtyInicio > 0m)
                f1.Items.Add(new EppGroupItemVm { Concepto = concepto, Uso = uso + " (Dotación inicial)", Cantidad = qtyInicio, PrecioUnitario = precio });
            if (qtyPico > 0m)
                f2.Items.Add(new EppGroupItemVm { Concepto = concepto, Uso = uso + " (Reposición pico)", Cantidad = qtyPico, PrecioUnitario = precio });
            if (qtyCierre > 0m)
                f3.Items.Add(new EppGroupItemVm { Concepto = concepto, Uso = uso + " (Cierre de obra)", Cantidad = qtyCierre, PrecioUnitario = precio });
        }

        // Unlike the crew breakdown, this loop passes every item and relies on AddItemToFases to
        // skip zero or negative quantities and prices.
        foreach (var sec in MoDirectaSecciones)
            foreach (var item in sec.Items) AddItemToFases(item.Concepto, "M.O. Directa", item.Cantidad, item.PrecioUnitario);
        foreach (var sec in MoIndirectaSecciones)
            foreach (var item in sec.Items) AddItemToFases(item.Concepto, "M.O. Indirecta", item.Cantidad, item.PrecioUnitario);
        // The same inclusion rule as the crew breakdown and TotalEpp applies here.
        if (OpcionalesIncluidos)
        {
            foreach (var sec in AccOpcionalesSecciones)
                foreach (var item in sec.Items) AddItemToFases(item.Concepto, "Accesorios", item.Cantidad, item.PrecioUnitario);
        }

        FaseGroups.Add(f1);
        FaseGroups.Add(f2);
        FaseGroups.Add(f3);

        // Shares are fractions of the three-phase total, and they are assigned only when that
        // total is positive.
        decimal tot = FaseGroups.Sum(g => g.Subtotal);
        if (tot > 0m)
        {
            foreach (var group in FaseGroups) group.PorcentajeTotal = (double)(group.Subtotal / tot);
        }
    }

    /// <summary>
    /// The three editable sections. LoadSecciones rebuilds them from stored rows, and each section
    /// reports item edits back through OnItemChanged.
    /// </summary>
    public ObservableCollection<EppSeccionVm> MoDirectaSecciones { get; } = new();
    public ObservableCollection<EppSeccionVm> MoIndirectaSecciones { get; } = new();
    public ObservableCollection<EppSeccionVm> AccOpcionalesSecciones { get; } = new();
    /// <summary>
    /// Filled once in the constructor from EppBudgetData.Catalog and not reloaded afterwards.
    /// </summary>
    public ObservableCollection<EppCatalogEntryVm> Catalog { get; } = new();

    /// <summary>
    /// These labels are plain auto-properties with no change notification, so RecalcTotals raises
    /// PropertyChanged for each of them after assigning.
    /// </summary>
    public string MoDirectaCountLabel { get; private set; } = "";
    public string MoIndirectaCountLabel { get; private set; } = "";
    public string AccOpcionalesCountLabel { get; private set; } = "";
    public string IndumentariaTotalLabel { get; private set; } = "";
    public string ItemsCountLabel { get; private set; } = "0";
    public string FooterText { get; private set; } = "";

    /// <summary>
    /// Convenience overload that takes the session and workspace from the app host and delegates to
    /// the main constructor.
    /// </summary>
    public EppViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace)
    {
    }

    /// <summary>
    /// ActivatorUtilitiesConstructor makes dependency injection through ActivatorUtilities choose
    /// this overload when both could be satisfied.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public EppViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService workspace)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // Navigation requires an open project. ShowEmptyState does not raise CanExecuteChanged
        // itself, so LoadFromSession raises it for these two commands after updating the state.
        GoToManoDeObraCommand = new RelayCommand(
            () => shell.RequestNavigate(ShellRoute.ManoDeObra),
            () => !ShowEmptyState);
        GoToCostoCommand = new RelayCommand(
            () => shell.RequestNavigate(ShellRoute.Costo),
            () => !ShowEmptyState);
        // Save and Cancel are enabled only with unsaved edits on an editable project. The
        // HasPendingChanges and CanEdit setters re-raise CanExecuteChanged for them.
        SaveCommand = new RelayCommand(Save, () => HasPendingChanges && CanEdit);
        CancelCommand = new RelayCommand(Cancel, () => HasPendingChanges && CanEdit);
        SyncFromMoCommand = new RelayCommand(() => SyncFromMo(persist: true), () => !ShowEmptyState && CanEdit);
        ResetSeedCommand = new RelayCommand(ResetSeed, () => !ShowEmptyState && CanEdit);
        AddItemCommand = new RelayCommand<EppSeccionVm>(AddBlankItem, _ => CanEdit);
        // Adding an optional item also needs at least one accessory section, because
        // AddOpcionalBlank targets the first one.
        AddOpcionalItemCommand = new RelayCommand(AddOpcionalBlank, () => CanEdit && AccOpcionalesSecciones.Count > 0);
        RemoveItemCommand = new RelayCommand<EppItemVm>(RemoveItem, _ => CanEdit);
        AddCatalogItemCommand = new RelayCommand<EppCatalogEntryVm>(AddFromCatalog, _ => CanEdit);

        // Each catalog tuple becomes one entry; duplicates in the source are kept as separate
        // entries.
        foreach (var (concepto, precio, codigo) in EppBudgetData.Catalog)
            Catalog.Add(new EppCatalogEntryVm { Concepto = concepto, Precio = precio, Codigo = codigo });

        // Runs after every command is assigned, because the CanEdit and HasPendingChanges setters
        // raise CanExecuteChanged on those commands during the load.
        Refresh();
    }

    public ICommand OpenProjectCommand { get; }
    public ICommand GoToManoDeObraCommand { get; }
    public ICommand GoToCostoCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SyncFromMoCommand { get; }
    public ICommand ResetSeedCommand { get; }
    public ICommand AddItemCommand { get; }
    public ICommand AddOpcionalItemCommand { get; }
    public ICommand RemoveItemCommand { get; }
    public ICommand AddCatalogItemCommand { get; }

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
    /// StatusMessage reads this flag, so each change is followed by a StatusMessage notification as
    /// well as by the Save and Cancel enablement refresh.
    /// </summary>
    public bool HasPendingChanges
    {
        get => hasPendingChanges;
        private set
        {
            if (SetProperty(ref hasPendingChanges, value))
            {
                (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (CancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(StatusMessage));
            }
        }
    }

    /// <summary>
    /// On change, every command whose CanExecute depends on editability is re-queried so the
    /// buttons follow read-only and empty states.
    /// </summary>
    public bool CanEdit
    {
        get => canEdit;
        private set
        {
            if (SetProperty(ref canEdit, value))
            {
                (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (CancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (SyncFromMoCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ResetSeedCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (AddItemCommand as RelayCommand<EppSeccionVm>)?.RaiseCanExecuteChanged();
                (AddOpcionalItemCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (RemoveItemCommand as RelayCommand<EppItemVm>)?.RaiseCanExecuteChanged();
                (AddCatalogItemCommand as RelayCommand<EppCatalogEntryVm>)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The value is clamped to 0–120 before comparing. For example, assigning 150 stores 120, and
    /// assigning 150 again changes nothing and raises nothing.
    /// </summary>
    public int MesesObra
    {
        get => mesesObra;
        set
        {
            if (SetProperty(ref mesesObra, System.Math.Clamp(value, 0, 120)))
            {
                // Outside a load, a new driver value immediately overwrites the item quantities
                // through the formulas. MarkDirty then persists the result or returns early on its
                // own.
                if (!suppressDirty)
                    ApplyQuantityFormulaToUi();
                MarkDirty();
            }
        }
    }

    public int MesesDirecta
    {
        get => mesesDirecta;
        set
        {
            // Replacement cycles are clamped to 1–24 months, so zero never reaches the quantity
            // formulas from this setter.
            if (SetProperty(ref mesesDirecta, System.Math.Clamp(value, 1, 24)))
            {
                if (!suppressDirty)
                    ApplyQuantityFormulaToUi();
                MarkDirty();
            }
        }
    }

    public int MesesIndirecta
    {
        get => mesesIndirecta;
        set
        {
            if (SetProperty(ref mesesIndirecta, System.Math.Clamp(value, 1, 24)))
            {
                if (!suppressDirty)
                    ApplyQuantityFormulaToUi();
                MarkDirty();
            }
        }
    }

    public int DotacionDirecta
    {
        get => dotacionDirecta;
        set
        {
            // Negative headcounts are stored as 0. MoSyncLabel is refreshed first because it shows
            // these values.
            if (SetProperty(ref dotacionDirecta, System.Math.Max(0, value)))
            {
                UpdateMoSyncLabel();
                if (!suppressDirty)
                    ApplyQuantityFormulaToUi();
                MarkDirty();
            }
        }
    }

    public int DotacionIndirecta
    {
        get => dotacionIndirecta;
        set
        {
            if (SetProperty(ref dotacionIndirecta, System.Math.Max(0, value)))
            {
                UpdateMoSyncLabel();
                if (!suppressDirty)
                    ApplyQuantityFormulaToUi();
                MarkDirty();
            }
        }
    }

    public bool OpcionalesIncluidos
    {
        get => opcionalesIncluidos;
        set
        {
            // Toggling only changes what counts towards TotalEpp and the breakdowns. Accessory
            // quantities stay as they are.
            if (SetProperty(ref opcionalesIncluidos, value))
            {
                RecalcTotals();
                MarkDirty();
            }
        }
    }

    public decimal TotalEpp
    {
        get => totalEpp;
        private set => SetProperty(ref totalEpp, value);
    }

    public decimal TotalMoDirecta
    {
        get => totalMoDirecta;
        private set => SetProperty(ref totalMoDirecta, value);
    }

    public decimal TotalMoIndirecta
    {
        get => totalMoIndirecta;
        private set => SetProperty(ref totalMoIndirecta, value);
    }

    public decimal TotalAccOpcionales
    {
        get => totalAccOpcionales;
        private set => SetProperty(ref totalAccOpcionales, value);
    }

    /// <summary>
    /// N0 formats with no decimals using the current culture's group separator.
    /// </summary>
    public string TotalEppLabel => $"$ {TotalEpp:N0}";
    public string TotalMoDirectaLabel => $"$ {TotalMoDirecta:N0}";
    public string TotalMoIndirectaLabel => $"$ {TotalMoIndirecta:N0}";
    public string TotalAccOpcionalesLabel => $"$ {TotalAccOpcionales:N0}";
    public string GranTotalLabel => TotalEppLabel;

    public decimal TotalEppUf
    {
        get
        {
            // A session UF value of zero or less falls back to PriceConversion.DefaultValorUfClp,
            // so the conversion always has a positive rate.
            decimal uf = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
            return PriceConversion.ClpToUf(TotalEpp, uf);
        }
    }

    public string TotalEppUfLabel => $"{TotalEppUf:N3} UF";

    /// <summary>
    /// True for any budget currency other than CLP, compared case-insensitively, including an empty
    /// one.
    /// </summary>
    private bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A zero or negative total prints as "$ 0" with no UF part. Otherwise the UF figure is
    /// appended only when MuestraUf is true.
    /// </summary>
    public string GranTotalDualLabel =>
        TotalEpp <= 0m ? "$ 0" :
        MuestraUf
            ? $"$ {TotalEpp:N0} ({TotalEppUfLabel})"
            : $"$ {TotalEpp:N0}";

    public string MoSyncLabel
    {
        get => moSyncLabel;
        private set => SetProperty(ref moSyncLabel, value);
    }

    public string StatusMessage
    {
        // While edits are pending the getter always returns the unsaved-changes text. A message
        // stored in the meantime appears only once HasPendingChanges is false again.
        get => HasPendingChanges ? "Cambios sin guardar" : statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    /// <summary>
    /// Reacts to changes made by other pages. Events raised by this page's own writes are dropped
    /// through suppressSessionReload. Any work that follows is queued on the UI dispatcher, and
    /// nothing is queued when Application.Current is null.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        if (suppressSessionReload)
            return;

        // A null scope is treated as empty, so it matches no special case and ends in a full
        // Refresh.
        var scope = e.Scope ?? "";
        // The check looks for a substring anywhere in the scope text, so any scope containing
        // either MO key counts as an MO change.
        bool moScope = scope.Contains("mo_directa", System.StringComparison.OrdinalIgnoreCase) ||
                       scope.Contains("mo_indirecta", System.StringComparison.OrdinalIgnoreCase);

        if (moScope)
        {
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // An empty or read-only page cannot sync quantities, so it is simply reloaded.
                if (ShowEmptyState || !CanEdit)
                {
                    Refresh();
                    return;
                }

                // Unsaved edits are kept rather than overwritten. The user is told to sync
                // manually instead.
                if (HasPendingChanges)
                {
                    StatusMessage = "MO actualizada — pulsa ↻ Sync MO para recalcular cantidades";
                    OnPropertyChanged(nameof(StatusMessage));
                    return;
                }

                // Realigns quantities with the new MO drivers without persisting them, then
                // rebuilds the sections from the EPP stored in the session.
                SyncFromMo(persist: false);
                ReloadUiFromSessionEpp();
            });
            return;
        }

        // Changes to this page's own data or to the operating-cost category are ignored while
        // edits are pending, so they cannot replace unsaved work. Otherwise they fall through to a
        // full Refresh.
        if (string.Equals(scope, "epp", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(scope, "gastos_operacionales", System.StringComparison.OrdinalIgnoreCase))
        {
            if (HasPendingChanges)
                return;
        }

        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
    }

    public void Refresh()
    {
        // The finally block resets IsLoading even when LoadFromSession throws.
        IsLoading = true;
        try { LoadFromSession(); }
        finally { IsLoading = false; }
    }

    bool IPageWithPendingChanges.HasPendingChanges => HasPendingChanges;

    bool IPageWithPendingChanges.TryDiscardChanges()
    {
        // Discarding always reports success. Cancel returns early when there is nothing to
        // discard.
        Cancel();
        return true;
    }

    bool IPageWithCommitChanges.TryApplyChanges()
    {
        // Reports failure when Save returned early because the page is not editable, which leaves
        // the pending flag set.
        Save();
        return !HasPendingChanges;
    }

    public void PrepareAddFromCatalog(EppSeccionVm? seccion, string side)
    {
        // A null section falls back to the first accessory section, which is itself null when no
        // accessory sections exist. AddFromCatalog then uses the side to choose a section.
        catalogTargetSeccion = seccion ?? AccOpcionalesSecciones.FirstOrDefault();
        catalogTargetSide = side;
        (AddCatalogItemCommand as RelayCommand<EppCatalogEntryVm>)?.RaiseCanExecuteChanged();
    }

    private void AddBlankItem(EppSeccionVm? sec)
    {
        if (sec == null || !CanEdit) return;
        // This also overwrites catalogTargetSide, which a later catalog add uses when no section
        // has been prepared.
        catalogTargetSide = GuessSide(sec);
        var cant = DefaultCantidad(catalogTargetSide);
        // The blank item starts at price 0, so it adds nothing to the totals or to either
        // breakdown until a price is entered.
        sec.AddItem("Nuevo elemento EPP", cant, 0m);
    }

    private void AddOpcionalBlank() => AddBlankItem(AccOpcionalesSecciones.FirstOrDefault());

    /// <summary>
    /// "dir" and "ind" give one quantity for every item on that side. Any other side uses the
    /// accessory formula, which also takes the item concept; blank items pass null.
    /// </summary>
    private decimal DefaultCantidad(string side, string? concepto = null)
        => side switch
        {
            "dir" => EppBudgetData.ComputeCantidadDirecta(MesesObra, MesesDirecta, DotacionDirecta),
            "ind" => EppBudgetData.ComputeCantidadIndirecta(MesesObra, MesesIndirecta, DotacionIndirecta),
            _ => EppBudgetData.ComputeCantidadOpcional(concepto, MesesObra, MesesDirecta, MesesIndirecta, DotacionDirecta)
        };

    private void LoadFromSession()
    {
        // Without an open project the page shows its empty state, disables editing and stops after
        // refreshing the navigation commands.
        ShowEmptyState = !workspace.HasOpenProject;
        CanEdit = !ShowEmptyState && !session.IsReadOnly;
        (GoToManoDeObraCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (GoToCostoCommand as RelayCommand)?.RaiseCanExecuteChanged();

        if (ShowEmptyState)
            return;

        // The whole load runs with suppressDirty set, so the driver setters in ApplyEppToUi keep
        // the stored quantities and trigger no persistence.
        suppressDirty = true;
        try
        {
            var project = session.Data;
            ProjectSnapshotIntegrity.Ensure(project);
            var drivers = EppBudgetData.ReadMoDrivers(project);
            var epp = project.Epp;
            // A missing or empty EPP is replaced by a seed built from the MO drivers. An editable
            // project also gets it pushed to GO 3.5 and the session marked dirty, under
            // suppressSessionReload so that write does not reload this page.
            if (epp == null || !epp.HasContent)
            {
                epp = EppBudgetData.CreateSeed(drivers.MesesObra, drivers.PromedioDirecto, drivers.DotacionIndirecta);
                project.Epp = epp;
                if (CanEdit)
                {
                    EppBudgetData.PushToGoCategory(project, epp);
                    suppressSessionReload = true;
                    try { session.MarkDirty(ProjectDirtyScope.Epp, ProjectDirtyScope.GastosOperacionales); }
                    finally { suppressSessionReload = false; }
                }
            }
            else
            {
                // Existing data keeps its items but takes the current MO headcounts. The result is
                // pushed to GO 3.5 without marking the session dirty.
                epp.ApplyMoDotacion(drivers.MesesObra, drivers.PromedioDirecto, drivers.DotacionIndirecta);
                project.Epp = epp;
                if (CanEdit)
                    EppBudgetData.PushToGoCategory(project, epp);
            }

            ApplyEppToUi(epp);
            // A fresh load always clears the pending flag. The status reports a sync only when
            // there are months of work and some headcount.
            HasPendingChanges = false;
            StatusMessage = drivers.MesesObra > 0 && drivers.PromedioDirecto + drivers.DotacionIndirecta > 0
                ? $"Sincronizado con MO · {drivers.MesesObra} meses · promedio {drivers.PromedioDirecto} dir. · {drivers.DotacionIndirecta} ind."
                : "MO en 0 — EPP listo para cuando cargues la dotación";
        }
        finally { suppressDirty = false; }
    }

    private void ReloadUiFromSessionEpp()
    {
        suppressDirty = true;
        try
        {
            // When the session holds no EPP, the default data is shown instead of a seed.
            var epp = session.Data.Epp ?? EppBudgetData.Default();
            ApplyEppToUi(epp);
            HasPendingChanges = false;
            StatusMessage = $"Sincronizado con MO · {DotacionDirecta} dir. · {DotacionIndirecta} ind. → GO 3.5";
        }
        finally { suppressDirty = false; }
    }

    /// <summary>
    /// Every caller sets suppressDirty first, so the driver setters below neither recompute
    /// quantities nor persist. Sections are loaded after the drivers, then totals are computed
    /// once, and the baseline snapshot is taken last so that it matches the screen.
    /// </summary>
    private void ApplyEppToUi(EppBudgetData epp)
    {
        MesesObra = System.Math.Max(0, epp.MesesObra);
        // Zero or negative stored cycles fall back to the class defaults of 3 and 6 months.
        MesesDirecta = epp.MesesDirecta > 0 ? epp.MesesDirecta : 3;
        MesesIndirecta = epp.MesesIndirecta > 0 ? epp.MesesIndirecta : 6;
        DotacionDirecta = epp.DotacionDirecta;
        DotacionIndirecta = epp.DotacionIndirecta;
        OpcionalesIncluidos = epp.OpcionalesIncluidos;

        LoadSecciones(MoDirectaSecciones, epp.MoDirecta);
        LoadSecciones(MoIndirectaSecciones, epp.MoIndirecta);
        LoadSecciones(AccOpcionalesSecciones, epp.AccesoriosOpcionales);

        UpdateMoSyncLabel();
        RecalcTotals();
        baselineEpp = BuildData();
    }

    /// <summary>
    /// A null source leaves the target empty. Each new section view model gets OnItemChanged as its
    /// change callback.
    /// </summary>
    private void LoadSecciones(ObservableCollection<EppSeccionVm> target, System.Collections.Generic.List<EppSeccionRow>? source)
    {
        target.Clear();
        foreach (var row in source ?? Enumerable.Empty<EppSeccionRow>())
            target.Add(new EppSeccionVm(row, OnItemChanged));
    }

    /// <summary>
    /// Runs for each item edit: totals are refreshed first so the persisted data and status text
    /// show the new amounts.
    /// </summary>
    private void OnItemChanged()
    {
        RecalcTotals();
        MarkDirty();
    }

    /// <summary>
    /// Overwrites every item quantity with the formula value, replacing manual edits. All direct
    /// items share one quantity, all indirect items share another, and accessories are computed per
    /// concept.
    /// </summary>
    private void ApplyQuantityFormulaToUi()
    {
        var cantDir = EppBudgetData.ComputeCantidadDirecta(MesesObra, MesesDirecta, DotacionDirecta);
        var cantInd = EppBudgetData.ComputeCantidadIndirecta(MesesObra, MesesIndirecta, DotacionIndirecta);

        foreach (var item in MoDirectaSecciones.SelectMany(s => s.Items))
            item.Cantidad = cantDir;

        foreach (var item in MoIndirectaSecciones.SelectMany(s => s.Items))
            item.Cantidad = cantInd;

        foreach (var item in AccOpcionalesSecciones.SelectMany(s => s.Items))
            item.Cantidad = EppBudgetData.ComputeCantidadOpcional(item.Concepto, MesesObra, MesesDirecta, MesesIndirecta, DotacionDirecta);

        RecalcTotals();
    }

    /// <summary>
    /// With no months of work the label stops showing headcounts and only says so.
    /// </summary>
    private void UpdateMoSyncLabel()
        => MoSyncLabel = MesesObra > 0
            ? $"MO · {MesesObra} meses · promedio {DotacionDirecta} · ind. {DotacionIndirecta}"
            : "MO · sin meses de obra";

    private void RecalcTotals()
    {
        TotalMoDirecta = MoDirectaSecciones.Sum(s => s.Subtotal);
        TotalMoIndirecta = MoIndirectaSecciones.Sum(s => s.Subtotal);
        TotalAccOpcionales = AccOpcionalesSecciones.Sum(s => s.Subtotal);
        // Example: direct 100 000, indirect 50 000 and accessories 20 000 give TotalEpp 170 000
        // when accessories are included and 150 000 when they are excluded.
        TotalEpp = TotalMoDirecta + TotalMoIndirecta + (OpcionalesIncluidos ? TotalAccOpcionales : 0m);

        var cntDir = MoDirectaSecciones.Sum(s => s.Items.Count);
        var cntInd = MoIndirectaSecciones.Sum(s => s.Items.Count);
        var cntOpc = AccOpcionalesSecciones.Sum(s => s.Items.Count);
        MoDirectaCountLabel = $"{cntDir} ítems · dot. {DotacionDirecta}";
        MoIndirectaCountLabel = $"{cntInd} ítems · roles {DotacionIndirecta}";
        AccOpcionalesCountLabel = OpcionalesIncluidos ? $"{cntOpc} ítems · Costo fijo" : $"{cntOpc} ítems · Excluido";
        // The clothing value always leaves accessories out, whether or not they are included in
        // the total.
        IndumentariaTotalLabel = $"Valor indumentaria: $ {TotalMoDirecta + TotalMoIndirecta:N0}";
        ItemsCountLabel = $"{cntDir + cntInd + cntOpc}";
        FooterText = $"Obra {MesesObra} meses · Directa (ciclo {MesesDirecta} m): {TotalMoDirectaLabel} · Indirecta (ciclo {MesesIndirecta} m): {TotalMoIndirectaLabel} · Acc. opcionales: {(OpcionalesIncluidos ? TotalAccOpcionalesLabel : "$ 0")} · GO 3.5 ← {TotalEppLabel}";

        // The label properties are computed or plain, so they are raised by hand after the totals
        // change.
        OnPropertyChanged(nameof(TotalEppLabel));
        OnPropertyChanged(nameof(TotalMoDirectaLabel));
        OnPropertyChanged(nameof(TotalMoIndirectaLabel));
        OnPropertyChanged(nameof(TotalAccOpcionalesLabel));
        OnPropertyChanged(nameof(GranTotalLabel));
        OnPropertyChanged(nameof(GranTotalDualLabel));
        OnPropertyChanged(nameof(MoDirectaCountLabel));
        OnPropertyChanged(nameof(MoIndirectaCountLabel));
        OnPropertyChanged(nameof(AccOpcionalesCountLabel));
        OnPropertyChanged(nameof(IndumentariaTotalLabel));
        OnPropertyChanged(nameof(ItemsCountLabel));
        OnPropertyChanged(nameof(FooterText));

        // The breakdowns are rebuilt last because they read the section totals and the drivers
        // assigned above.
        RebuildGroupedBreakdowns();

        foreach (var sec in MoDirectaSecciones.Concat(MoIndirectaSecciones).Concat(AccOpcionalesSecciones))
            sec.RefreshLabels();
    }

    /// <summary>
    /// Edits are written to the session and to GO 3.5 at once, while the page stays flagged as
    /// pending until Save or Cancel. The call does nothing during loads or on read-only projects.
    /// </summary>
    private void MarkDirty()
    {
        if (suppressDirty || !CanEdit)
            return;
        HasPendingChanges = true;
        PersistEppAndGo();
        StatusMessage = $"EPP sincronizado en vivo · GO 3.5 actualizado ({TotalEppLabel})";
    }

    /// <summary>
    /// Because MarkDirty already persists each edit, saving mainly moves the baseline to the
    /// current state and clears the pending flag.
    /// </summary>
    private void Save()
    {
        if (!CanEdit || ShowEmptyState)
            return;
        PersistEppAndGo();
        baselineEpp = BuildData();
        HasPendingChanges = false;
        StatusMessage = $"EPP guardado · GO 3.5 actualizado en Desglose de costos";
    }

    /// <summary>
    /// Restores the baseline on screen and persists it again, so the session matches what was there
    /// before the edits. Without a baseline the page reloads from the session.
    /// </summary>
    private void Cancel()
    {
        if (!HasPendingChanges)
            return;
        if (baselineEpp != null)
        {
            suppressDirty = true;
            try { ApplyEppToUi(baselineEpp); }
            finally { suppressDirty = false; }
            PersistEppAndGo();
        }
        else
        {
            LoadFromSession();
        }

        HasPendingChanges = false;
        StatusMessage = "Cambios descartados";
    }

    /// <summary>
    /// Builds a new snapshot from the current properties and sections through ToRow. It is used
    /// both for persistence and as the Cancel baseline.
    /// </summary>
    private EppBudgetData BuildData() => new()
    {
        MesesObra = MesesObra,
        MesesDirecta = MesesDirecta,
        MesesIndirecta = MesesIndirecta,
        DotacionDirecta = DotacionDirecta,
        DotacionIndirecta = DotacionIndirecta,
        OpcionalesIncluidos = OpcionalesIncluidos,
        MoDirecta = MoDirectaSecciones.Select(s => s.ToRow()).ToList(),
        MoIndirecta = MoIndirectaSecciones.Select(s => s.ToRow()).ToList(),
        AccesoriosOpcionales = AccOpcionalesSecciones.Select(s => s.ToRow()).ToList()
    };

    /// <summary>
    /// Guarda la nueva versión del Epp en session.Data, la vuelca a GO 3.5
    /// y marca el proyecto como modificado.
    /// </summary>
    private void PersistEppAndGo()
    {
        var project = session.Data;
        var data = BuildData();
        project.Epp = data;
        EppBudgetData.PushToGoCategory(project, data);
        // The flag covers only this call, so notifications raised during it are ignored by
        // OnSessionChanged instead of reloading the page over the data just written.
        suppressSessionReload = true;
        try { session.MarkDirty(ProjectDirtyScope.Epp, ProjectDirtyScope.GastosOperacionales); }
        finally { suppressSessionReload = false; }
    }

    /// <summary>
    /// Recalcula cantidades del EPP desde los meses y la dotación guardados en MO.
    /// </summary>
    /// <param name="persist">
    /// Guarda el resultado en la sesión y en GO 3.5.
    /// </param>
    private void SyncFromMo(bool persist)
    {
        // Read-only or empty pages never sync.
        if (!CanEdit) return;

        var drivers = EppBudgetData.ReadMoDrivers(session.Data);

        // The drivers are assigned with suppressDirty set so each setter skips its own formula
        // run, and the formula is applied once after all three are set.
        suppressDirty = true;
        try
        {
            MesesObra = drivers.MesesObra;
            DotacionDirecta = drivers.PromedioDirecto;
            DotacionIndirecta = drivers.DotacionIndirecta;

            ApplyQuantityFormulaToUi();

            var data = BuildData();
            // Only the accessory sections are replaced from the synced data. The direct and
            // indirect quantities already come from ApplyQuantityFormulaToUi.
            data.SyncQuantitiesFromDotacion();
            LoadSecciones(AccOpcionalesSecciones, data.AccesoriosOpcionales);
            RecalcTotals();
        }
        finally { suppressDirty = false; }

        // The pending flag is cleared in both branches; persisting also writes the synced data to
        // the session and to GO 3.5.
        if (persist)
        {
            PersistEppAndGo();
            HasPendingChanges = false;
            StatusMessage =
                $"Sync MO → EPP → GO 3.5 · {drivers.MesesObra} meses · promedio {drivers.PromedioDirecto} · ind. {drivers.DotacionIndirecta}.";
        }
        else
        {
            HasPendingChanges = false;
            StatusMessage =
                $"Cantidades alineadas con MO · {drivers.MesesObra} meses · promedio {drivers.PromedioDirecto} · ind. {drivers.DotacionIndirecta}.";
        }
        OnPropertyChanged(nameof(StatusMessage));
    }

    /// <summary>
    /// Rebuilds the seed template from the current MO drivers and replaces all sections with it.
    /// </summary>
    private void ResetSeed()
    {
        if (!CanEdit) return;
        suppressDirty = true;
        try
        {
            var drivers = EppBudgetData.ReadMoDrivers(session.Data);
            var seed = EppBudgetData.CreateSeed(
                drivers.MesesObra,
                drivers.PromedioDirecto,
                drivers.DotacionIndirecta);
            ApplyEppToUi(seed);
        }
        finally { suppressDirty = false; }
        // MarkDirty runs after suppression ends so the reset data is persisted. It also sets the
        // pending flag, so the reset message shows only after a save or cancel.
        MarkDirty();
        StatusMessage = "Plantilla EPP restablecida desde dotación MO";
        OnPropertyChanged(nameof(StatusMessage));
    }

    /// <summary>
    /// Searches the sections in direct, indirect, accessory order and removes the item from the
    /// first section that contains it. An item found nowhere is ignored.
    /// </summary>
    private void RemoveItem(EppItemVm? item)
    {
        if (item == null || !CanEdit) return;
        foreach (var sec in MoDirectaSecciones.Concat(MoIndirectaSecciones).Concat(AccOpcionalesSecciones))
        {
            if (sec.Items.Contains(item))
            {
                sec.RemoveItem(item);
                return;
            }
        }
    }

    private void AddFromCatalog(EppCatalogEntryVm? entry)
    {
        if (entry == null || !CanEdit) return;
        // A prepared section wins. Otherwise the first section on the current side is used, and
        // "opc" or any other value falls back to accessories. With no section available nothing is
        // added.
        var sec = catalogTargetSeccion
                  ?? (catalogTargetSide == "dir" ? MoDirectaSecciones.FirstOrDefault()
                     : catalogTargetSide == "ind" ? MoIndirectaSecciones.FirstOrDefault()
                     : AccOpcionalesSecciones.FirstOrDefault());
        if (sec == null) return;
        sec.AddItem(entry.Concepto, DefaultCantidad(catalogTargetSide, entry.Concepto), entry.Precio);
    }

    /// <summary>
    /// Membership decides the side, so any section not found in the direct or indirect lists is
    /// treated as an accessory.
    /// </summary>
    private string GuessSide(EppSeccionVm sec)
    {
        if (MoDirectaSecciones.Contains(sec)) return "dir";
        if (MoIndirectaSecciones.Contains(sec)) return "ind";
        return "opc";
    }
}
