/*
 * Computes cost and sale totals for one partida, validates cubicacion rows against the material
 * catalog, and passes edits and deletions on to the shared project session. CubicacionPresenter
 * reads all project data (itemizado, materiales, cubicacion, APUs, percentages) from
 * BudgetProjectSession and hands rows to IBudgetCalculationService, which it reaches through
 * CubicacionPresenterServices. Sale pricing first looks for a frozen CLP total on the itemizado
 * row. Without one, it recomputes the whole project budget and takes the partida's row from the
 * client offer. The edit and delete methods call EnsureWritable on the session before changing it.
 */
namespace MileTo;

/// <summary>
/// Dependencias compartidas para presentadores derivados de la vista de cubicacion.
/// </summary>
public sealed class CubicacionPresenterServices
{
    public CubicacionPresenterServices(
        IBudgetCalculationService budgetCalculation,
        CubicacionCompositionService composition)
    {
        // Both dependencies are required, so a null argument fails at construction instead of at
        // first use.
        BudgetCalculation = budgetCalculation ?? throw new ArgumentNullException(nameof(budgetCalculation));
        Composition = composition ?? throw new ArgumentNullException(nameof(composition));
    }

    public IBudgetCalculationService BudgetCalculation { get; }

    public CubicacionCompositionService Composition { get; }
}

/// <summary>
/// Totales monetarios de una partida derivados del costo directo calculado.
/// </summary>
public sealed record CubicacionPartidaTotals(
    decimal Materiales,
    decimal ManoObra,
    decimal CostoDirecto,
    decimal PrecioUnitario,
    decimal TotalPartida,
    decimal PrecioVentaUnitario = 0m,
    decimal TotalVenta = 0m);

/// <summary>
/// Resultado de validacion de una fila de cubicacion.
/// </summary>
public sealed record CubicacionRowValidation(
    string? CodigoError,
    string? CantidadError,
    IReadOnlyList<string> Errors,
    bool HasError,
    string ErrorMessage,
    bool PrecioVencido = false);

/// <summary>
/// Logica de interfaz para la vista de cubicacion sin dependencias de ObservableCollection.
/// </summary>
public sealed class CubicacionPresenter
{
    private readonly CubicacionPresenterServices _services;
    /// <summary>
    /// The presenter keeps no row data of its own, so each calculation reads the session's current
    /// state.
    /// </summary>
    private readonly BudgetProjectSession _session;

    public CubicacionPresenter(CubicacionPresenterServices services, BudgetProjectSession session)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Calcula los totales de la partida desde el costo directo calculado, nunca desde memoria.
    /// </summary>
    public CubicacionPartidaTotals CalculatePartidaTotals(string partidaId, IReadOnlyList<CubicacionRow> rows)
    {
        // A row counts as active if any text field is non-blank or any quantity or price is
        // nonzero, which keeps fully blank placeholder rows away from the calculator.
        var activeRows = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Codigo) || !string.IsNullOrWhiteSpace(r.Descripcion) || r.Cantidad != 0m || r.MatClp != 0m || r.MoClp != 0m || r.MatUf != 0m || r.MoUf != 0m)
            .ToList();

        // When there are no active rows, the calculation service is skipped and every total is
        // zero, with the sale fields taking their zero defaults.
        if (activeRows.Count == 0)
        {
            return new CubicacionPartidaTotals(0m, 0m, 0m, 0m, 0m);
        }

        // Only this partida's active rows are costed here, using the session's overhead, profit
        // and square-meter values.
        var cost = _services.BudgetCalculation.CalculateBudget(
            activeRows,
            BudgetSettings.FromValues(_session.GastosGeneralesPct, _session.UtilidadPct, _session.MetrosCuadrados));

        var item = _session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, partidaId, StringComparison.OrdinalIgnoreCase));
        // A missing itemizado entry gives a quantity of 1, so the unit cost equals the direct
        // cost. A zero quantity gives a unit cost of 0 instead of dividing by zero. Example:
        // CostoDirectoUf 120 with Cantidad 4 gives PrecioUnitario 30.
        var quantity = item?.Cantidad ?? 1m;
        var unitCost = quantity == 0m ? 0m : cost.CostoDirectoUf / quantity;

        var (unitSale, totalSale) = ResolvePartidaSalePricing(partidaId, item, cost);

        // TotalPartida is the direct cost itself, not the unit cost times the quantity.
        return new CubicacionPartidaTotals(
            cost.MaterialesUf,
            cost.ManoObraUf,
            cost.CostoDirectoUf,
            unitCost,
            cost.CostoDirectoUf,
            unitSale,
            totalSale);
    }

    private (decimal UnitSale, decimal TotalSale) ResolvePartidaSalePricing(
        string partidaId,
        ItemizadoRow? item,
        CostBreakdown partidaCost)
    {
        var frozenTotalClp = item?.PrecioVentaCongeladoClp;
        var quantity = item?.Cantidad ?? 1m;
        // A positive frozen total overrides any recomputation. It is divided by the quantity, so
        // 1000 with Cantidad 4 gives 250 per unit after Money.Round. With a quantity of zero or
        // less, the unit price is 0.
        if (frozenTotalClp.HasValue && frozenTotalClp.Value > 0m)
        {
            var frozenUf = quantity > 0m ? Money.Round(frozenTotalClp.Value / quantity) : 0m;
            return (frozenUf, frozenTotalClp.Value);
        }

        // Without a frozen total, the budget is computed over all cubicacion rows, APUs and
        // itemizado, so the offer builder can split the project-wide sale total among partidas.
        var costForSale = _services.BudgetCalculation.CalculateBudget(
            _session.Cubicacion,
            BudgetSettings.FromProject(_session.ProjectInfo),
            _session.Apus,
            _session.Itemizado);

        // The net sale total is used when it is positive; otherwise the gross sale total is used.
        var saleTotalUf = costForSale.TotalVentaNetoUf > 0m
            ? costForSale.TotalVentaNetoUf
            : costForSale.TotalVentaUf;

        var sales = OfferClienteRowBuilder.Build(
            _session.Itemizado,
            costForSale,
            saleTotalUf,
            _session.ProjectInfo?.Nombre ?? "Proyecto");

        // Title rows are skipped, and a row matches on either the partida id or the item code,
        // ignoring case. The first match wins.
        var row = sales.FirstOrDefault(r =>
            !r.EsTitulo &&
            (string.Equals(r.Id, partidaId, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(r.Item, item?.Item, StringComparison.OrdinalIgnoreCase)));

        var totalSaleUf = row?.TotalUf ?? 0m;
        // If no matching row has a positive total, the partida's direct cost is scaled by the
        // project's sale-to-cost ratio. Example: a project sale total of 1500 over a direct cost
        // of 1000 gives a factor of 1.5, so a partida cost of 80 becomes 120.
        if (totalSaleUf <= 0m && partidaCost.CostoDirectoUf > 0m && saleTotalUf > 0m && costForSale.CostoDirectoUf > 0m)
        {
            var factor = saleTotalUf / costForSale.CostoDirectoUf;
            totalSaleUf = Money.Round(partidaCost.CostoDirectoUf * factor);
        }

        var unitSaleUf = quantity > 0m ? Money.Round(totalSaleUf / quantity) : 0m;
        return (unitSaleUf, totalSaleUf);
    }

    /// <summary>
    /// Construye el indice de materiales por codigo para busquedas O(1).
    /// </summary>
    public IReadOnlyDictionary<string, MaterialRow> BuildMaterialesIndex()
    {
        // Keys are matched case-insensitively, materials with blank codes are skipped, and TryAdd
        // keeps the first material when a code is duplicated.
        var dict = new Dictionary<string, MaterialRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in _session.Materiales)
        {
            if (!string.IsNullOrWhiteSpace(material.Codigo))
            {
                dict.TryAdd(material.Codigo, material);
            }
        }

        return dict;
    }

    /// <summary>
    /// Valida una fila de cubicacion contra el catalogo de materiales.
    /// </summary>
    public CubicacionRowValidation ValidateRow(CubicacionRow row)
    {
        // This overload rebuilds the index on every call; to validate many rows, build the index
        // once and pass it to the other overload.
        return ValidateRow(row, BuildMaterialesIndex());
    }

    /// <summary>
    /// Valida una fila usando un indice precalculado de materiales.
    /// </summary>
    public CubicacionRowValidation ValidateRow(
        CubicacionRow row,
        IReadOnlyDictionary<string, MaterialRow> materialesPorCodigo)
    {
        var errors = new List<string>();
        string? codigoError = null;
        string? cantidadError = null;

        MaterialRow? material = null;
        var codigoIngresado = !string.IsNullOrWhiteSpace(row.Codigo);
        if (codigoIngresado)
        {
            materialesPorCodigo.TryGetValue(row.Codigo!, out material);
        }

        // A blank code is not an error; only a code that was entered but is missing from the index
        // is flagged.
        if (codigoIngresado && material is null)
        {
            codigoError = $"Código '{row.Codigo}' no existe en el catálogo.";
        }

        if (!string.IsNullOrWhiteSpace(codigoError))
        {
            errors.Add(codigoError);
        }

        var hasFormula = HasFormula(row);
        // A zero quantity is flagged only when a code was entered and the row has no operation,
        // total expression or non-blank quantity expression.
        if (row.Cantidad == 0m && !hasFormula && codigoIngresado)
        {
            cantidadError = "Cantidad es cero.";
            errors.Add(cantidadError);
        }

        // A zero price is flagged when both the material and labor prices, after fallback, are
        // zero, unless the row has an Esclavo with a nonzero quantity. The message is added to
        // codigoError after " / ", while the errors list gets separate text.
        if (row.MatClpConFallback == 0m && row.MoClpConFallback == 0m && codigoIngresado && !EsclavoConCantidad(row))
        {
            codigoError = string.IsNullOrWhiteSpace(codigoError) ? "El precio del material es 0." : codigoError + " / El precio del material es 0.";
            errors.Add("Precio unitario es cero.");
        }

        // The stale-price flag, set when the price date is more than 180 days before today, is
        // reported separately and does not affect HasError.
        var precioVencido = material is not null && material.FechaPrecio < DateTime.Today.AddDays(-180);

        return new CubicacionRowValidation(
            codigoError,
            cantidadError,
            errors,
            errors.Count > 0,
            string.Join("\n", errors),
            precioVencido);
    }

    /// <summary>
    /// Sincroniza composicion compleja tras editar una fila.
    /// </summary>
    public void AfterRowEdited(CubicacionRow row)
    {
        // The session must be writable before the row's composition is synced.
        _session.EnsureWritable("editar cubicación");
        _session.SyncCubicacionRowComposition(row);
    }

    public void AfterMedicionesChanged(string itemId)
    {
        _session.EnsureWritable("editar mediciones de cubicación");
        _session.ApplyCubicacionMedicionesForPartida(itemId);
    }

    /// <summary>
    /// Elimina los recursos indicados y marca la cubicacion como modificada.
    /// </summary>
    public void DeleteRows(IReadOnlyCollection<string> rowIds)
    {
        // A null or empty list returns at once, without the writable check and without marking the
        // project dirty.
        if (rowIds is null || rowIds.Count == 0)
        {
            return;
        }

        _session.EnsureWritable("eliminar recursos de cubicación");
        _session.RemoveCubicacionRows(rowIds);
        // Only the Cubicacion scope is marked dirty, and only after the rows have been removed.
        _session.MarkDirty(ProjectDirtyScope.Cubicacion);
    }

    private static bool HasFormula(CubicacionRow row)
    {
        return !string.IsNullOrWhiteSpace(row.Operacion) ||
               !string.IsNullOrWhiteSpace(row.TotalExpression) ||
               (row.QtyExpressions?.Any(e => !string.IsNullOrWhiteSpace(e)) ?? false);
    }

    private static bool EsclavoConCantidad(CubicacionRow row)
    {
        return row.Esclavo is not null && row.Cantidad != 0m;
    }
}
