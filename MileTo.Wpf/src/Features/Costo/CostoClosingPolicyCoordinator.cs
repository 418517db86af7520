using MileTo.Wpf.Infrastructure;
using System.Windows;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Coordinador del backbone de la póliza de cierre comercial de costo. Extraído de
/// <see cref="CostoViewModel"/> para reducir el tamaño de la clase sin cambiar
/// comportamiento. Los miembros de instancia del VM se acceden mediante <c>_vm.X</c>
/// (estado, Negotiated section, Staffing, Command/Nav y helpers de formato).
/// </summary>
internal sealed class CostoClosingPolicyCoordinator
{
    // PERF: parámetros ABSOLUTOS (cifras, no %) que se re-sellan con el costo actual al
    // cambiarlos.
    private static readonly HashSet<string> AbsoluteAmountParams = new(StringComparer.Ordinal)
    {
        "TargetPriceClp", "FeeClp", "TargetCostClp", "GainshareCapClp",
    };

    private readonly CostoViewModel _vm;

    public CostoClosingPolicyCoordinator(CostoViewModel vm)
    {
        _vm = vm;
    }

    // ════════════════════════════════════════════════════════════════════
    //  OPCIÓN A — SECCIÓN "ACUERDOS COMERCIALES NEGOCIADOS" (preservado)
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Construye las filas de la sección "Acuerdos comerciales negociados"
    /// a partir del modelo persistido.
    /// </summary>
    public void RefreshNegotiatedDiscountsSection(ProjectFileData data)
    {
        _vm.NegotiatedDiscounts.Clear();
        // A null list in the project file is treated as empty.
        foreach (var row in data.NegotiatedDiscounts ?? new List<NegotiatedDiscountRow>())
        {
            _vm.NegotiatedDiscounts.Add(new NegotiatedDiscountVm(row, OnNegotiatedDiscountsChanged, () => _vm.CanEdit));
        }
    }

    public void OnNegotiatedDiscountsChanged()
    {
        PersistNegotiatedDiscounts(markDirty: true);
    }

    public void PersistNegotiatedDiscounts(bool markDirty)
    {
        // In read-only mode or with no project open, nothing is written back to the session, so UI
        // edits never reach the project data.
        if (!_vm.CanEdit || _vm.ShowEmptyState)
        {
            return;
        }

        // The whole list is replaced from the view models on every change, so order and removals
        // persist as shown in the grid.
        _vm.Session.Data.NegotiatedDiscounts = _vm.NegotiatedDiscounts.Select(x => x.ToRow()).ToList();

        // With markDirty false the session data is synced, but the cost is not recomputed and
        // nothing is flagged dirty.
        if (!markDirty)
        {
            return;
        }

        // RefreshCostOnly can come back to rebuild this section from session data; the flag stops
        // that rebuild from replacing the row view models the user is editing. The finally clears
        // it even when marking dirty or recomputing throws.
        _vm.SuppressNegotiatedDiscountsRefresh = true;
        try
        {
            _vm.Session.MarkDirty(ProjectDirtyScope.NegotiatedDiscounts);
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressNegotiatedDiscountsRefresh = false;
        }
    }

    public void AddNegotiatedDiscount()
    {
        if (!_vm.CanEdit)
        {
            return;
        }

        _vm.NegotiatedDiscounts.Add(new NegotiatedDiscountVm(new NegotiatedDiscountRow(), OnNegotiatedDiscountsChanged, () => _vm.CanEdit));
        PersistNegotiatedDiscounts(markDirty: true);
    }

    public void RemoveNegotiatedDiscount(NegotiatedDiscountVm item)
    {
        if (!_vm.CanEdit || item == null)
        {
            return;
        }

        _vm.NegotiatedDiscounts.Remove(item);
        PersistNegotiatedDiscounts(markDirty: true);
    }

    // ════════════════════════════════════════════════════════════════════
    //  DOTACIÓN / STAFFING PLAN
    // ════════════════════════════════════════════════════════════════════

    public void RefreshStaffingPlanSection(ProjectFileData data)
    {
        _vm.StaffingPlan.Clear();
        foreach (var row in data.StaffingPlan ?? new List<StaffingRoleRow>())
        {
            _vm.StaffingPlan.Add(new StaffingRoleVm(row, OnStaffingPlanChanged, () => _vm.CanEdit));
        }
        // The total is recomputed after rebuilding so the label matches the rows just loaded, and
        // it is 0 when the plan is empty or null.
        UpdateStaffingPlanTotal();
    }

    public void UpdateStaffingPlanTotal()
    {
        var totalCost = _vm.StaffingPlan.Sum(x => x.TotalClp);
        _vm.TotalStaffingPlanLabel = CurrencyFormat.Clp(totalCost);
    }

    public void OnStaffingPlanChanged()
    {
        UpdateStaffingPlanTotal();
        PersistStaffingPlan(markDirty: true);
    }

    public void PersistStaffingPlan(bool markDirty)
    {
        if (!_vm.CanEdit || _vm.ShowEmptyState)
        {
            return;
        }

        _vm.Session.Data.StaffingPlan = _vm.StaffingPlan.Select(x => x.ToRow()).ToList();

        if (!markDirty)
        {
            return;
        }

        // Same guard as the negotiated discounts: the staffing rows being edited must not be
        // rebuilt by the recompute this triggers.
        _vm.SuppressStaffingPlanRefresh = true;
        try
        {
            _vm.Session.MarkDirty(ProjectDirtyScope.StaffingPlan);
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressStaffingPlanRefresh = false;
        }
    }

    public void AddStaffingRole()
    {
        if (!_vm.CanEdit)
        {
            return;
        }

        // New roles start at 100% dedication for one month, so they add their full monthly cost to
        // the total right away.
        _vm.StaffingPlan.Add(new StaffingRoleVm(
            new StaffingRoleRow { DedicacionPct = 100m, Meses = 1 },
            OnStaffingPlanChanged,
            () => _vm.CanEdit));
        PersistStaffingPlan(markDirty: true);
    }

    public void RemoveStaffingRole(StaffingRoleVm item)
    {
        if (!_vm.CanEdit || item == null)
        {
            return;
        }

        _vm.StaffingPlan.Remove(item);
        // The total is refreshed before persisting so the label stays correct even when
        // persistence returns early in read-only or empty state.
        UpdateStaffingPlanTotal();
        PersistStaffingPlan(markDirty: true);
    }


    // ════════════════════════════════════════════════════════════════════
    //  Precio Cerrado Comercial – política de cierre
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Sincroniza la sección de política de cierre con el estado vigente y refresca
    /// el resultado + salvaguardas. Idempotente.
    /// </summary>
    public void RefreshClosingPolicySection(
        CostBreakdown cost,
        string moneda,
        decimal valorUf,
        decimal tipoCambio)
    {
        var selection = _vm.Session.Data.ClosingPolicy ?? ClosingPolicySelection.Default();
        _vm.ClosingPolicySection.SetSilent(selection);

        // A result already carried by the breakdown wins. The engine runs here only when the
        // breakdown carries none.
        var result = cost.ClosingPolicyResult ?? ClosingPolicyEngine.Apply(cost, selection);
        var conv = _vm.CurrencySvc;
        var (ventaMoney, ventaClp) = conv.FormatMoneyPairFromClp(result.VentaFinalClp, moneda, valorUf, tipoCambio);
        var (margenMoney, margenClp) = conv.FormatMoneyPairFromClp(result.MargenClp, moneda, valorUf, tipoCambio);
        // When the conversion returns no CLP text (empty string), the margin shows only the amount
        // and the percentage, e.g. "… · 12.5%".
        var margenText = margenClp.Length == 0 ? $"{margenMoney} · {result.MargenPct:N1}%" : $"{margenMoney} ({margenClp}) · {result.MargenPct:N1}%";

        _vm.ClosingPolicySection.SetResult(result, ventaMoney, ventaClp, margenText);
        _vm.ClosingPolicySection.SetSafeguards(selection, cost.CostoDirectoClp);
    }

    /// <summary>
    /// Persiste el cambio de <see cref="ClosingPolicyType"/> tras confirmación del usuario,
    /// marca sucio la tarjeta y recomputa.
    /// </summary>
    public void CommitClosingPolicyType(ClosingPolicyType policy)
    {
        if (!_vm.CanEdit)
        {
            return;
        }

        // A missing policy is created with defaults and stored in the session before the
        // comparison, so a later commit changes the stored object itself.
        var selection = _vm.Session.Data.ClosingPolicy ?? (_vm.Session.Data.ClosingPolicy = ClosingPolicySelection.Default());
        // Re-selecting the current policy does nothing: no prompt, no undo point, no audit entry.
        if (selection.Policy == policy)
        {
            return;
        }

        // Confirmación obligatoria del usuario antes de comprometer el cambio de política.
        var textoPolitica = ClosingPolicyOptionVm.All.FirstOrDefault(o => o.Value == policy)?.DisplayName ?? policy.ToString();
        if (!_vm.ConfirmAction("Cambiar política de cierre", "¿Desea cambiar la política de cierre comercial a «" + textoPolitica + "»?\n\nEsto afectará la fórmula de cálculo de la venta final y los márgenes del proyecto."))
        {
            // On cancel, the section is reset to the stored selection so the control stops showing
            // the rejected choice.
            _vm.ClosingPolicySection.SetSilent(selection);
            return;
        }

        // The undo point is taken before the policy is changed, so undoing returns to the previous
        // policy.
        _vm.Undo?.PushUndoPoint(_vm.Session, "Cambiar política de cierre a " + textoPolitica);
        _vm.Audit?.RecordLifecycle("Política de cierre", $"{selection.Policy} → {policy}");
        selection.Policy = policy;
        _vm.Session.MarkDirty(ProjectDirtyScope.ClosingPolicy);
        _vm.RefreshCostOnly();
    }

    /// <summary>
    /// Persiste un único parámetro de la política (controles GAIN-SHARE / FEE / PRECIO)
    /// y recomputa el resultado comercial en vivo.
    /// </summary>
    public void CommitClosingPolicyParam(string paramName, decimal value)
    {
        if (!_vm.CanEdit)
        {
            return;
        }

        var selection = _vm.Session.Data.ClosingPolicy ?? (_vm.Session.Data.ClosingPolicy = ClosingPolicySelection.Default());
        switch (paramName)
        {
            // Unknown parameter names fall through without changing the selection, yet the card is
            // still marked dirty and the cost is recomputed.
            case nameof(ClosingPolicySelection.TargetPriceClp): selection.TargetPriceClp = value; break;
            case nameof(ClosingPolicySelection.LumpSumMinRiskPct): selection.LumpSumMinRiskPct = value; break;
            case nameof(ClosingPolicySelection.FeeClp): selection.FeeClp = value; break;
            case nameof(ClosingPolicySelection.FeePct): selection.FeePct = value; break;
            case nameof(ClosingPolicySelection.TargetCostClp): selection.TargetCostClp = value; break;
            case nameof(ClosingPolicySelection.GainsharePct): selection.GainsharePct = value; break;
            case nameof(ClosingPolicySelection.GainshareCapClp): selection.GainshareCapClp = value; break;
        }

        // PERF: cifras ABSOLUTAS (no %) sobre el costo directo vigente son
        // (re)ancla manual del operador → re-sellar. Los %·costo solo escalan con el
        // motor y no necesitan ancla.
        if (AbsoluteAmountParams.Contains(paramName))
        {
            // Only absolute amounts re-stamp the anchor; percentage parameters scale with the
            // direct cost and keep the previous stamp.
            selection.ParamsStampedAt = AppClock.Now;
            try
            {
                // The anchor is the direct cost rebuilt from the current session data after the
                // parameter above was written. If the rebuild throws, the timestamp still moves
                // but the stamped cost keeps its old value.
                selection.ParamsStampedCostoEjecucionClp = _vm.Dashboard
                    .BuildCost(_vm.Session.Data).CostoDirectoClp;
            }
            catch
            {
                // Deja el ancla como estaba si el recómputo no está disponible.
            }
        }
        _vm.Session.MarkDirty(ProjectDirtyScope.ClosingPolicy);
        _vm.RefreshCostOnly();
    }

    /// <summary>Helper para el botón "+ Aplicar" del panel NEGOCIADO.</summary>
    public void ApplyNegotiatedTargetPrice(decimal targetPrice)
    {
        // This undo point is pushed before CommitClosingPolicyType, which may push its own. When
        // the policy is already TargetPrice, this one alone covers the price change.
        // CommitClosingPolicyType is skipped when the user cannot edit or cancels the prompt, but
        // the price commit below still runs when editing is allowed.
        _vm.Undo?.PushUndoPoint(_vm.Session, "Aplicar precio objetivo negociado");
        CommitClosingPolicyType(ClosingPolicyType.TargetPrice);
        CommitClosingPolicyParam(nameof(ClosingPolicySelection.TargetPriceClp), targetPrice);
    }
}
