using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MileTo
{
    // Evaluacion de formulas de metrado y estado de la cubicacion por partida.

    /// <summary>
    /// CUBICACION TAKEOFF QUERY SERVICE - SUBDIVISION FUNCIONAL: MEDICIÓN Y CUBICACIÓN
    /// ===================================================================================
    /// Servicio de consultas para evaluación de fórmulas de metrado y estado de cubicación.
    /// </summary>
    public sealed partial class CubicacionTakeoffQueryService : ICubicacionTakeoffQueryService
{
    /// <summary>
    /// Default column headers "Zona 1".."Zona 400"; GetHeaders returns this shared array as-is when
    /// 400 columns are asked for and no item-specific headers exist, so it must never be mutated.
    /// </summary>
    private static readonly string[] DefaultHeaders = Enumerable.Range(1, 400).Select(i => $"Zona {i}").ToArray();
    /// <summary>
    /// Precomputed alias names for the first 401 zone indexes; PublishZoneVariable builds the
    /// string on the fly beyond that, so the arrays only save allocations.
    /// </summary>
    private static readonly string[] QVarNames = Enumerable.Range(1, 401).Select(i => $"q{i}").ToArray();
    private static readonly string[] ZonaVarNames = Enumerable.Range(1, 401).Select(i => $"zona{i}").ToArray();
    private static readonly string[] ZonaUnderlineVarNames = Enumerable.Range(1, 401).Select(i => $"zona_{i}").ToArray();

    /// <summary>
    /// CONSTRUYE VARIABLES DE FÓRMULA
    /// ========================================
    /// Construye variables para evaluación de fórmulas de metrado.
    /// </summary>
    /// <param name="session">Sesión del proyecto presupuestario</param>
    /// <param name="itemId">Identificador del ítem</param>
    /// <returns>Diccionario de variables para evaluación de fórmulas</returns>
    public Dictionary<string, decimal> BuildFormulaVariables(BudgetProjectSession session, string itemId)
    {
        // Case-insensitive so formulas match "M2" or "Valor_UF" too; the same comparer carries
        // into the copy made for cell references.
        var variables = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["m2"] = session.MetrosCuadrados,
            ["metros_cuadrados"] = session.MetrosCuadrados,
            ["valor_uf"] = session.ValorUfClp,
            ["uf_clp"] = session.ValorUfClp,
            ["dolar_clp"] = session.TipoCambioUsdClp,
            ["gastos_generales_pct"] = session.GastosGeneralesPct,
            ["utilidad_pct"] = session.UtilidadPct,
            ["herramientas_pct"] = session.HerramientasPct,
            ["mermas_pct"] = session.MermasPct,
            ["riesgo_pct"] = session.RiesgoPct,
            ["descuento_pct"] = session.DescuentoPct,
            ["iva_pct"] = session.IvaPct
        };
        // A null itemId is matched as the empty string; when no row matches, cantidad_item and
        // cantidad_partida are simply absent and formulas using them fail to resolve.
        ItemizadoRow? partida = session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, itemId ?? "", StringComparison.OrdinalIgnoreCase));
        if (partida is not null)
        {
            variables["cantidad_item"] = partida.Cantidad;
            variables["cantidad_partida"] = partida.Cantidad;
        }
        // Project variables are written after the built-ins, so a valid project variable whose
        // normalized name matches a built-in (for example "m2") overrides it.
        foreach (KeyValuePair<string, decimal> variable in session.ProjectVariables)
        {
            if (QuantityFormulaService.IsValidVariableName(variable.Key))
                variables[QuantityFormulaService.NormalizeVariableName(variable.Key)] = variable.Value;
        }
        return variables;
    }

    /// <summary>
    /// EVALUA EXPRESONES ALMACENADAS
    /// ==========================================
    /// Evalúa expresiones almacenadas en una partida de cubicación.
    /// </summary>
    /// <param name="session">Sesión del proyecto presupuestario</param>
    /// <param name="row">Fila de cubicación</param>
    /// <param name="qtyColumnCount">Número de columnas de cantidad</param>
    /// <returns>Resultado de la evaluación</returns>
    public decimal EvaluateStoredExpressions(BudgetProjectSession session, CubicacionRow row, int qtyColumnCount = 400)
        => this.EvaluateStoredExpressionsWithCallback(session, row, qtyColumnCount, onZoneComputed: null);

    /// <summary>
    /// EVALUA EXPRESONES ALMACENADAS CON CALLBACK
    /// =========================================================
    /// Evalúa expresiones almacenadas en una partida de cubicación con callback.
    /// </summary>
    /// <param name="session">Sesión del proyecto presupuestario</param>
    /// <param name="row">Fila de cubicación</param>
    /// <param name="qtyColumnCount">Número de columnas de cantidad</param>
    /// <param name="onZoneComputed">Callback de calculo por zona</param>
    /// <returns>Resultado de la evaluación</returns>
    public decimal EvaluateStoredExpressions(BudgetProjectSession session, CubicacionRow row, int qtyColumnCount, Action<int, decimal>? onZoneComputed)
        => this.EvaluateStoredExpressionsWithCallback(session, row, qtyColumnCount, onZoneComputed);

    /// <summary>
    /// Headers are looked up here, but variables and the computed-cell cache are left null, so each
    /// single-row call rebuilds its own.
    /// </summary>
    private decimal EvaluateStoredExpressionsWithCallback(BudgetProjectSession session, CubicacionRow row, int qtyColumnCount, Action<int, decimal>? onZoneComputed)
    {
        string[] headers = GetHeaders(session, row.ItemId ?? string.Empty, qtyColumnCount);
        return this.EvaluateStoredExpressionsCore(session, row, qtyColumnCount,
            variablesCache: null, headersCache: headers, computedCache: null, onZoneComputed);
    }

    /// <summary>
    /// RECALCULA TODAS
    /// ===========================
    /// Recalcula todas las partidas y sus cantidades.
    /// </summary>
    /// <param name="session">Sesión del proyecto presupuestario</param>
    /// <param name="qtyColumnCount">Número de columnas de cantidad</param>
    public void RecalculateAll(BudgetProjectSession session, int qtyColumnCount = 400)
    {
        // Variables and headers depend only on the item, so they are built once per distinct
        // ItemId and shared by all its rows.
        var variablesCacheByItem = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.OrdinalIgnoreCase);
        var headersCacheByItem = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        // One computed-cell cache is shared across every row of every item during this pass.
        var computedCache = new Dictionary<string, decimal>(64, StringComparer.OrdinalIgnoreCase);
        foreach (CubicacionRow row in session.Cubicacion)
        {
            // Rows with no expression keep their stored Cantidad untouched.
            if (!HasExpressions(row))
                continue;

            string itemId = row.ItemId ?? string.Empty;
            if (!variablesCacheByItem.TryGetValue(itemId, out Dictionary<string, decimal>? variables))
            {
                variables = BuildFormulaVariables(session, itemId);
                variablesCacheByItem[itemId] = variables;
            }
            if (!headersCacheByItem.TryGetValue(itemId, out string[]? headers))
            {
                headers = GetHeaders(session, itemId, qtyColumnCount);
                headersCacheByItem[itemId] = headers;
            }

            // Rows are processed in session order, so a row that reads a later row sees that row's
            // value before this pass recomputes it.
            row.Cantidad = this.EvaluateStoredExpressionsCore(session, row, qtyColumnCount, variables, headers, computedCache);
        }
    }

    /// <summary>
    /// RECALCULA PARA PARTIDA
    /// ================================
    /// Recalcula las fórmulas de una sola partida.
    /// </summary>
    /// <param name="session">Sesión del proyecto presupuestario</param>
    /// <param name="itemId">Identificador de la partida</param>
    /// <param name="qtyColumnCount">Número de columnas de cantidad</param>
    public void RecalculateForItem(BudgetProjectSession session, string itemId, int qtyColumnCount = 400)
    {
        var itemRows = CubicacionItemIndex.FilterRows(session.Cubicacion, itemId, onlyWithCode: false);
        RecalculateItemRows(session, itemId, itemRows, qtyColumnCount);
    }

    /// <summary>
    /// RECALCULA PARA PARTIDA INDEXADA
    /// =======================================
    /// Recalcula una partida usando un indice de cubicacion ya construido. Evita un barrido lineal por partida.
    /// </summary>
    /// <param name="session">Sesion del proyecto presupuestario</param>
    /// <param name="itemId">Identificador de la partida</param>
    /// <param name="index">Indice de filas de cubicacion por ItemId</param>
    /// <param name="qtyColumnCount">Numero de columnas de cantidad</param>
    public void RecalculateForItem(BudgetProjectSession session, string itemId, IReadOnlyDictionary<string, List<CubicacionRow>> index, int qtyColumnCount = 400)
    {
        var itemRows = CubicacionItemIndex.GetRows(index, itemId, onlyWithCode: false);
        RecalculateItemRows(session, itemId, itemRows, qtyColumnCount);
    }

    /// <summary>
    /// Variables and headers are built lazily, so an item with no expression rows costs no lookups
    /// at all.
    /// </summary>
    private void RecalculateItemRows(BudgetProjectSession session, string itemId, IReadOnlyList<CubicacionRow> itemRows, int qtyColumnCount)
    {
        Dictionary<string, decimal>? variables = null;
        string[]? headers = null;
        var computedCache = new Dictionary<string, decimal>(64, StringComparer.OrdinalIgnoreCase);
        foreach (CubicacionRow row in itemRows)
        {
            if (!HasExpressions(row)) continue;
            variables ??= BuildFormulaVariables(session, itemId);
            headers ??= GetHeaders(session, itemId, qtyColumnCount);
            // Passing itemRows lets cell references resolve against this exact list instead of
            // filtering the session again.
            row.Cantidad = this.EvaluateStoredExpressionsCore(session, row, qtyColumnCount, variables, headers, computedCache, itemRows: itemRows);
        }
    }

    /// <summary>
    /// APLICA REDONDEO
    /// ========================
    /// Aplica redondeo a una cantidad según la fila.
    /// </summary>
    /// <param name="row">Fila de cubicación</param>
    /// <param name="value">Valor a redondear</param>
    /// <returns>Valor redondeado</returns>
    public decimal ApplyRounding(CubicacionRow row, decimal value)
    {
        // A zero or negative multiple disables rounding, and so does a null row.
        if (row is null || row.RedondeoMultiplo <= 0m)
            return value;

        decimal multiple = row.RedondeoMultiplo;
        string mode = (row.RedondeoModo ?? "").Trim().ToUpperInvariant();
        // The value is rounded in units of the multiple. Example: 7.3 with multiple 0.5 and mode
        // ARRIBA gives ceil(14.6)=15, and 15*0.5 = 7.5.
        decimal division = value / multiple;
        // Modes are compared trimmed and upper-cased; an unknown or empty mode returns the value
        // unchanged.
        decimal rounded = mode switch
        {
            "ARRIBA" or "CEIL" or "SUPERIOR" => Math.Ceiling(division) * multiple,
            "INFERIOR" or "ABAJO" or "FLOOR" => Math.Floor(division) * multiple,
            "ROUND" or "CERCANO" or "REDONDEAR" => Math.Round(division, 0, MidpointRounding.AwayFromZero) * multiple,
            _ => value
        };
        return rounded;
    }

    /// <summary>
    /// NORMALIZA EXPRESONES
    /// =============================
    /// Normaliza un array de expresiones al tamaño indicado.
    /// </summary>
    /// <param name="expressions">Expresiones originales</param>
    /// <param name="count">Tamaño deseado</param>
    /// <returns>Array normalizado</returns>
    public string[] NormalizeExpressions(string[]? expressions, int count)
    {
        // Missing slots stay null rather than "", while null entries that are present become "";
        // extra input entries beyond count are dropped.
        var result = new string[count];
        if (expressions is null) return result;
        for (int i = 0; i < Math.Min(count, expressions.Length); i++)
            result[i] = expressions[i] ?? "";
        return result;
    }

    /// <summary>
    /// Exposes a zone value under three numeric aliases and under its header name; index is
    /// zero-based, so index 0 becomes q1, zona1 and zona_1.
    /// </summary>
    private static void PublishZoneVariable(Dictionary<string, decimal> variables, string[] headers, int index, decimal value)
    {
        // Aliases estandarizados de la zona: q1..qN, zona1..zonaN y zona_1..zona_N.
        // La última cifra es el número de la zona, sin importar la unidad de medida de su cabecera.
        string positionalName = index < QVarNames.Length ? QVarNames[index] : $"q{index + 1}";
        string zoneName = index < ZonaVarNames.Length ? ZonaVarNames[index] : $"zona{index + 1}";
        string zoneUnderlineName = index < ZonaUnderlineVarNames.Length ? ZonaUnderlineVarNames[index] : $"zona_{index + 1}";
        variables[positionalName] = value;
        variables[zoneName] = value;
        variables[zoneUnderlineName] = value;

        // Cada columna tambien queda disponible por su cabecera normalizada
        // para formulas que usan el nombre de la cabecera en lugar del numero de zona.
        string header = headers != null && index < headers.Length ? headers[index] : string.Empty;
        // A header that normalizes to an existing variable name overwrites it; for example a
        // header "m2" replaces the project area for later formulas.
        string headerName = NormalizeVariableName(header);
        if (QuantityFormulaService.IsValidVariableName(headerName))
            variables[headerName] = value;
    }

    private void AddZoneVariables(BudgetProjectSession session, string itemId, Dictionary<string, decimal> variables, decimal[] zoneValues, int qtyColumnCount)
    {
        // Headers are fetched again on each call rather than taken from any cache.
        string[] headers = GetHeaders(session, itemId, qtyColumnCount);

        for (int i = 0; i < zoneValues.Length; i++)
            PublishZoneVariable(variables, headers, i, zoneValues[i]);

        // Both totals sum every zone, including zones with no formula, which count as zero.
        variables["zonas_total"] = zoneValues.Sum();
        variables["q_total"] = zoneValues.Sum();
    }

    private static bool HasExpressions(CubicacionRow row)
    {
        if (row is null) return false;
        if (row.QtyExpressions is not null)
        {
            for (int i = 0; i < row.QtyExpressions.Length; i++)
                if (!string.IsNullOrWhiteSpace(row.QtyExpressions[i])) return true;
        }
        return !string.IsNullOrWhiteSpace(row.TotalExpression);
    }

    /// <summary>
    /// Item headers are always padded or truncated to count; a null slot falls back to "Zona N" for
    /// that position.
    /// </summary>
    private static string[] GetHeaders(BudgetProjectSession session, string itemId, int count)
    {
        if (!string.IsNullOrWhiteSpace(itemId) && session.QtyHeadersByItem.TryGetValue(itemId, out var raw))
        {
            var result = new string[count];
            for (int i = 0; i < count; i++)
                result[i] = raw != null && i < raw.Length && raw[i] != null ? raw[i] : (i < DefaultHeaders.Length ? DefaultHeaders[i] : $"Zona {i + 1}");
            return result;
        }

        // Returns the shared static array, so callers must not write into the result.
        if (count == DefaultHeaders.Length) return DefaultHeaders;

        var defaults = new string[count];
        for (int i = 0; i < count; i++)
            defaults[i] = i < DefaultHeaders.Length ? DefaultHeaders[i] : $"Zona {i + 1}";
        return defaults;
    }

    /// <summary>
    /// Turns a header into an identifier: lowercase, common accents folded, each run of other
    /// characters becomes one "_", and edges are trimmed. Example: "Ñandú 2º piso" becomes
    /// "nandu_2_piso".
    /// </summary>
    private static string NormalizeVariableName(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return string.Empty;
        string trimmed = label.Trim().ToLowerInvariant();
        if (trimmed.Length == 0) return string.Empty;

        // Stack buffer only for short labels; the +3 spare chars are more than the loop writes,
        // because it emits at most one char per input char.
        Span<char> buffer = trimmed.Length <= 256
            ? stackalloc char[trimmed.Length + 3]
            : new char[trimmed.Length + 3];

        int pos = 0;
        bool lastUnderscore = false;

        foreach (char raw in trimmed)
        {
            char c = raw switch
            {
                'à' or 'á' or 'â' or 'ä' => 'a',
                'è' or 'é' or 'ê' or 'ë' => 'e',
                'ì' or 'í' or 'î' or 'ï' => 'i',
                'ò' or 'ó' or 'ô' or 'ö' => 'o',
                'ù' or 'ú' or 'û' or 'ü' => 'u',
                'ñ' => 'n',
                _ => raw
            };

            // char.IsLetterOrDigit accepts non-ASCII letters that the switch above does not fold,
            // so they pass through unchanged.
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                buffer[pos++] = c;
                lastUnderscore = false;
            }
            else if (!lastUnderscore)
            {
                buffer[pos++] = '_';
                lastUnderscore = true;
            }
        }

        int start = 0;
        int end = pos;
        while (start < end && buffer[start] == '_') start++;
        while (end > start && buffer[end - 1] == '_') end--;
        if (start >= end) return string.Empty;

        var result = new string(buffer.Slice(start, end - start));
        // Leading underscores were trimmed above, so this catches a leading digit. Example: "2do
        // piso" becomes "z_2do_piso".
        if (!char.IsLetter(result[0]) && result[0] != '_')
            result = "z_" + result;
        return result;
    }

    /// <summary>
    /// Every failure becomes an unsuccessful result with value 0, so callers never see an exception
    /// from formula evaluation.
    /// </summary>
    private static QuantityFormulaResult EvaluateSafe(string expression, IReadOnlyDictionary<string, decimal> variables)
    {
        try
        {
            QuantityFormulaResult result = QuantityFormulaService.Evaluate(expression, variables);
            if (!result.Success) return result;
            // decimal.MinValue and MaxValue are treated as saturated results and rejected, even
            // when the formula reports success.
            if (result.Value == decimal.MinValue || result.Value == decimal.MaxValue)
                return new QuantityFormulaResult(0m, false, "Resultado fuera de rango.");
            return result;
        }
        catch (DivideByZeroException)
        {
            return new QuantityFormulaResult(0m, false, "División por cero.");
        }
        catch (OverflowException)
        {
            return new QuantityFormulaResult(0m, false, "Resultado demasiado grande.");
        }
        catch (Exception ex)
        {
            return new QuantityFormulaResult(0m, false, ex.Message);
        }
    }

    // Reemplaza cada referencia posicional "fNcM" dentro de la expresion por
    // el resultado calculado de la celda correspondiente a esa partida. Los
    // valores resueltos se anaden a una copia de las variables usando el texto
    // de la referencia como nombre, para poder combinarlos libremente con
    // operadores aritmeticos en la formula original.
    private static readonly Regex CellReferenceRegex = new(@"[Ff](?<row>\d+)[Cc](?<col>\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Limits how deep a chain of references may go; past this depth the whole expression fails
    /// instead of reading as zero.
    /// </summary>
    private const int MaxRowReferenceDepth = 8;

    private QuantityFormulaResult EvaluateSafeWithRowReferences(
        string expression,
        Dictionary<string, decimal> variables,
        BudgetProjectSession session,
        CubicacionRow row,
        int offset,
        int depth,
        HashSet<(string RowId, int Offset)>? visiting,
        IReadOnlyList<CubicacionRow>? siblingRows = null)
    {
        // Without references the expression is evaluated directly, so the depth limit and sibling
        // lookup only apply when fNcM appears.
        MatchCollection refs = CellReferenceRegex.Matches(expression);
        if (refs.Count == 0)
            return EvaluateSafe(expression, variables);

        if (depth >= MaxRowReferenceDepth)
            return new QuantityFormulaResult(0m, false, "Referencia entre casillas demasiado profunda o circular.");

        // Resuelve los vecinos de la misma partida; las referencias fuera de
        // rango o circulares se toman como cero en lugar de detener el calculo.
        siblingRows ??= CubicacionItemIndex.FilterRows(session.Cubicacion, row.ItemId, onlyWithCode: false);
        visiting ??= new HashSet<(string, int)>();
        // added stays false when this cell is already being visited, so only the call that
        // inserted the entry removes it afterwards.
        bool added = visiting.Add((row.Id, offset));

        // References are resolved into a copy, so the match text, such as "f2c3", becomes a
        // variable only for this evaluation and does not leak to the caller.
        var resolved = new Dictionary<string, decimal>(variables, StringComparer.OrdinalIgnoreCase);
        foreach (Match match in refs)
        {
            // Digits come from \d+ in the regex, but a very long number still throws
            // OverflowException here; EvaluateSafe is not wrapping this call.
            int refRow = int.Parse(match.Groups["row"].Value, System.Globalization.CultureInfo.InvariantCulture);
            int refCol = int.Parse(match.Groups["col"].Value, System.Globalization.CultureInfo.InvariantCulture);
            string key = match.Value;

            // Mapea la fila referenciada (fila 1 = primera fila de la partida)
            // a un indice en la lista de filas de la partida.
            int index = refRow - 1;
            // Rows and columns are one-based. Example: f1c1 reads the first column of the first
            // sibling row; f0c1 or a row past the end reads 0.
            if (index < 0 || index >= siblingRows.Count || refCol < 1)
            {
                resolved[key] = 0m;
                continue;
            }

            CubicacionRow refRowData = siblingRows[index];
            int refColIndex = refCol - 1;
            var key2 = (refRowData.Id, refColIndex);
            decimal val;
            // A cell already on the current chain reads as 0, which breaks cycles such as f1c1
            // referring to itself.
            if (visiting.Contains(key2))
            {
                val = 0m;
            }
            else
            {
                // Only the stored zone expression of the referenced cell is used, not its computed
                // Cantidad, so plain numeric cells count only if stored as expressions.
                string refExpr = refRowData.QtyExpressions != null && refColIndex < refRowData.QtyExpressions.Length
                    ? refRowData.QtyExpressions[refColIndex] ?? ""
                    : "";
                if (string.IsNullOrWhiteSpace(refExpr))
                {
                    val = 0m;
                }
                else
                {
                    visiting.Add(key2);
                    QuantityFormulaResult rr = EvaluateSafeWithRowReferences(refExpr, variables, session, refRowData, refColIndex, depth + 1, visiting, siblingRows);
                    visiting.Remove(key2);
                    // A failing referenced cell contributes 0 rather than failing this expression.
                    val = rr.Success ? rr.Value : 0m;
                }
            }

            resolved[key] = val;
        }

        if (added)
            visiting.Remove((row.Id, offset));

        return EvaluateSafe(expression, resolved);
    }

    /// <summary>
    /// EVALUA EXPRESION CANDIDATA
    /// ==================================
    /// Evalúa una expresión candidata para una celda de zona, usando las variables y los valores de celda ya calculados a la izquierda.
    /// </summary>
    /// <param name="session">Sesión del proyecto presupuestario</param>
    /// <param name="row">Fila de cubicación</param>
    /// <param name="offset">Índice de la zona en edición</param>
    /// <param name="expression">Expresión candidata</param>
    /// <returns>Resultado de la evaluación</returns>
    public QuantityFormulaResult EvaluateCandidateExpression(BudgetProjectSession session, CubicacionRow row, int offset, string expression)
    {
        // Empty text or text that is not formula-like is treated as success with value 0.
        string trimmed = (expression ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed) || !QuantityFormulaService.IsFormulaLike(trimmed))
            return new QuantityFormulaResult(0m, true, "");
        Dictionary<string, decimal> variables = BuildFormulaVariables(session, row.ItemId);
        // Headers are always sized to the 400 default columns here, whatever column count the grid
        // uses.
        string[] headers = GetHeaders(session, row.ItemId ?? string.Empty, DefaultHeaders.Length);
        string[]? expressions = row.QtyExpressions;
        // Zones to the left of offset are evaluated first and published as q/zona variables, so
        // the candidate can refer to them; zones that fail are just left out.
        if (expressions is not null && offset > 0)
        {
            int upper = Math.Min(expressions.Length, offset);
            for (int i = 0; i < upper; i++)
            {
                if (string.IsNullOrWhiteSpace(expressions[i])) continue;
                QuantityFormulaResult result = EvaluateSafeWithRowReferences(expressions[i], variables, session, row, i, depth: 0, visiting: null);
                if (result.Success) PublishZoneVariable(variables, headers, i, result.Value);
            }
        }
        return EvaluateSafeWithRowReferences(trimmed, variables, session, row, offset, depth: 0, visiting: null);
    }
}
}
