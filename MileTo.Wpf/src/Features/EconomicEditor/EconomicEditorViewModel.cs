/*
 * Drives an editable grid of economic concepts that are priced on top of a unit direct cost. Rows
 * are added and removed through commands gated by CanEdit, which follows whether the workspace has
 * an open project and whether the session is read-only. CalculateAsync converts each row's text
 * labels into domain enums, runs the injected calculation service on the thread pool or the static
 * engine inline, then writes the results back onto the rows matched by concept code and refreshes
 * the grid. A session reset clears all rows and totals on the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.EconomicEditor;

public sealed class EconomicEditorViewModel : SessionAwareViewModelBase
{
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IEconomicCalculationService? economicCalc;
    /// <summary>
    /// Each CalculateAsync cancels the previous source before replacing it, so a superseded run
    /// stops at its cancellation check instead of writing results.
    /// </summary>
    private CancellationTokenSource? calculationCts;

    #region Observable Collections
    public ObservableCollection<EconomicConceptVm> Concepts { get; } = [];
    #endregion

    #region State Properties
    /// <summary>
    /// Drives CalculateCommand's can-execute; set true when a run starts and false in its finally
    /// block.
    /// </summary>
    public bool IsCalculating { get; private set => SetProperty(ref field, value); }
    public string StatusMessage { get; private set => SetProperty(ref field, value); } = "";
    /// <summary>
    /// Sent to the engine as the unit direct cost; Clear resets it to 0.
    /// </summary>
    public decimal DirectCost { get; set => SetProperty(ref field, value); }
    public decimal TotalCost { get; private set => SetProperty(ref field, value); }
    public bool IsDirty { get; private set => SetProperty(ref field, value); }
    /// <summary>
    /// False means CalculateAsync falls back to EconomicEngine on the calling thread.
    /// </summary>
    public bool HasService => economicCalc is not null;
    public bool ShowEmptyState { get; private set => SetProperty(ref field, value); }
    public bool IsReadOnly => session.IsReadOnly;
    /// <summary>
    /// Computed with no backing field, so SyncWorkspaceGate raises its change explicitly whenever
    /// ShowEmptyState may have moved.
    /// </summary>
    public bool CanEdit => !ShowEmptyState && !session.IsReadOnly;
    #endregion

    #region Commands
    public ICommand AddConceptCommand { get; }
    public ICommand RemoveConceptCommand { get; }
    public ICommand CalculateCommand { get; }
    #endregion

    #region Constructor
    /// <summary>WPF runtime path — <see cref="WpfAppHost" /> provides shared session and workspace.</summary>
    public EconomicEditorViewModel(
        IShellNavigationHost shell,
        Infrastructure.WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.EconomicCalculation)
    {
    }

    /// <summary>
    /// Marks this overload as the one dependency-injection activation uses; the host overload
    /// forwards here, and economicCalc may be null.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public EconomicEditorViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IEconomicCalculationService? economicCalc)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.economicCalc = economicCalc;

        // Both editing commands re-evaluate CanEdit; removal also needs a non-null row as its
        // parameter.
        AddConceptCommand = new RelayCommand(AddConcept, () => CanEdit);
        RemoveConceptCommand = new RelayCommand<EconomicConceptVm>(RemoveConcept,
            c => c is not null && CanEdit);
        // CalculateAsync catches its own exceptions, so failures reach the user through
        // StatusMessage rather than escaping the command.
        CalculateCommand = new RelayCommand(async () => await CalculateAsync(),
            () => !IsCalculating);

        // Sets the gate from the current workspace state so the first render is right before any
        // session event arrives.
        SyncWorkspaceGate();
    }
    #endregion

    #region Session Lifecycle

    /// <summary>Sincroniza el estado de gate del workspace.</summary>
    /// <remarks>
    /// Actualiza ShowEmptyState y las capacidades de edición para deshabilitar
    /// controles cuando no hay proyecto abierto.
    /// </remarks>
    private void SyncWorkspaceGate()
    {
        // No open project means the empty state shows, which in turn makes CanEdit false.
        ShowEmptyState = !workspace.HasOpenProject;
        OnPropertyChanged(nameof(CanEdit));
    }

    /// <summary>Intercepta cambios de sesión para limpiar el estado específico de la vista.</summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        // Resynced on every kind of session change, not only on reset.
        SyncWorkspaceGate();

        // Si la sesión fue cerrada a nivel global, limpiamos la colección física en la UI
        if (e.Kind == ProjectSessionChangeKind.Reset)
        {
            // With no current Application there is no dispatcher, and the rows are left as they
            // are.
            var app = System.Windows.Application.Current;
            if (app is not null)
            {
                // Clear changes the grid-bound collection, so it is marshalled to the UI thread;
                // the returned operation is discarded, so this handler returns before the clearing
                // runs.
                _ = app.Dispatcher.InvokeAsync(Clear);
            }
        }
    }
    #endregion

    #region User Actions
    private void AddConcept()
    {
        // Rechecked because the method can run without going through the command's can-execute.
        if (!CanEdit) return;

        // One past the highest SortOrder, or 1 when empty; orders 1, 2, 5 give 6.
        var nextOrder = Concepts.Count > 0
            ? Concepts.Max(c => c.SortOrder) + 1
            : 1;
        // Codes must stay unique because results map back by code; with rows ordered 1 and 2 and
        // an existing "con-3", the new row gets SortOrder 3 and code CON-4.
        var codeNumber = nextOrder;
        while (Concepts.Any(c => string.Equals(c.ConceptCode, $"CON-{codeNumber}", StringComparison.OrdinalIgnoreCase)))
            codeNumber++;

        Concepts.Add(new EconomicConceptVm
        {
            ConceptCode = $"CON-{codeNumber}",
            ConceptName = "Nuevo concepto",
            SortOrder = nextOrder,
        });
        IsDirty = true;
    }

    private void RemoveConcept(EconomicConceptVm? concept)
    {
        if (!CanEdit) return;
        // Remove returns false for a row not in the collection, so nothing is reindexed or marked
        // dirty.
        if (concept is not null && Concepts.Remove(concept))
        {
            Reindex();
            IsDirty = true;
        }
    }

    /// <summary>
    /// Renumbers SortOrder to 1..n in current order, ties broken by code, without moving rows in
    /// the collection; orders 1, 3, 4 become 1, 2, 3.
    /// </summary>
    private void Reindex()
    {
        var order = 1;
        // OrderBy sorts all rows before the first iteration, so rewriting SortOrder inside the
        // loop does not disturb the sequence.
        foreach (var c in Concepts.OrderBy(c => c.SortOrder).ThenBy(c => c.ConceptCode))
        {
            c.SortOrder = order++;
        }
    }
    #endregion

    #region Calculation
    /// <summary>
    /// Case-insensitive lookup from the Category label to the domain enum; ParseCategory falls back
    /// to Other for unknown labels.
    /// </summary>
    private static readonly Dictionary<string, EconomicCategory> CategoryByLabel =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Indirecto"]               = EconomicCategory.IndirectCost,
            ["GastosGenerales"]         = EconomicCategory.Overhead,
            ["Administracion"]          = EconomicCategory.Administration,
            ["Supervision"]             = EconomicCategory.Supervision,
            ["Contingencia"]            = EconomicCategory.Contingency,
            ["Riesgo"]                  = EconomicCategory.Risk,
            ["Utilidad"]                = EconomicCategory.Profit,
            ["Impuesto"]                = EconomicCategory.Tax,
            ["Recargo"]                 = EconomicCategory.Surcharge,
            ["Descuento"]               = EconomicCategory.Discount,
            ["RetencionInformativa"]    = EconomicCategory.InformativeWithholding,
            ["Otro"]                    = EconomicCategory.Other,
        };

    /// <summary>
    /// Unknown ConceptType labels fall back to Percentage in ParseCalculationType.
    /// </summary>
    private static readonly Dictionary<string, CalculationType> CalcTypeByLabel =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Porcentaje"]                    = CalculationType.Percentage,
            ["Fijo"]                          = CalculationType.FixedAmount,
            ["PorUnidad"]                     = CalculationType.AmountPerUnit,
            ["PorCantidad"]                   = CalculationType.AmountPerQuantity,
            ["PorcentajeAcumulado"]           = CalculationType.CumulativePercentage,
            ["PorcentajeSobreBaseSeleccionada"]= CalculationType.PercentageOnSelectedBase,
        };

    /// <summary>
    /// Unknown BaseType labels fall back to PreviousSubtotal in ParseCalculationBase.
    /// </summary>
    private static readonly Dictionary<string, CalculationBase> BaseByLabel =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CostoDirecto"]            = CalculationBase.DirectCost,
            ["Materiales"]              = CalculationBase.Materials,
            ["ManoDeObra"]              = CalculationBase.Labor,
            ["Equipos"]                 = CalculationBase.Equipment,
            ["Herramientas"]            = CalculationBase.Tools,
            ["Subcontrato"]             = CalculationBase.Subcontract,
            ["Transporte"]              = CalculationBase.Transport,
            ["Auxiliares"]              = CalculationBase.Auxiliaries,
            ["OtrosRecursos"]           = CalculationBase.OtherResources,
            ["CostoDirectoMasIndirecto"]= CalculationBase.DirectCostPlusIndirect,
            ["SubtotalAnterior"]        = CalculationBase.PreviousSubtotal,
            ["SubtotalAntesUtilidad"]   = CalculationBase.SubtotalBeforeProfit,
            ["SubtotalAntesImpuesto"]   = CalculationBase.SubtotalBeforeTax,
            ["PrecioAntesDescuentos"]   = CalculationBase.PriceBeforeDiscounts,
            ["PrecioFinalAnterior"]     = CalculationBase.FinalPreviousPrice,
            ["Personalizado"]           = CalculationBase.Custom,
        };

    public async Task CalculateAsync()
    {
        // Cancelling before the new source is created lets any earlier run see its token
        // cancelled.
        calculationCts?.Cancel();
        calculationCts = new CancellationTokenSource();
        var ct = calculationCts.Token;

        IsCalculating = true;
        StatusMessage = "Calculando...";

        try
        {
            // Rows are copied into new domain objects and a list now, so grid edits made while the
            // calculation runs do not change its input.
            var config = new EconomicConfig
            {
                Concepts = Concepts.Select(ToDomainConcept).ToList().AsReadOnly()
            };

            var input = new EconomicInput
            {
                UnitDirectCost = DirectCost,
                Config = config,
            };

            var service = economicCalc;
            // Task.Run with an already cancelled token throws OperationCanceledException, which
            // the catch below reports.
            var result = service is not null
                ? await Task.Run(() => service.Calculate(input, ct), ct)
                : EconomicEngine.Calculate(input, ct);

            // A superseded run returns here without touching rows, total or status.
            if (ct.IsCancellationRequested) return;

            // Mapear resultados de vuelta a VMs para que la grilla muestre
            // los valores calculados por columna (CalculatedValue ya existe,
            // SubtotalBefore/After para auditoría).
            var resultsByCode = result.ConceptsApplied
                .ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);

            foreach (var vm in Concepts)
            {
                // Rows with no applied result keep their previous calculated values.
                if (resultsByCode.TryGetValue(vm.ConceptCode, out var cr))
                {
                    vm.CalculatedValue = cr.RoundedValue;
                    vm.SubtotalBefore = cr.PreviousSubtotal;
                    vm.SubtotalAfter = cr.PostSubtotal;
                }
            }

            // The concept records raise no change notifications, so the grid's view is refreshed to
            // show the computed columns; a row still being edited defers that to the next run.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(Concepts);
            // IEditableCollectionView refuses Refresh while an item is being edited or added, so
            // both states are checked first.
            if (view is not System.ComponentModel.IEditableCollectionView { IsEditingItem: true } and not System.ComponentModel.IEditableCollectionView { IsAddingNew: true })
                view.Refresh();

            // Set even when the result reports errors.
            TotalCost = result.FinalUnitPrice;

            // Errors take precedence over warnings; each list is joined with "; ".
            if (result.Errors.Count > 0)
                StatusMessage = "Error: " + string.Join("; ", result.Errors);
            else if (result.Warnings.Count > 0)
                StatusMessage = "Cálculo completado con advertencias: " + string.Join("; ", result.Warnings);
            else
                StatusMessage = "Cálculo completado.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Cálculo cancelado.";
        }
        catch (Exception ex)
        {
            // Any other failure becomes the status message instead of propagating out of the
            // command.
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsCalculating = false;
        }
    }

    /// <summary>
    /// Each row becomes a fresh domain concept; labels pass through the lookup tables with their
    /// fallbacks, and IncludedInTotal maps to AffectsFinalPrice.
    /// </summary>
    private static EconomicConcept ToDomainConcept(EconomicConceptVm vm) => new()
    {
        Id                   = vm.Id,
        Code                 = vm.ConceptCode,
        Name                 = vm.ConceptName,
        Category             = ParseCategory(vm.Category),
        CalculationType      = ParseCalculationType(vm.ConceptType),
        CalculationBase      = ParseCalculationBase(vm.BaseType),
        Value                = vm.RateOrAmount,
        Order                = vm.SortOrder,
        IsActive             = vm.IsActive,
        AffectsFinalPrice    = vm.IncludedInTotal,
        IsInformative        = vm.IsInformative,
    };

    private static EconomicCategory ParseCategory(string label)
        => CategoryByLabel.TryGetValue(label, out var v) ? v : EconomicCategory.Other;

    private static CalculationType ParseCalculationType(string label)
        => CalcTypeByLabel.TryGetValue(label, out var v) ? v : CalculationType.Percentage;

    private static CalculationBase ParseCalculationBase(string label)
        => BaseByLabel.TryGetValue(label, out var v) ? v : CalculationBase.PreviousSubtotal;

    /// <summary>
    /// Returns rows, both costs, the dirty flag and the status to their initial values after a
    /// session reset.
    /// </summary>
    private void Clear()
    {
        Concepts.Clear();
        DirectCost = 0;
        TotalCost = 0;
        IsDirty = false;
        StatusMessage = "";
    }
    #endregion
}
