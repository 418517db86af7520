/*
 * Fills the display state of a CostoViewModel from a computed cost breakdown and the project data.
 * It covers the summary KPI labels, the negotiation simulator's bases, a three-part bar of direct
 * cost, surcharges and margin, the per-family hardware table, and the report rows with their
 * collapsible groups. It keeps no state of its own beyond the view model it writes to, and each
 * fill method rebuilds its part from scratch. FillCostRows walks the lines from
 * CostoBreakdownLineBuilder in order, switching from the direct section to the closing section at
 * the first total line, and builds rows with CreateCostRow and groups with PushCostGroup.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Composición del informe de costos y negociación comercial (separado de cálculo y monedas).
/// </summary>
internal sealed class CostoBreakdownReportCoordinator
{
    /// <summary>
    /// All output goes to this view model; the coordinator uses its formatting helpers and writes
    /// its labels and collections.
    /// </summary>
    private readonly CostoViewModel _vm;

    public CostoBreakdownReportCoordinator(CostoViewModel vm)
    {
        _vm = vm;
    }

    public void UpdateSummaryKpis(CostBreakdown cost, ProjectInfoRow project, decimal valorUf)
    {
        var costoDirectoClp = cost.CostoDirectoClp;
        var ventaClp = cost.TotalVentaClp;
        var m2 = project.MetrosCuadrados;
        // Sale per square metre in pesos; a zero or negative area gives 0, and the sublabel below
        // then reads "Sin m²".
        var ufPorM2 = m2 > 0 ? ventaClp / m2 : 0m;
        // This is true when the view model is not showing UF figures; the per-m² label then stays
        // in pesos with a fixed caption. Otherwise the label is converted to UF with three
        // decimals and the peso value becomes the sublabel.
        var showPrincipalUf = !_vm.ShowsUfFigures;

        var costoDirectoPair = _vm.FormatMoneyPair(costoDirectoClp);
        var ventaPair = _vm.FormatMoneyPair(ventaClp);
        // The pair's primary text goes to each sublabel and its secondary text to the main label.
        _vm.CostoDirectoSubLabel = costoDirectoPair.Primary;
        _vm.CostoDirectoLabel = costoDirectoPair.Secondary;
        _vm.TotalVentaSubLabel = ventaPair.Primary;
        _vm.TotalVentaLabel = ventaPair.Secondary;
        _vm.MargenLabel = $"{cost.MargenRealPct:N1} %";
        // Profit is floored at zero for this label, while the margin percentage comes straight
        // from the breakdown and may be negative.
        var gananciaClp = Math.Max(0m, ventaClp - costoDirectoClp);
        var gananciaPair = _vm.FormatMoneyPair(gananciaClp);
        // The secondary figure is added in parentheses only when the formatter returned one.
        _vm.MargenSubLabel = gananciaPair.Secondary.Length > 0
            ? $"{gananciaPair.Primary} ({gananciaPair.Secondary})"
            : gananciaPair.Primary;
        _vm.ValorUfDiaLabel = valorUf.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        _vm.UfM2Label = showPrincipalUf
            ? $"$ {ufPorM2:N0}/m²"
            : $"{PriceConversion.ClpToUf(ufPorM2, valorUf):N3} UF/m²";
        _vm.UfM2SubLabel = project.MetrosCuadrados > 0
            ? showPrincipalUf ? "Total venta / m²" : $"$ {ufPorM2:N0}/m²"
            : "Sin m²";

        _vm.ResumenFooterText = showPrincipalUf
            ? $"Costo ejecución $ {costoDirectoClp:N0} · Total venta $ {ventaClp:N0} · Margen {cost.MargenRealPct:N1}%"
            : $"Costo ejecución {_vm.MoneyTextInternal(costoDirectoClp)} · Total venta {_vm.MoneyTextInternal(ventaClp)} · Margen {cost.MargenRealPct:N1}%";

        // Keeps the negotiation assistant on the same direct cost, sale and rate as these KPIs; a
        // non-positive rate leaves the assistant's rate unchanged.
        _vm.NegotiationSimulator.UpdateBase(costoDirectoClp, ventaClp, valorUf);

        // Surcharges are general expenses, risk and equipment added value, floored at zero.
        var recargosAnalisisUf = Math.Max(cost.GastosGeneralesUf + cost.RiesgoUf + cost.ValorAgregadoEquiposUf, 0m);
        // When the project cost exceeds direct cost plus those surcharges and there is no additive
        // profit, the whole gap counts as surcharges: direct 100, surcharges 20 and project cost
        // 150 give surcharges of 50.
        if (cost.CostoProyectoUf > costoDirectoClp + recargosAnalisisUf && cost.UtilidadAditivaUf == 0m)
        {
            recargosAnalisisUf = cost.CostoProyectoUf - costoDirectoClp;
        }

        // Margin is what remains of the sale after direct cost and surcharges, floored at zero.
        // The three parts therefore add up to the sale when it covers both, and to more than the
        // sale otherwise.
        var margenBrutoCanonicoUf = Math.Max(0m, ventaClp - costoDirectoClp - recargosAnalisisUf);
        var totalRatio = costoDirectoClp + recargosAnalisisUf + margenBrutoCanonicoUf;

        // Example: direct 60, surcharges 20 and a sale of 100 give a margin of 20 and shares of
        // 60.0%, 20.0% and 20.0%.
        if (totalRatio > 0 && ventaClp > 0)
        {
            var pctDirectos = (double)(costoDirectoClp / totalRatio * 100m);
            var pctIndirectos = (double)(recargosAnalisisUf / totalRatio * 100m);
            var pctMargen = (double)(margenBrutoCanonicoUf / totalRatio * 100m);

            // The percentages become star widths of three grid columns, each at least 0.001, so a
            // zero share still gets a positive weight.
            _vm.FinancialRatioDirectosStar = new GridLength(Math.Max(0.001, pctDirectos), GridUnitType.Star);
            _vm.FinancialRatioIndirectosStar = new GridLength(Math.Max(0.001, pctIndirectos), GridUnitType.Star);
            _vm.FinancialRatioMargenStar = new GridLength(Math.Max(0.001, pctMargen), GridUnitType.Star);

            _vm.FinancialRatioDirectosPct = $"{pctDirectos:N1}%";
            _vm.FinancialRatioIndirectosPct = $"{pctIndirectos:N1}%";
            _vm.FinancialRatioMargenPct = $"{pctMargen:N1}%";

            var dPair = _vm.FormatMoneyPair(costoDirectoClp);
            var iPair = _vm.FormatMoneyPair(recargosAnalisisUf);
            var mPair = _vm.FormatMoneyPair(margenBrutoCanonicoUf);

            _vm.FinancialRatioDirectosMonto = dPair.Primary;
            _vm.FinancialRatioDirectosSub = dPair.Secondary;

            _vm.FinancialRatioIndirectosMonto = iPair.Primary;
            _vm.FinancialRatioIndirectosSub = iPair.Secondary;

            _vm.FinancialRatioMargenMonto = mPair.Primary;
            _vm.FinancialRatioMargenSub = mPair.Secondary;
            _vm.HasFinancialRatioData = true;
        }
        else
        {
            // Without a positive total and sale, the bar splits into three equal parts and the
            // texts show a dash.
            _vm.FinancialRatioDirectosStar = new GridLength(1, GridUnitType.Star);
            _vm.FinancialRatioIndirectosStar = new GridLength(1, GridUnitType.Star);
            _vm.FinancialRatioMargenStar = new GridLength(1, GridUnitType.Star);

            _vm.FinancialRatioDirectosPct = "—";
            _vm.FinancialRatioIndirectosPct = "—";
            _vm.FinancialRatioMargenPct = "—";

            _vm.FinancialRatioDirectosMonto = "—";
            _vm.FinancialRatioIndirectosMonto = "—";
            _vm.FinancialRatioMargenMonto = "—";

            _vm.FinancialRatioDirectosSub = "";
            _vm.FinancialRatioIndirectosSub = "";
            _vm.FinancialRatioMargenSub = "";
            _vm.HasFinancialRatioData = false;
        }

        // The tabs receive the breakdown plus two formatters: the primary text, and only the
        // secondary part of the pair.
        _vm.Tabs.Update(
            cost,
            project,
            _vm.Familias,
            _vm.FormatMoneyPrimary,
            clp => _vm.FormatMoneyPair(clp).Secondary);
    }

    /// <summary>
    /// Rebuilds the hardware table: materials grouped by family, each charged the project's
    /// hardware percentage, followed by a total row.
    /// </summary>
    public void RefreshFerreteriaFamilias(
        CostBreakdown cost,
        ProjectFileData data,
        ProjectInfoRow project,
        decimal valorUf)
    {
        var pct = project.FerreteriaPct;
        // Material total without hardware, used below to reconcile against the sum of the quantity
        // lines.
        var totalMatCubic = cost.MaterialesUf - cost.FerreteriaUf;

        // Maps material code to family, ignoring case; the first row for a code wins, rows with
        // blank codes are skipped, and a blank category becomes "Sin familia".
        var codigoFamilia = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in data.Materiales ?? Enumerable.Empty<MaterialRow>())
        {
            if (string.IsNullOrWhiteSpace(m.Codigo) || codigoFamilia.ContainsKey(m.Codigo))
            {
                continue;
            }

            codigoFamilia[m.Codigo] = string.IsNullOrWhiteSpace(m.Categoria)
                ? "Sin familia"
                : m.Categoria.Trim();
        }

        var materialesPorFamilia = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        decimal materialesCubicados = 0m;
        foreach (var linea in data.Cubicacion ?? Enumerable.Empty<CubicacionRow>())
        {
            // Each quantity line is valued at quantity times its material price; zero-valued lines
            // are skipped, and lines with a blank or unknown code go to "Sin familia".
            var lineaClp = linea.Cantidad * linea.MatClpConFallback;
            if (lineaClp == 0m)
            {
                continue;
            }

            var familia = !string.IsNullOrWhiteSpace(linea.Codigo)
                && codigoFamilia.TryGetValue(linea.Codigo, out var fam)
                    ? fam
                    : "Sin familia";
            materialesPorFamilia[familia] = (materialesPorFamilia.GetValueOrDefault(familia)) + lineaClp;
            materialesCubicados += lineaClp;
        }

        // Any gap of 1 or more between the breakdown's material total and the summed lines goes
        // into "Otros materiales", which may therefore be negative.
        var diferencia = totalMatCubic - materialesCubicados;
        if (Math.Abs(diferencia) >= 1m)
        {
            materialesPorFamilia["Otros materiales"] = materialesPorFamilia.GetValueOrDefault("Otros materiales") + diferencia;
        }

        _vm.FerreteriaFamilias.Clear();
        decimal matTotal = 0m;
        decimal ferTotal = 0m;
        // Families whose sum is zero are dropped and the rest are listed largest first; each is
        // charged pct percent, so 1,000,000 at 3.5 gives 35,000.
        foreach (var fila in materialesPorFamilia
            .Where(p => p.Value != 0m)
            .OrderByDescending(p => p.Value))
        {
            var ferFamilia = fila.Value * pct / 100m;
            matTotal += fila.Value;
            ferTotal += ferFamilia;
            _vm.FerreteriaFamilias.Add(LineaFerreteria(fila.Key, fila.Value, ferFamilia, false));
        }

        // The total row is added only when at least one family row exists.
        if (_vm.FerreteriaFamilias.Count > 0)
        {
            _vm.FerreteriaFamilias.Add(LineaFerreteria("Total", matTotal, ferTotal, true));
        }
        _vm.FerreteriaPopupTitulo = $"Ferretería {pct:N1} %";
        // The note depends on whether hardware is switched on, that is, whether it already counts
        // in the cost.
        _vm.FerreteriaPopupNota = project.FerreteriaActiva
            ? "Porcentaje sobre los materiales de cada familia. Este monto ya está en el costo."
            : "Porcentaje sobre los materiales de cada familia. Está apagada: todavía no suma al costo.";
    }

    /// <summary>
    /// Builds one table row; the total flag marks the closing row.
    /// </summary>
    public FerreteriaFamiliaVm LineaFerreteria(
        string familia,
        decimal materiales,
        decimal ferreteria,
        bool total)
    {
        return new FerreteriaFamiliaVm
        {
            Familia = familia,
            MaterialesLabel = _vm.FormatMoneyPrimary(materiales),
            MaterialesUfLabel = _vm.FormatMoneyPair(materiales).Secondary,
            FerreteriaLabel = _vm.FormatMoneyPrimary(ferreteria),
            FerreteriaUfLabel = _vm.FormatMoneyPair(ferreteria).Secondary,
            IsTotal = total
        };
    }

    /// <summary>
    /// A null group is ignored.
    /// </summary>
    public void ToggleCostGroup(CostoGrupoVm? grupo)
    {
        if (grupo is null)
        {
            return;
        }

        grupo.IsExpanded = !grupo.IsExpanded;
    }

    public void ToggleFerreteriaDetalle()
    {
        _vm.FerreteriaDetalleAbierto = !_vm.FerreteriaDetalleAbierto;
    }

    /// <summary>
    /// Builds a report row. The amount is shown through the view model's formatter, converted with
    /// valorUf for ValorUf, and given a peso label rounded half away from zero, with "$ 0" for
    /// zero.
    /// </summary>
    public CostoRowVm CreateCostRow(
        string label,
        decimal clp,
        string explanation,
        decimal valorUf,
        string kind,
        string participacion = "",
        bool enInforme = true,
        bool tieneOrigen = false,
        string origenTexto = "",
        double share = 0,
        string seccion = "directo")
    {
        var ufValue = PriceConversion.ClpToUf(clp, valorUf);
        return new CostoRowVm
        {
            Concepto = label,
            ValorUf = ufValue,
            CurrencyFigure = _vm.FormatMoneyPrimary(clp),
            ShowCurrencyColumn = _vm.ShowsUfFigures,
            ValorMoneda = clp,
            Explicacion = explanation,
            Kind = kind,
            ParticipacionLabel = participacion,
            Share = share,
            Seccion = seccion,
            IsEnInforme = enInforme,
            TieneOrigen = tieneOrigen,
            OrigenTexto = origenTexto,
            ValorMonedaLabel = clp == 0m
                ? "$ 0"
                : $"$ {decimal.Round(clp, 0, MidpointRounding.AwayFromZero):N0}"
        };
    }

    /// <summary>
    /// Appends a row using CreateCostRow's default participation, share, origin and section values.
    /// </summary>
    public void AddRow(
        ObservableCollection<CostoRowVm> rows,
        string label,
        decimal clp,
        string explanation,
        string moneda,
        decimal valorUf,
        decimal tipoCambio,
        string kind = "regular")
    {
        rows.Add(CreateCostRow(label, clp, explanation, valorUf, kind));
    }

    /// <summary>
    /// Wraps the header row's labels and the child rows into a collapsible group. On the first load
    /// it opens as expandOnFirst says; afterwards it opens only if a group with the same title was
    /// open before the rebuild.
    /// </summary>
    public void PushCostGroup(
        string titulo,
        CostoRowVm header,
        IReadOnlyList<CostoRowVm> children,
        bool firstLoad,
        HashSet<string> openTitles,
        bool expandOnFirst)
    {
        var grupo = new CostoGrupoVm
        {
            Titulo = titulo,
            ClpLabel = header.ValorMonedaLabel,
            UfLabel = header.CurrencyFigure,
            Explicacion = header.Explicacion,
            IsExpanded = firstLoad
                ? expandOnFirst
                : openTitles.Contains(titulo)
        };

        // The children are added one by one to the group, so the caller may clear its own list
        // right after this call.
        foreach (var child in children)
        {
            grupo.Lineas.Add(child);
        }

        _vm.CostGroups.Add(grupo);
    }

    /// <summary>
    /// Rebuilds all report rows, cost groups, direct origins and closing adjustments from the
    /// breakdown lines.
    /// </summary>
    public void FillCostRows(
        ObservableCollection<CostoRowVm> rows,
        CostBreakdown cost,
        ProjectInfoRow project,
        string moneda,
        decimal valorUf,
        decimal tipoCambio)
    {
        rows.Clear();
        _vm.OrigenesDirectos.Clear();
        // The open titles and firstLoad must be read before CostGroups is cleared, so groups the
        // user had expanded stay expanded after the rebuild.
        var openTitles = _vm.CostGroups
            .Where(g => g.IsExpanded)
            .Select(g => g.Titulo)
            .ToHashSet(StringComparer.Ordinal);
        var firstLoad = _vm.CostGroups.Count == 0;
        _vm.CostGroups.Clear();
        _vm.CierreAjustes.Clear();
        var grupoActual = new List<CostoRowVm>();
        CostoRowVm? venta = null;
        CostoRowVm? ufMetro = null;
        // enCierre turns true at the first total line; the other flags make sure each section
        // heading and the closing group are created only once.
        var enCierre = false;
        var grupoCierreCerrado = false;
        var encabezadoDirectosInsertado = false;
        var encabezadoCierreInsertado = false;
        var totalVentaUf = cost.TotalVentaUf;

        foreach (var l in CostoBreakdownLineBuilder.BuildLines(cost, project))
        {
            // Lines matched by IsMetroLine stay out of the report: they get no share and trigger
            // no closing heading.
            var enInforme = !CostoBreakdownLineBuilder.IsMetroLine(l.Label);

            // The direct heading goes before the first non-zero regular line ahead of the total
            // line.
            if (!enCierre && !encabezadoDirectosInsertado && l.Kind == "regular" && l.AmountUf != 0)
            {
                rows.Add(InformeSection("Composición del costo de ejecución"));
                encabezadoDirectosInsertado = true;
            }

            // The closing heading goes before the first reported, non-grand line after the switch;
            // the total line is added before enCierre turns true, so it stays above this heading.
            if (enCierre && !encabezadoCierreInsertado && enInforme && l.Kind != "grand")
            {
                rows.Add(InformeSection("Recargos, margen y cierre"));
                encabezadoCierreInsertado = true;
            }

            // Share of the total sale: a line of 25 against 500 reads "5.0 %" and gets a share of
            // 0.05; lines left out of the report, or a zero sale, get none.
            var participacion = enInforme && totalVentaUf != 0
                ? $"{l.AmountUf / totalVentaUf * 100m:N1} %"
                : "";
            // Rows whose label starts with "Ferretería" are flagged as having an origin.
            var esFerreteria = l.Label.StartsWith("Ferretería", StringComparison.Ordinal);
            var row = CreateCostRow(l.Label, l.AmountUf, l.Explanation, valorUf, l.Kind, participacion, enInforme, esFerreteria, "", enInforme && totalVentaUf != 0 ? (double)(l.AmountUf / totalVentaUf) : 0, enCierre ? "cierre" : "directo");
            rows.Add(row);
            // Non-quiet regular rows of the direct section are also listed as direct origins.
            if (!enCierre && l.Kind == "regular" && !row.IsQuiet)
            {
                _vm.OrigenesDirectos.Add(row);
            }

            // The grand line is kept as the sale row, and the metro line below as the per-metre
            // row; neither joins a group.
            if (l.Kind == "grand")
            {
                venta = row;
                continue;
            }

            if (CostoBreakdownLineBuilder.IsMetroLine(l.Label))
            {
                ufMetro = row;
                continue;
            }

            // The first total line closes the direct group, open on first load, and starts the
            // closing section.
            if (l.Kind == "total" && !enCierre)
            {
                PushCostGroup(l.Label, row, grupoActual, firstLoad, openTitles, expandOnFirst: true);
                grupoActual.Clear();
                enCierre = true;
                continue;
            }

            // Only the first subtotal in the closing section closes its group, collapsed on first
            // load; later lines keep accumulating.
            if (l.Kind == "subtotal" && enCierre && !grupoCierreCerrado)
            {
                PushCostGroup(l.Label, row, grupoActual, firstLoad, openTitles, expandOnFirst: false);
                grupoActual.Clear();
                grupoCierreCerrado = true;
                continue;
            }

            grupoActual.Add(row);
        }

        // For leftover rows, the last subtotal among them heads a group of the rows before it, and
        // the rows after it become closing adjustments; without a subtotal, every leftover row is
        // an adjustment.
        if (grupoActual.Count > 0)
        {
            var subtotal = grupoActual.LastOrDefault(r => r.Kind == "subtotal");
            if (subtotal is not null)
            {
                var idx = grupoActual.IndexOf(subtotal);
                PushCostGroup(
                    subtotal.Concepto,
                    subtotal,
                    grupoActual.Take(idx).ToList(),
                    firstLoad,
                    openTitles,
                    expandOnFirst: false);

                foreach (var ajuste in grupoActual.Skip(idx + 1))
                {
                    _vm.CierreAjustes.Add(ajuste);
                }
            }
            else
            {
                foreach (var resto in grupoActual)
                {
                    _vm.CierreAjustes.Add(resto);
                }
            }
        }

        _vm.VentaCierre = venta;
        _vm.UfMetroCierre = ufMetro;
        // The tax label uses the row whose concept is exactly "IVA"; a missing IVA row or sale row
        // shows a dash.
        _vm.ChainIvaLabel = rows.FirstOrDefault(r => r.Concepto == "IVA") is { } ivaRow
            ? _vm.MoneyTextInternal(ivaRow.ValorMoneda)
            : "—";
        _vm.ChainTotalLabel = venta?.ValorMonedaLabel is { Length: > 0 } v ? v : "—";
    }

    /// <summary>
    /// Heading row with kind "section" and empty labels, inserted between report sections.
    /// </summary>
    public static CostoRowVm InformeSection(string title)
    {
        return new CostoRowVm
        {
            Concepto = title,
            Kind = "section",
            Explicacion = "",
            ValorMonedaLabel = ""
        };
    }
}
