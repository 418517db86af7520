/*
 * Runs a fixed series of pre-export checks over a budget's itemized partidas, quantity takeoff
 * lines, price list, APUs, project settings and technical documents, and collects the findings as
 * a sorted list of FinalReviewIssue records. Build turns every null input collection into an empty
 * list and builds case-insensitive lookups once. It then calls each Add… method in turn, and each
 * one appends to the same issues list. The financial checks run a BudgetEngine obtained from the
 * injected factory. The measurement-versus-plan check goes through one shared
 * AntecedentesTecnicosService. Items whose partida has a non-APU commercial rule are left out of
 * the per-partida quantity, valuation, APU and engine checks.
 */
namespace MileTo;

public sealed class FinalReviewService : IFinalReviewService
{
    /// <summary>
    /// Factory for the budget engine. AddFinancialGuards calls it once per Build, and the engine
    /// result feeds the inconsistency, closing-policy, total and margin checks.
    /// </summary>
    private readonly Func<BudgetEngine> _engineFactory;

    /// <summary>
    /// Turns null into an empty string so that dictionary keys, set lookups, composed Ids and issue
    /// text fields are never null; every ItemId lookup in this class goes through it.
    /// </summary>
    private static string S(string? value) => value ?? string.Empty;

    /// <summary>
    /// Chains to the injectable constructor with null, which makes it fall back to a factory that
    /// creates a new BudgetEngine on each call.
    /// </summary>
    public FinalReviewService() : this(null) { }
    /// <summary>
    /// Created once per service instance and reused by every Build; only the measurement check in
    /// AddAntecedentesTecnicosWarnings uses it.
    /// </summary>
    private readonly AntecedentesTecnicosService _antecedentes = new();

    /// <summary>
    /// A null factory is replaced by one that constructs a default BudgetEngine, so _engineFactory
    /// is never null after construction.
    /// </summary>
    public FinalReviewService(Func<BudgetEngine>? engineFactory)
    {
        _engineFactory = engineFactory ?? (() => new BudgetEngine());
    }

    /// <summary>
    /// Only the takeoff-related collections are required; the optional arguments widen the checks.
    /// When proyecto is null, the commercial-rule, family-factor and cut-off-date checks add
    /// nothing. The financial checks then work with a blank project and settings derived from it.
    /// </summary>
    public FinalReviewSummary Build(
        IEnumerable<ItemizadoRow> itemizado,
        IEnumerable<MaterialRow> materiales,
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<ApuRow> apus,
        ProjectInfoRow? proyecto = null,
        BudgetSettings? settings = null,
        IEnumerable<ChangeOrderRow>? changeOrders = null,
        IEnumerable<AntecedenteTecnicoRow>? antecedentes = null,
        IEnumerable<MeasurementLineRow>? mediciones = null,
        IEnumerable<ZonaProyecto>? zonas = null,
        bool isZonaLibre = false)
    {
        // Each source is materialized once so that every check enumerates the same snapshot; a
        // lazy query passed in is not re-run per check.
        var itemList = (itemizado ?? Enumerable.Empty<ItemizadoRow>()).ToList();
        var materialList = (materiales ?? Enumerable.Empty<MaterialRow>()).ToList();
        var cubList = (cubicacion ?? Enumerable.Empty<CubicacionRow>()).ToList();
        var apuList = (apus ?? Enumerable.Empty<ApuRow>()).ToList();
        var issues = new List<FinalReviewIssue>();

        // Lookup from item Id to its row for labelling issues. Blank Ids are skipped, and when two
        // rows share an Id regardless of case, the first one wins.
        var itemById = itemList
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => S(x.Id), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A null project yields an empty rule list, so overriddenItemIds is empty and no item is
        // excluded.
        var commercialRules = proyecto?.CommercialPartidaRules ?? new List<CommercialPartidaRule>();
        // Collects items whose PartidaId matches a rule that opts out of the project model and
        // uses a model other than Apu. Those items are priced by their commercial rule, so the
        // takeoff-based checks and the engine inconsistencies skip them.
        var overriddenItemIds = itemList
            .Where(i => commercialRules.Any(r => !r.UseProjectModel && r.PartidaId == i.PartidaId && r.Model != CommercialCostingModel.Apu))
            .Select(i => S(i.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Call order only sets insertion order. OrderBy and ThenBy are stable, though, so issues
        // tied on every sort key keep this order in the result.
        AddCommercialModelIssues(issues, itemList, commercialRules);
        AddEmptyOrIncompletePartidas(issues, itemList, cubList, overriddenItemIds);
        AddZeroQuantities(issues, cubList, itemById);
        AddPartidasSinValorizacionGlobal(issues, itemList, cubList, overriddenItemIds);
        AddMaterialsWithoutPrice(issues, cubList, materialList, itemById);
        AddAreasNotAssigned(issues, cubList, itemById, zonas, isZonaLibre);
        AddMissingOrIncompleteApus(issues, itemList, cubList, apuList, settings, overriddenItemIds);
        AddFamiliasSinFactorPresentacion(issues, proyecto, cubList);
        AddLineasDeEquipoSinClasificar(issues, cubList);
        AddFinancialGuards(issues, proyecto, settings, cubList, apuList, itemList, changeOrders, overriddenItemIds);
        AddPriceTraceabilityWarnings(issues, apuList);
        AddFormulaSyntaxErrors(issues, cubList, itemById);
        // An explicit antecedentes argument takes precedence over the list stored on the project;
        // the project's list is used only when the argument is null.
        AddAntecedentesTecnicosWarnings(issues, proyecto, antecedentes ?? proyecto?.AntecedentesTecnicos, mediciones);

        // Sorted by severity (Blocker first), then by category rank, then by item number padded
        // for numeric order, then by code with default string ordering.
        return new FinalReviewSummary
        {
            Issues = issues
                .OrderBy(x => SeveritySort(x.Severity))
                .ThenBy(x => CategorySort(x.Category))
                .ThenBy(x => NaturalKey(x.Item))
                .ThenBy(x => x.Codigo)
                .ToList()
        };
    }

    /// <summary>
    /// Returns true for blank input and for placeholder labels. Comparison happens after Normalize,
    /// so "Sin área" becomes "SIN AREA" and matches, as do "general", " n/a " and "No asignado".
    /// </summary>
    public bool IsAreaNotAssigned(string? area)
    {
        if (string.IsNullOrWhiteSpace(area)) return true;
        var normalized = Normalize(area);
        return normalized == "GENERAL" || normalized == "SIN AREA" || normalized == "NO ASIGNADA" || normalized == "NO ASIGNADO" || normalized == "N/A" || normalized == "NA";
    }

    /// <summary>
    /// Per non-title item that is neither excluded from takeoff nor overridden commercially,
    /// classifies its takeoff lines. An item with no input at all only counts toward one summary
    /// issue. An item with input but no complete line, or with any incomplete line, gets its own
    /// warning.
    /// </summary>
    private static void AddEmptyOrIncompletePartidas(
        List<FinalReviewIssue> issues,
        IReadOnlyList<ItemizadoRow> itemList,
        IReadOnlyList<CubicacionRow> cubList,
        ISet<string> overriddenItemIds)
    {
        // Null ItemIds collapse to the empty key, so orphan lines group together and never match a
        // real item.
        var cubByItem = cubList
            .GroupBy(x => S(x.ItemId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<CubicacionRow>)g.ToList(), StringComparer.OrdinalIgnoreCase);

        var incompleteRemaining = new List<ItemizadoRow>();
        foreach (var item in itemList.Where(x => !x.EsTitulo))
        {
            if (item.ExcluidoCubicacion || overriddenItemIds.Contains(S(item.Id))) continue;
            // An item with no takeoff rows gets an empty array, which makes hasAnyInput false and
            // sends it to the summary.
            var cubRows = cubByItem.TryGetValue(S(item.Id), out var v) ? v : Array.Empty<CubicacionRow>();
            var hasAnyInput = cubRows.Any(HasAnyInput);
            var hasCompleted = cubRows.Any(IsCompletedCubicacionLine);
            var hasIncomplete = cubRows.Any(IsIncompleteCubicacionLine);

            if (!hasAnyInput)
            {
                incompleteRemaining.Add(item);
                continue;
            }

            // Example: one line with code and quantity 5 plus one line with only a description
            // gives hasCompleted true and hasIncomplete true, so a warning is added. A lone line
            // with code and quantity 0 is neither complete nor incomplete, and it warns because
            // nothing is complete.
            if (!hasCompleted || hasIncomplete)
            {
                issues.Add(new FinalReviewIssue(
                    Id: $"INCOMPLETE|{S(item.Id)}",
                    Severity: FinalReviewSeverity.Warning,
                    Category: FinalReviewCategory.EmptyPartida,
                    ItemId: S(item.Id),
                    Item: S(item.Item),
                    Partida: S(item.Descripcion),
                    Codigo: "",
                    Descripcion: S(item.Descripcion),
                    Count: 1,
                    Problem: "La partida tiene cubicación incompleta.",
                    Recommendation: "Revisar código, descripción y cantidades; al menos una línea debe tener código y cantidad mayor que cero."));
            }
        }

        // One aggregate warning with an empty ItemId, instead of one per untouched partida; Count
        // carries the number of items.
        if (incompleteRemaining.Count > 0)
        {
            issues.Add(new FinalReviewIssue(
                Id: "EMPTY|SUMMARY",
                Severity: FinalReviewSeverity.Warning,
                Category: FinalReviewCategory.EmptyPartida,
                ItemId: "",
                Item: "",
                Partida: "Itemizado",
                Codigo: "",
                Descripcion: "Partidas sin cubicación",
                Count: incompleteRemaining.Count,
                Problem: $"{incompleteRemaining.Count:N0} partidas del ítemizado todavía no tienen cubicación. Es el avance normal del presupuesto y no impide seguir trabajando.",
                Recommendation: "Cubique las que entren en la oferta. Si una queda fuera de alcance, márquela «No cubicar» en Itemizado."));
        }
    }

    /// <summary>
    /// Reports takeoff lines that have a code and a quantity of exactly zero, one issue per item
    /// and code pair. Negative quantities are not matched here. The check does not consult
    /// ExcluidoCubicacion or the commercial overrides.
    /// </summary>
    private static void AddZeroQuantities(
        List<FinalReviewIssue> issues,
        IReadOnlyList<CubicacionRow> cubList,
        IReadOnlyDictionary<string, ItemizadoRow> itemById)
    {
        // Partidas con líneas válidas (código + cantidad > 0); una línea opcional en cero del mismo criterio no debe alarmar
        var itemsWithGoodLines = cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo) && x.Cantidad > 0)
            .Select(x => S(x.ItemId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The key joins item Id and code with "|" and is compared ignoring case, so repeated zero
        // lines for the same code collapse into one issue whose Count is the number of rows.
        var groups = cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo) && x.Cantidad == 0)
            .GroupBy(x => S(x.ItemId) + "|" + S(x.Codigo), StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var row = group.First();
            // An unknown ItemId leaves item null, and the issue then falls back to an empty item
            // number and the "Partida no encontrada" label.
            itemById.TryGetValue(S(row.ItemId), out var item);
            var partidaHasOtherLines = itemsWithGoodLines.Contains(S(row.ItemId));
            // Example: item A has code X at 0 and code Y at 3, so the X issue is Info. If item B
            // has only code X at 0, its issue is a Warning.
            var severity = partidaHasOtherLines ? FinalReviewSeverity.Info : FinalReviewSeverity.Warning;
            var problema = partidaHasOtherLines
                ? "Línea con código y cantidad cero en partida cubicada (insumo opcional o no utilizado de plantilla)."
                : "Existe una línea con código pero cantidad cero.";
            var solucion = partidaHasOtherLines
                ? "Informativo: no suma costo a la oferta. Puede mantenerla en cero para referencia o eliminar la fila si no aplica."
                : "Corregir cantidad, eliminar línea o justificarla fuera de la oferta final.";
            issues.Add(new FinalReviewIssue(
                Id: "ZEROQTY|" + S(row.ItemId) + "|" + S(row.Codigo),
                Severity: severity,
                Category: FinalReviewCategory.ZeroQuantity,
                ItemId: S(row.ItemId),
                Item: item?.Item ?? "",
                Partida: item?.Descripcion ?? "Partida no encontrada",
                Codigo: S(row.Codigo),
                Descripcion: S(row.Descripcion),
                Count: group.Count(),
                Problem: problema,
                Recommendation: solucion));
        }
    }

    /// <summary>
    /// Raises a Blocker for each eligible item that has at least one valid takeoff line (code and
    /// quantity above zero) but whose header lacks a positive global quantity or a unit. Without
    /// those, the partida cannot be valued in the budget.
    /// </summary>
    private static void AddPartidasSinValorizacionGlobal(
        List<FinalReviewIssue> issues,
        IReadOnlyList<ItemizadoRow> itemList,
        IReadOnlyList<CubicacionRow> cubList,
        ISet<string> overriddenItemIds)
    {
        var cubIds = cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo) && x.Cantidad > 0)
            .Select(x => S(x.ItemId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var item in itemList.Where(x => !x.EsTitulo))
        {
            if (item.ExcluidoCubicacion || overriddenItemIds.Contains(S(item.Id))) continue;
            // Items with no valid takeoff line are left to AddEmptyOrIncompletePartidas, so the
            // two checks do not report the same gap.
            if (!cubIds.Contains(S(item.Id))) continue;

            bool noQty = item.Cantidad <= 0;
            bool noUnit = string.IsNullOrWhiteSpace(item.Unidad);

            if (noQty || noUnit)
            {
                // Example: Cantidad 0 with Unidad "m2" sets only noQty, so the second message is
                // chosen; Cantidad 0 with a blank unit picks the first.
                var problema = noQty && noUnit
                    ? "La partida tiene materiales cubicados pero no cuenta con unidad ni cantidad global en el encabezado."
                    : noQty
                        ? "La partida tiene materiales cubicados pero su cantidad global en el encabezado es cero o vacía."
                        : "La partida tiene materiales cubicados pero no tiene unidad de medida global en el encabezado.";

                issues.Add(new FinalReviewIssue(
                    Id: $"GLOBAL_VAL|{S(item.Id)}",
                    Severity: FinalReviewSeverity.Blocker,
                    Category: FinalReviewCategory.PartidaSinValorizacionGlobal,
                    ItemId: S(item.Id),
                    Item: S(item.Item),
                    Partida: S(item.Descripcion),
                    Codigo: "",
                    Descripcion: S(item.Descripcion),
                    Count: 1,
                    Problem: problema,
                    Recommendation: "Completar la Unidad y Cantidad en el encabezado de Cubicación o en el Ítemizado para valorizar la partida en el presupuesto."));
            }
        }
    }

    /// <summary>
    /// Flags takeoff lines with a code and a positive quantity that have no usable unit price, one
    /// Blocker per item and trimmed code. Price comes from the line itself or from the price list
    /// via IsRowWithoutPrice.
    /// </summary>
    private static void AddMaterialsWithoutPrice(
        List<FinalReviewIssue> issues,
        IReadOnlyList<CubicacionRow> cubList,
        IReadOnlyList<MaterialRow> materialList,
        IReadOnlyDictionary<string, ItemizadoRow> itemById)
    {
        // Price list keyed by trimmed code, ignoring case; if the same code appears twice, the
        // first row is used.
        var materialByCode = materialList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .GroupBy(x => x.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var groups = cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .Where(x => x.Cantidad > 0)
            .Where(x => IsRowWithoutPrice(x, materialByCode))
            .GroupBy(x => S(x.ItemId) + "|" + S(x.Codigo).Trim(), StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var row = group.First();
            itemById.TryGetValue(S(row.ItemId), out var item);
            // Tells whether the code exists in the price list with zero prices, or does not exist
            // there at all, so the message can name the source.
            var hasMaterial = materialByCode.ContainsKey(S(row.Codigo).Trim());
            var source = hasMaterial ? "lista de precios" : "cubicación sin precio en lista";
            issues.Add(new FinalReviewIssue(
                Id: "PRICE|" + S(row.ItemId) + "|" + S(row.Codigo),
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.MaterialWithoutPrice,
                ItemId: S(row.ItemId),
                Item: item?.Item ?? "",
                Partida: item?.Descripcion ?? "Partida no encontrada",
                Codigo: S(row.Codigo),
                Descripcion: S(row.Descripcion),
                Count: group.Count(),
                Problem: $"Material usado con precio unitario cero o no encontrado en {source}.",
                Recommendation: "Abrir la lista de precios y completar MAT/M.O. en UF o en la moneda del proyecto."));
        }
    }

    /// <summary>
    /// Instance method because it calls the public IsAreaNotAssigned. Reports, per item, the
    /// takeoff lines with a code and positive quantity whose area is blank or a placeholder.
    /// </summary>
    private void AddAreasNotAssigned(
        List<FinalReviewIssue> issues,
        IReadOnlyList<CubicacionRow> cubList,
        IReadOnlyDictionary<string, ItemizadoRow> itemById,
        IEnumerable<ZonaProyecto>? zonas,
        bool isZonaLibre)
    {
        // Skipped in free-zone mode and when a zone list is supplied but has no active zone; an
        // empty list also skips. A null zone list means the check runs.
        if (isZonaLibre || (zonas != null && !zonas.Any(z => z != null && z.Activa))) return;

        var groups = cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .Where(x => IsAreaNotAssigned(x.Area))
            .Where(x => x.Cantidad > 0)
            .GroupBy(x => S(x.ItemId), StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var row = group.First();
            itemById.TryGetValue(S(row.ItemId), out var item);
            issues.Add(new FinalReviewIssue(
                Id: "AREA|" + S(row.ItemId),
                Severity: FinalReviewSeverity.Warning,
                Category: FinalReviewCategory.AreaNotAssigned,
                ItemId: S(row.ItemId),
                Item: item?.Item ?? "",
                Partida: item?.Descripcion ?? "Partida no encontrada",
                Codigo: "",
                Descripcion: item?.Descripcion ?? "",
                Count: group.Count(),
                Problem: $"{group.Count():N0} línea(s) cubicadas siguen en área 'General' o sin área.",
                Recommendation: "Asignar un área real: Servicios Comunes, Departamentos, Subterráneo, Corrientes Débiles, etc."));
        }
    }

    /// <summary>
    /// For each eligible item with an APU that has resources, counts resources lacking price and
    /// resources lacking yield, and adds one warning with the sum. Items without an APU, or with an
    /// empty one, produce nothing here.
    /// </summary>
    private static void AddMissingOrIncompleteApus(
        List<FinalReviewIssue> issues,
        IReadOnlyList<ItemizadoRow> itemList,
        IReadOnlyList<CubicacionRow> cubList,
        IReadOnlyList<ApuRow> apuList,
        BudgetSettings? settings,
        ISet<string> overriddenItemIds)
    {
        // First APU per ItemId, ignoring case; ItemIds are matched as stored, without trimming.
        var apuByItem = apuList
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in itemList.Where(x => !x.EsTitulo))
        {
            if (item.ExcluidoCubicacion || overriddenItemIds.Contains(S(item.Id))) continue;
            apuByItem.TryGetValue(S(item.Id), out var apu);
            if (apu == null || apu.Recursos == null || apu.Recursos.Count == 0) continue;

            var noPrice = apu.Recursos.Count(r => r.PrecioBaseUf <= 0);
            // A resource lacks yield when Rendimiento is not positive. Labour and subcontract
            // resources also lack yield when HHUnitarias is not positive.
            var noYield = apu.Recursos.Count(r => r.Rendimiento <= 0 || ((r.Tipo == ApuTipoRecurso.ManoObra || r.Tipo == ApuTipoRecurso.Subcontrato) && r.HHUnitarias <= 0));

            // A resource missing both price and yield is counted twice. Example: three resources,
            // one with price 0 and Rendimiento 0, give noPrice 1, noYield 1 and Count 2.
            if (noPrice > 0 || noYield > 0)
            {
                issues.Add(new FinalReviewIssue(
                    Id: $"APU_INCOMPLETE|{S(item.Id)}",
                    Severity: FinalReviewSeverity.Warning,
                    Category: FinalReviewCategory.ApuIncomplete,
                    ItemId: S(item.Id),
                    Item: S(item.Item),
                    Partida: S(item.Descripcion),
                    Codigo: "",
                    Descripcion: S(item.Descripcion),
                    Count: noPrice + noYield,
                    Problem: $"El APU tiene recursos sin precio o rendimiento. No frena el presupuesto.",
                    Recommendation: "Si usa el APU como lista de precios, complete precio y rendimiento. Si no lo usa, puede ignorar este aviso."));
            }
        }
    }

    /// <summary>
    /// For every non-null rule that opts out of the project model with a non-APU model, looks up
    /// the first item of that partida and asks the rule to Validate itself. Each non-empty result
    /// becomes a Blocker whose text joins the returned messages with spaces.
    /// </summary>
    private static void AddCommercialModelIssues(
        List<FinalReviewIssue> issues,
        IReadOnlyList<ItemizadoRow> items,
        IReadOnlyList<CommercialPartidaRule> rules)
    {
        // Items with an empty PartidaId cannot match a rule; when several items share a PartidaId,
        // only the first one labels the issue.
        var byId = items
            .Where(x => x.PartidaId != Guid.Empty)
            .GroupBy(x => x.PartidaId)
            .ToDictionary(x => x.Key, x => x.First());

        foreach (var rule in rules.Where(x => x != null && !x.UseProjectModel && x.Model != CommercialCostingModel.Apu))
        {
            // A rule whose partida has no item in the itemized list is ignored.
            if (!byId.TryGetValue(rule.PartidaId, out var item)) continue;
            var missing = rule.Validate();
            if (missing.Count == 0) continue;
            issues.Add(new FinalReviewIssue(
                Id: "COMMERCIAL|" + S(item.Id),
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.CommercialModelIncomplete,
                ItemId: S(item.Id),
                Item: S(item.Item),
                Partida: S(item.Descripcion),
                Codigo: "",
                Descripcion: S(item.Descripcion),
                Count: missing.Count,
                Problem: string.Join(" ", missing),
                Recommendation: "Abrir Modelo comercial de la partida y completar los datos requeridos."));
        }
    }

    /// <summary>
    /// Warns once when per-family presentation factors are enabled but some families in use have no
    /// configured factor. Settings are rebuilt from the project here rather than taken from the
    /// settings passed to Build.
    /// </summary>
    private static void AddFamiliasSinFactorPresentacion(
        List<FinalReviewIssue> issues,
        ProjectInfoRow? proyecto,
        IEnumerable<CubicacionRow> cubList)
    {
        if (proyecto == null) return;

        var settings = BudgetSettings.FromProject(proyecto);
        if (!(settings.Markup?.FactoresPresentacionPorFamilia ?? false)) return;

        var informe = PresentacionFamiliasInforme.Construir(proyecto, cubList);
        var sinConfigurar = informe.Familias.Where(f => !f.Configurada).ToList();
        if (sinConfigurar.Count == 0) return;

        // Lists each unconfigured family with its effective factor to two decimals, for example
        // "Tableros (1.00×)", and sums their CLP cost for the message.
        var detalle = string.Join(", ", sinConfigurar.Select(f => $"{f.Nombre} ({f.FactorEfectivo:0.00}×)"));
        var costoSinFactor = sinConfigurar.Sum(f => f.CostoClp);

        issues.Add(new FinalReviewIssue(
            Id: "PRESENTACION|FAMILIAS",
            Severity: FinalReviewSeverity.Warning,
            Category: FinalReviewCategory.FamiliaSinFactorPresentacion,
            ItemId: "",
            Item: "",
            Partida: "Factores de presentación",
            Codigo: "Familias",
            Descripcion: "Familias sin factor",
            Count: sinConfigurar.Count,
            Problem: $"{sinConfigurar.Count} familia(s) en uso no tienen factor de presentación configurado: {detalle}. " +
                $"El motor aplica el valor por defecto del proyecto sobre {costoSinFactor:N0} CLP de costo.",
            Recommendation: "Configurar el factor de cada familia en Costos → Factores de presentación (o usar «Fijar factores actuales»)."));
    }

    /// <summary>
    /// Uses ClasificacionEquiposService to find takeoff lines that it detects as equipment-family
    /// rows recorded as materials. When there are any, it adds a single warning that carries the
    /// count, up to eight examples and the affected cost.
    /// </summary>
    private static void AddLineasDeEquipoSinClasificar(
        List<FinalReviewIssue> issues,
        IEnumerable<CubicacionRow> cubList)
    {
        var clasificacion = new ClasificacionEquiposService();
        IReadOnlyList<CubicacionRow> detectadas = clasificacion.Detectar(cubList);
        if (detectadas.Count == 0) return;

        var costo = clasificacion.CostoDetectado(cubList);
        var ejemplos = string.Join(", ", detectadas.Take(8).Select(r => $"{r.Codigo} ({r.Categoria})"));
        // Example: 11 detected lines show 8 examples followed by " y 3 más"; with 8 or fewer the
        // suffix is empty.
        var mas = detectadas.Count > 8 ? $" y {detectadas.Count - 8} más" : string.Empty;

        issues.Add(new FinalReviewIssue(
            Id: "EQUIPOS|CLASIFICACION",
            Severity: FinalReviewSeverity.Warning,
            Category: FinalReviewCategory.EquipoSinClasificar,
            ItemId: "",
            Item: "",
            Partida: "Clasificación de equipos",
            Codigo: "Equipos",
            Descripcion: "Líneas de equipo como material",
            Count: detectadas.Count,
            Problem: $"{detectadas.Count} línea(s) de familia Tableros/Equipos están como material: {ejemplos}{mas}. " +
                $"Afecta {costo:N0} CLP de costo: la ferretería se calcula sobre un base mayor, la base de gastos generales y utilidad se infla y no se aplica el valor agregado sobre equipos.",
            Recommendation: "Usar «Corregir clasificación de equipos» en Revisión (o marcar las líneas como equipo en la cubicación)."));
    }

    /// <summary>
    /// Instance method because it uses the engine factory. Checks currency and VAT configuration,
    /// markup validation, engine inconsistencies, closing-policy warnings and parameters, the total
    /// sale and the real margin.
    /// </summary>
    private void AddFinancialGuards(
        List<FinalReviewIssue> issues,
        ProjectInfoRow? proyecto,
        BudgetSettings? settings,
        IReadOnlyList<CubicacionRow> cubList,
        IReadOnlyList<ApuRow> apuList,
        IReadOnlyList<ItemizadoRow> itemList,
        IEnumerable<ChangeOrderRow>? changeOrders,
        ISet<string> overriddenItemIds)
    {
        // Defaults are filled in so that the checks below can dereference proyecto and settings
        // without null tests.
        proyecto ??= new ProjectInfoRow();
        settings ??= BudgetSettings.FromProject(proyecto);
        // Currency from the settings wins, then the project's, then "CLP"; trimming and
        // uppercasing turn " uf " into "UF".
        var moneda = (settings.Currency?.MonedaPresupuesto ?? proyecto.MonedaPresupuesto ?? "CLP").Trim().ToUpperInvariant();
        // The UF and USD checks look at the exchange value that matches the chosen currency and
        // use settings before project. Both report under the MissingCurrencyUf category.
        if (moneda == "UF" && (settings.Currency?.ValorUfClp ?? proyecto.ValorUfClp) <= 0)
        {
            issues.Add(new FinalReviewIssue(
                Id: "CURRENCY|UF",
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.MissingCurrencyUf,
                ItemId: "",
                Item: "",
                Partida: "Datos del proyecto",
                Codigo: "UF",
                Descripcion: "Valor UF",
                Count: 1,
                Problem: "La exportación en UF requiere valor UF mayor que cero.",
                Recommendation: "Configurar valor UF del día antes de exportar en esa moneda."));
        }

        if (moneda == "USD" && (settings.Currency?.TipoCambioUsdClp ?? proyecto.TipoCambioUsdClp) <= 0)
        {
            issues.Add(new FinalReviewIssue(
                Id: "CURRENCY|USD",
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.MissingCurrencyUf,
                ItemId: "",
                Item: "",
                Partida: "Datos del proyecto",
                Codigo: "USD",
                Descripcion: "Tipo de cambio USD",
                Count: 1,
                Problem: "La exportación USD requiere tipo de cambio USD/CLP.",
                Recommendation: "Configurar tipo de cambio USD/CLP en Monedas."));
        }

        // Accepts VAT from 0 to 30 inclusive. A missing markup block is reported as this same VAT
        // blocker.
        if (settings.Markup == null || settings.Markup.IvaPct < 0 || settings.Markup.IvaPct > 30)
        {
            issues.Add(new FinalReviewIssue(
                Id: "IVA|PCT",
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.IvaInconsistent,
                ItemId: "",
                Item: "",
                Partida: "Datos del proyecto",
                Codigo: "IVA",
                Descripcion: "IVA",
                Count: 1,
                Problem: "El IVA configurado está fuera de rango razonable.",
                Recommendation: "Configurar IVA entre 0% y 30%. Para Chile, usar 19%."));
        }

        // Every validation message from the markup becomes its own Blocker, and all of them share
        // the Id "MARKUP|INVALID".
        foreach (var error in settings.Markup?.Validate() ?? Array.Empty<string>())
        {
            issues.Add(new FinalReviewIssue(
                Id: "MARKUP|INVALID",
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.MarkupInvalid,
                ItemId: "",
                Item: "",
                Partida: "Política de recargo",
                Codigo: "",
                Descripcion: "Markup",
                Count: 1,
                Problem: error,
                Recommendation: "Corregir el porcentaje a un valor entre 0% y 100%."));
        }

        // Runs the full budget calculation over the same inputs that the other checks saw. Its
        // result drives the remaining checks.
        var engine = _engineFactory();
        var calc = engine.Calculate(cubList, settings, apuList, itemList, changeOrders);
        // Null entries and entries for commercially overridden items are dropped. Duplicates with
        // the same type, item and detail collapse into one issue whose Count is the number of
        // duplicates.
        foreach (var grp in (calc.Inconsistencias ?? new List<BudgetInconsistencia>())
            .Where(x => x != null && !overriddenItemIds.Contains(S(x.ItemId)))
            .GroupBy(x => (x.Tipo, x.ItemId, x.Detalle)))
        {
            var first = grp.First();
            // The three listed inconsistency types are downgraded to Info; every other type is a
            // Warning.
            var sev = first.Tipo is "CantidadCero" or "ModeloComercialIncompleto" or "UtilidadNegativa"
                ? FinalReviewSeverity.Info
                : FinalReviewSeverity.Warning;
            issues.Add(new FinalReviewIssue(
                Id: $"ENGINE|{first.Tipo}|{S(first.ItemId)}",
                Severity: sev,
                Category: FinalReviewCategory.EngineInconsistency,
                ItemId: S(first.ItemId),
                Item: "",
                Partida: S(first.Descripcion),
                Codigo: "",
                Descripcion: S(first.Descripcion),
                Count: grp.Count(),
                Problem: S(first.Detalle),
                Recommendation: "Revisar la partida/APU indicada antes de exportar."));
        }

        // Política de cierre: advertencias y validaciones adicionales
        var policiaAdvertencias = calc.ClosingPolicyResult?.Advertencias ?? new List<string>();
        // Warnings are deduplicated by exact text. Text containing "margen negativo" or "no
        // cubre", in any case, is raised to Warning; other text stays Info.
        foreach (var adv in policiaAdvertencias.Where(x => !string.IsNullOrWhiteSpace(x)).GroupBy(x => x))
        {
            var msg = adv.Key;
            var isCriticalPolicyWarning = msg.IndexOf("margen negativo", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("no cubre", StringComparison.OrdinalIgnoreCase) >= 0;
            // The Id depends on string.GetHashCode, which .NET randomizes per process, so this Id
            // is not the same across runs.
            issues.Add(new FinalReviewIssue(
                Id: $"CLOSINGPOLICY|{msg.GetHashCode()}",
                Severity: isCriticalPolicyWarning ? FinalReviewSeverity.Warning : FinalReviewSeverity.Info,
                Category: FinalReviewCategory.EngineInconsistency,
                ItemId: "",
                Item: "",
                Partida: "Política de cierre",
                Codigo: "",
                Descripcion: S(calc.ClosingPolicyResult?.Explicacion),
                Count: adv.Count(),
                Problem: msg,
                Recommendation: "Revisar la política de cierre comercial y sus parámetros antes de exportar."));
        }

        // Without a selected closing policy, the defaults are checked. Policy types with no case
        // below add no issue.
        var closing = settings.ClosingPolicy ?? ClosingPolicySelection.Default();
        switch (closing.Policy)
        {
            case ClosingPolicyType.TargetPrice:
                if (closing.TargetPriceClp <= 0m)
                {
                    issues.Add(new FinalReviewIssue(
                        Id: "CLOSING|TARGET_ZERO",
                        Severity: FinalReviewSeverity.Blocker,
                        Category: FinalReviewCategory.EngineInconsistency,
                        ItemId: "",
                        Item: "",
                        Partida: "Política de cierre",
                        Codigo: "Precio Objetivo",
                        Descripcion: "Precio Objetivo en cero",
                        Count: 1,
                        Problem: "El proyecto tiene política de Precio Objetivo pero no se ha definido el monto contractual en CLP.",
                        Recommendation: "Ingresar el Precio Objetivo contractual en la pantalla de Costo/Cierre."));
                }
                break;

            case ClosingPolicyType.CostPlusFee:
                // Costo + Fee needs at least one of a fixed fee or a fee percentage above zero.
                if (closing.FeeClp <= 0m && closing.FeePct <= 0m)
                {
                    issues.Add(new FinalReviewIssue(
                        Id: "CLOSING|FEE_ZERO",
                        Severity: FinalReviewSeverity.Blocker,
                        Category: FinalReviewCategory.EngineInconsistency,
                        ItemId: "",
                        Item: "",
                        Partida: "Política de cierre",
                        Codigo: "Costo + Fee",
                        Descripcion: "Honorario en cero",
                        Count: 1,
                        Problem: "El proyecto tiene política de Costo + Fee pero no se ha definido el Fee en CLP ni el porcentaje de Fee.",
                        Recommendation: "Configurar el Fee fijo o el % de Fee en la pantalla de Costo/Cierre."));
                }
                // Reads GastosGeneralesPct from the project, which is 0 for the blank project used
                // when none was passed in.
                if (proyecto.GastosGeneralesPct > 0m)
                {
                    issues.Add(new FinalReviewIssue(
                        Id: "CLOSING|FEE_GG_INVALID",
                        Severity: FinalReviewSeverity.Warning,
                        Category: FinalReviewCategory.EngineInconsistency,
                        ItemId: "",
                        Item: "",
                        Partida: "Política de cierre",
                        Codigo: "Gastos Generales",
                        Descripcion: "GG en contrato reembolsable",
                        Count: 1,
                        Problem: $"El proyecto tiene política Costo + Fee pero mantiene Gastos Generales en {proyecto.GastosGeneralesPct:0.#}%. En contratos reembolsables no se carga GG sobre el costo.",
                        Recommendation: "Ajustar Gastos Generales a 0% o incluirlos dentro del Fee de administración."));
                }
                break;

            case ClosingPolicyType.LumpSumEpc:
                // The threshold is strict: 5% passes and 4.9% is a Blocker.
                if (closing.LumpSumMinRiskPct < 5m)
                {
                    issues.Add(new FinalReviewIssue(
                        Id: "CLOSING|LUMPSUM_RISK_LOW",
                        Severity: FinalReviewSeverity.Blocker,
                        Category: FinalReviewCategory.EngineInconsistency,
                        ItemId: "",
                        Item: "",
                        Partida: "Política de cierre",
                        Codigo: "Suma Alzada",
                        Descripcion: "Contingencia insuficiente",
                        Count: 1,
                        Problem: $"La contingencia para Suma Alzada ({closing.LumpSumMinRiskPct:0.#}%) es menor al 5% mínimo de seguridad contractual.",
                        Recommendation: "Aumentar la contingencia de riesgo de Suma Alzada al menos al 10% o 15% para absorber imprevistos."));
                }
                break;

            case ClosingPolicyType.GainsharePainshare:
                if (closing.TargetCostClp <= 0m)
                {
                    issues.Add(new FinalReviewIssue(
                        Id: "CLOSING|GAINSHARE_TARGET_ZERO",
                        Severity: FinalReviewSeverity.Blocker,
                        Category: FinalReviewCategory.EngineInconsistency,
                        ItemId: "",
                        Item: "",
                        Partida: "Política de cierre",
                        Codigo: "Gainshare / Painshare",
                        Descripcion: "Costo objetivo no definido",
                        Count: 1,
                        Problem: "El contrato colaborativo requiere definir el Costo Objetivo pactado con el mandante.",
                        Recommendation: "Ingresar el Costo Objetivo pactado en la pantalla de Costo/Cierre."));
                }
                break;
        }

        // The margin check requires a positive total, so a zero total produces only the zero-total
        // Blocker and never a margin Blocker as well.
        if (calc.TotalVentaUf <= 0)
        {
            issues.Add(new FinalReviewIssue(
                Id: "TOTAL|ZERO",
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.ZeroTotalSale,
                ItemId: "",
                Item: "",
                Partida: "Presupuesto",
                Codigo: "",
                Descripcion: "Total venta",
                Count: 1,
                Problem: "El total de venta es cero.",
                Recommendation: "Revisar cubicación, APU, precios y políticas de recargo antes de exportar."));
        }

        if (calc.TotalVentaUf > 0 && calc.MargenRealPct < 0)
        {
            issues.Add(new FinalReviewIssue(
                Id: "MARGIN|NEGATIVE",
                Severity: FinalReviewSeverity.Blocker,
                Category: FinalReviewCategory.NegativeMargin,
                ItemId: "",
                Item: "",
                Partida: "Presupuesto",
                Codigo: "",
                Descripcion: "Margen real",
                Count: 1,
                Problem: "El margen real es negativo.",
                Recommendation: "Revisar descuento, utilidad, GG, riesgo y costos directos."));
        }
    }

    /// <summary>
    /// For each APU, adds one warning when any resource has a set price date more than six months
    /// before today. An unset date (default DateTime) is ignored. Take(5) caps Count at five.
    /// </summary>
    private static void AddPriceTraceabilityWarnings(List<FinalReviewIssue> issues, IReadOnlyList<ApuRow> apuList)
    {
        foreach (var apu in apuList)
        {
            // The cut-off is DateTime.Today minus six months and the comparison is strict: a price
            // dated exactly six months ago is not stale, one a day older is.
            var staleRows = (apu.Recursos ?? new List<ApuRecursoRow>())
                .Where(x => x.FechaPrecio != default && x.FechaPrecio < DateTime.Today.AddMonths(-6))
                .Take(5)
                .ToList();
            if (staleRows.Count == 0) continue;
            issues.Add(new FinalReviewIssue(
                Id: "PRICE_STALE|" + S(apu.ItemId),
                Severity: FinalReviewSeverity.Warning,
                Category: FinalReviewCategory.PriceTraceability,
                ItemId: S(apu.ItemId),
                Item: "",
                Partida: S(apu.Descripcion),
                Codigo: "",
                Descripcion: "Precio vencido",
                Count: staleRows.Count,
                Problem: "El APU tiene precios con más de 6 meses de antigüedad.",
                Recommendation: "Actualizar fuente, fecha de precio y proveedor antes de ofertar."));
        }
    }

    /// <summary>
    /// Runs three independent document checks: a missing cut-off date, documents pending from the
    /// client, and measurements that cite a plan not registered among the documents.
    /// </summary>
    private void AddAntecedentesTecnicosWarnings(
        List<FinalReviewIssue> issues,
        ProjectInfoRow? proyecto,
        IEnumerable<AntecedenteTecnicoRow>? antecedentes,
        IEnumerable<MeasurementLineRow>? mediciones)
    {
        var antecedenteList = (antecedentes ?? Enumerable.Empty<AntecedenteTecnicoRow>()).ToList();

        // 1. Fecha de corte no definida
        if (proyecto != null && (!proyecto.FechaCorteAntecedentes.HasValue || proyecto.FechaCorteAntecedentes.Value == DateTime.MinValue))
        {
            // A missing date is only reported when at least one document is registered; a null
            // project skips this check entirely.
            if (antecedenteList.Count > 0)
            {
                issues.Add(new FinalReviewIssue(
                    Id: "ANTECEDENTES|FECHA_CORTE",
                    Severity: FinalReviewSeverity.Warning,
                    Category: FinalReviewCategory.FechaCorteAntecedentesNoDefinida,
                    ItemId: "",
                    Item: "",
                    Partida: "",
                    Codigo: "",
                    Descripcion: "",
                    Count: 1,
                    Problem: "Hay antecedentes técnicos registrados pero no se definió fecha de corte.",
                    Recommendation: "Abrir Proyecto → Antecedentes técnicos y registrar la fecha de corte del mandante."));
            }
        }

        // 2. Antecedentes marcados como pendientes del mandante
        foreach (var ant in antecedenteList.Where(x => x.EsPendienteMandante))
        {
            // Combines type and code for the Partida column, for example type "Plano" with code
            // "E-01" gives "Plano E-01"; a blank code leaves the type alone.
            var tipoCod = string.IsNullOrWhiteSpace(ant.Codigo) ? ant.Tipo : $"{ant.Tipo} {ant.Codigo}";
            issues.Add(new FinalReviewIssue(
                Id: $"ANTECEDENTES|PEND|{S(ant.Id)}",
                Severity: FinalReviewSeverity.Warning,
                Category: FinalReviewCategory.AntecedentePendienteMandante,
                ItemId: "",
                Item: "",
                Partida: tipoCod,
                Codigo: S(ant.Revision),
                Descripcion: S(ant.Descripcion),
                Count: 1,
                Problem: "Antecedente marcado como pendiente del mandante.",
                Recommendation: "Resolver consulta, addenda o aclaración antes de cerrar la oferta."));
        }

        // 3. Mediciones con plano que no existe en antecedentes
        foreach (var (med, problem) in _antecedentes.FindMedicionesSinRegistro(mediciones, antecedenteList))
        {
            issues.Add(new FinalReviewIssue(
                Id: $"ANTECEDENTES|MED|{S(med.Id)}",
                Severity: FinalReviewSeverity.Warning,
                Category: FinalReviewCategory.MedicionSinRegistroPlano,
                ItemId: S(med.ItemId),
                Item: "",
                Partida: S(med.Plano),
                Codigo: S(med.RevisionPlano),
                Descripcion: S(med.Nota),
                Count: 1,
                Problem: problem,
                Recommendation: "Registrar el plano en Antecedentes técnicos o corregir la revisión en mediciones."));
        }
    }

    /// <summary>
    /// Validates every formula-like expression on each takeoff line, both the forced total and each
    /// quantity cell. Each expression that fails validation becomes its own Blocker carrying the
    /// validator's error text.
    /// </summary>
    private static void AddFormulaSyntaxErrors(
        List<FinalReviewIssue> issues,
        IReadOnlyList<CubicacionRow> cubList,
        IReadOnlyDictionary<string, ItemizadoRow> itemById)
    {
        foreach (var row in cubList)
        {
            // 1. Validate TotalExpression (Total forzado o global de línea)
            if (!string.IsNullOrWhiteSpace(row.TotalExpression) && QuantityFormulaService.IsFormulaLike(row.TotalExpression))
            {
                var result = QuantityFormulaService.ValidateDialect(row.TotalExpression);
                if (!result.Success)
                {
                    itemById.TryGetValue(S(row.ItemId), out var item);
                    issues.Add(new FinalReviewIssue(
                        Id: $"FORMULA|TOT|{S(row.ItemId)}|{S(row.Id)}",
                        Severity: FinalReviewSeverity.Blocker,
                        Category: FinalReviewCategory.FormulaSyntaxError,
                        ItemId: S(row.ItemId),
                        Item: item?.Item ?? "",
                        Partida: item?.Descripcion ?? "Partida no encontrada",
                        Codigo: S(row.Codigo),
                        Descripcion: $"Fórmula total: {row.TotalExpression}",
                        Count: 1,
                        Problem: $"Error en fórmula de total '{row.TotalExpression}': {result.Error}",
                        Recommendation: "Corregir la expresión en la barra de fórmulas de la partida (ej. verificar paréntesis, división por cero o sintaxis)."));
                }
            }

            // 2. Validate QtyExpressions
            if (row.QtyExpressions != null && row.QtyExpressions.Length > 0)
            {
                for (int i = 0; i < row.QtyExpressions.Length; i++)
                {
                    var expr = row.QtyExpressions[i];
                    if (!string.IsNullOrWhiteSpace(expr) && QuantityFormulaService.IsFormulaLike(expr))
                    {
                        var result = QuantityFormulaService.ValidateDialect(expr);
                        if (!result.Success)
                        {
                            itemById.TryGetValue(S(row.ItemId), out var item);
                            // The cell index is in the Id so that several bad cells on one row get
                            // distinct Ids; the text shows it one-based, so index 2 appears as
                            // "Casilla #3".
                            issues.Add(new FinalReviewIssue(
                                Id: $"FORMULA|QTY|{S(row.ItemId)}|{S(row.Id)}|{i}",
                                Severity: FinalReviewSeverity.Blocker,
                                Category: FinalReviewCategory.FormulaSyntaxError,
                                ItemId: S(row.ItemId),
                                Item: item?.Item ?? "",
                                Partida: item?.Descripcion ?? "Partida no encontrada",
                                Codigo: S(row.Codigo),
                                Descripcion: $"Casilla #{i + 1}: {expr}",
                                Count: 1,
                                Problem: $"Error en casilla #{i + 1} '{expr}': {result.Error}",
                                Recommendation: "Corregir la expresión matemática en la casilla de cubicación."));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// An inline MatUf or MoUf above zero counts as priced, whatever the price list says. Otherwise
    /// a code missing from the list, or listed with both prices at or below zero, means no price.
    /// </summary>
    private static bool IsRowWithoutPrice(CubicacionRow row, IReadOnlyDictionary<string, MaterialRow> materialByCode)
    {
        var hasInlinePrice = row.MatUf > 0 || row.MoUf > 0;
        if (hasInlinePrice) return false;
        if (!materialByCode.TryGetValue(S(row.Codigo).Trim(), out var material)) return true;
        return material.MatUf <= 0 && material.MoUf <= 0;
    }

    /// <summary>
    /// A line counts as touched if it has a code, a description, or any non-zero quantity or price;
    /// negative values count too.
    /// </summary>
    private static bool HasAnyInput(CubicacionRow row)
    {
        return !string.IsNullOrWhiteSpace(row.Codigo)
            || !string.IsNullOrWhiteSpace(row.Descripcion)
            || row.Cantidad != 0
            || row.MatUf != 0
            || row.MoUf != 0;
    }

    /// <summary>
    /// Complete means a code and a strictly positive quantity; a zero quantity is neither complete
    /// nor incomplete.
    /// </summary>
    private static bool IsCompletedCubicacionLine(CubicacionRow row)
    {
        return !string.IsNullOrWhiteSpace(row.Codigo) && row.Cantidad > 0;
    }

    /// <summary>
    /// Only touched lines can be incomplete: a missing code or a negative quantity makes them so.
    /// </summary>
    private static bool IsIncompleteCubicacionLine(CubicacionRow row)
    {
        if (!HasAnyInput(row)) return false;
        return string.IsNullOrWhiteSpace(row.Codigo) || row.Cantidad < 0;
    }

    /// <summary>
    /// Info and any severity not listed share rank 3, after Blocker, Critical and Warning.
    /// </summary>
    private static int SeveritySort(FinalReviewSeverity severity) => severity switch
    {
        FinalReviewSeverity.Blocker => 0,
        FinalReviewSeverity.Critical => 1,
        FinalReviewSeverity.Warning => 2,
        _ => 3
    };

    /// <summary>
    /// ZeroQuantity and PartidaSinValorizacionGlobal share rank 2. Categories not listed, such as
    /// commercial model, engine, price-date and document issues, share rank 20, and ties are then
    /// ordered by item number and code.
    /// </summary>
    private static int CategorySort(FinalReviewCategory category) => category switch
    {
        FinalReviewCategory.FormulaSyntaxError => 0,
        FinalReviewCategory.EmptyPartida => 1,
        FinalReviewCategory.ZeroQuantity => 2,
        FinalReviewCategory.PartidaSinValorizacionGlobal => 2,
        FinalReviewCategory.MaterialWithoutPrice => 3,
        FinalReviewCategory.MissingCurrencyUf => 4,
        FinalReviewCategory.ZeroTotalSale => 5,
        FinalReviewCategory.NegativeMargin => 6,
        FinalReviewCategory.IvaInconsistent => 7,
        FinalReviewCategory.ApuIncomplete => 8,
        FinalReviewCategory.MissingApu => 9,
        FinalReviewCategory.AreaNotAssigned => 10,
        FinalReviewCategory.MarkupInvalid => 11,
        _ => 20
    };

    /// <summary>
    /// Left-pads with zeros to 20 characters so that item numbers compare by length first: "2"
    /// becomes nineteen zeros plus "2" and sorts before "10". Strings already 20 or longer are left
    /// as they are.
    /// </summary>
    private static string NaturalKey(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().PadLeft(20, '0');
    private static bool Same(string? left, string? right) => string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Trims the text and replaces the five accented vowels, matched regardless of case, with plain
    /// ones before upper-casing invariantly; other letters such as "ü" or "ñ" pass through
    /// unchanged.
    /// </summary>
    private static string Normalize(string? value) => (value ?? "").Trim()
        .Replace("á", "a", StringComparison.OrdinalIgnoreCase).Replace("é", "e", StringComparison.OrdinalIgnoreCase)
        .Replace("í", "i", StringComparison.OrdinalIgnoreCase).Replace("ó", "o", StringComparison.OrdinalIgnoreCase)
        .Replace("ú", "u", StringComparison.OrdinalIgnoreCase).ToUpperInvariant();
}
