/*
 * Turns cost figures and readiness counts into view models and Spanish (es-CL) display text that
 * the dashboard binds to. BuildWaterfall walks the cost components into an ordered list of
 * cumulative steps. It then turns each step into star proportions and pixel geometry against one
 * shared scale, and adds a six-tick axis. BuildVerdict and BuildReadinessChecks read a
 * DashboardReadinessContract. BuildScenarioLabel builds the sensitivity text that a caller can
 * pass into BuildVerdict.
 */
using System.Globalization;
using System.Windows;

namespace MileTo.Wpf.Features.Dashboard;

public static class DashboardCockpitComposer
{
    public const double CanvasWidth = 900d;

    public const double PlotLeft = 250d;

    public const double PlotWidth = 470d;

    public const double RowHeight = 30d;

    public const double BarHeight = 16d;

    public const double TopPad = 8d;

    public const double AxisHeight = 28d;

    public const double LabelTop = 7d;

    public const double ValueTop = 7d;

    /// <summary>
    /// Fixed culture, so amounts and percentages always use Chilean separators whatever the
    /// machine's locale; for example, 1234567 with N0 gives "1.234.567".
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public static DashboardWaterfallVm BuildWaterfall(
        CostBreakdown cost,
        DashboardWaterfallPolicy policy,
        Func<decimal, string> money,
        Func<decimal, string>? axisMoney = null)
    {
        // A null breakdown becomes a default one, and a null formatter falls back to whole-number
        // es-CL text. Axis labels reuse the row formatter unless a separate one is given.
        cost ??= new CostBreakdown();
        money ??= v => v.ToString("N0", Cl);
        axisMoney ??= money;

        // Negative inputs are clamped to zero, so the stacked components only rise. projectCost is
        // their sum, not a field read from the breakdown.
        var execution = Math.Max(0m, cost.CostoDirectoUf);
        var risk = Math.Max(0m, cost.RiesgoUf);
        var overhead = Math.Max(0m, cost.GastosGeneralesUf);
        var profit = Math.Max(0m, cost.UtilidadUf);
        var value = Math.Max(0m, cost.ValorAgregadoEquiposUf);
        var projectCost = execution + risk + overhead + profit + value;
        var discount = Math.Max(0m, cost.DescuentoUf);
        var net = Math.Max(0m, cost.TotalVentaNetoUf);
        var tax = Math.Max(0m, cost.IvaUf);
        var gross = Math.Max(0m, cost.TotalVentaConIvaUf);
        var contract = Math.Max(0m, cost.TotalVentaUf);
        // netBase is the price before the commercial discount, and factor is its gap to the summed
        // project cost. Example: net 180 and discount 10 give netBase 190, and with projectCost
        // 150 the factor is +40.
        var netBase = net + discount;
        var factor = netBase - projectCost;
        // One scale serves every bar and the axis: the largest of gross, contract, project cost
        // and netBase. It is floored at 1, so the divisions below never divide by zero.
        var scale = Math.Max(1m, Math.Max(gross, Math.Max(contract, Math.Max(projectCost, netBase))));

        // Capacity 11 is the most rows possible: four totals that are always added plus seven
        // optional steps.
        var steps = new List<Step>(11);

        // Skips zero-amount steps. All amounts passed here are non-negative; the factor is passed
        // as its magnitude.
        void AddIf(decimal amount, Action add)
        {
            if (amount != 0m) add();
        }

        // Totals start at 0 and always appear, even when zero. Increments run From the running sum
        // To the new sum, so their bars sit end to end.
        steps.Add(new Step("Costo de ejecución", 0m, execution, "exec", "", true, false, false));
        AddIf(risk, () => steps.Add(new Step(
            $"Riesgo ({Pct(policy.RiesgoPct)})", execution, execution + risk, "gg", "+", false, false, false)));
        AddIf(overhead, () => steps.Add(new Step(
            $"Gastos generales ({Pct(policy.GastosGeneralesPct)})",
            execution + risk, execution + risk + overhead, "gg", "+", false, false, false)));
        AddIf(profit, () => steps.Add(new Step(
            $"Utilidad ({Pct(policy.UtilidadPct)})",
            execution + risk + overhead, execution + risk + overhead + profit, "gg", "+", false, false, false)));
        AddIf(value, () => steps.Add(new Step(
            $"VA sobre equipos ({Pct(policy.ValorAgregadoPct)})",
            execution + risk + overhead + profit, projectCost, "gg", "+", false, false, false)));
        steps.Add(new Step("Costo total proyecto", 0m, projectCost, "exec", "", true, false, false));

        // Tested by magnitude so a negative factor still shows, drawn from project cost to net
        // base with a "−" sign when the factors lower the price.
        AddIf(Math.Abs(factor), () => steps.Add(new Step(
            "Diferencia por factores",
            projectCost, netBase, "fact", factor < 0m ? "−" : "+", false, false, false)));

        // Discount runs downward from netBase to net, so its bar covers net..netBase and carries a
        // minus sign.
        AddIf(discount, () => steps.Add(new Step(
            $"Descuento comercial ({Pct(policy.DescuentoPct)})", netBase, net, "neg", "−", false, false, false)));
        steps.Add(new Step("Venta neta", 0m, net, "fact", "", true, false, false));
        // IVA is the only dimmed step and runs from net to gross.
        AddIf(tax, () => steps.Add(new Step(
            $"IVA ({Pct(policy.IvaPct)})", net, gross, "iva", "+", false, false, true)));

        var finalLabel = policy.IncluirIvaEnTotal
            ? "TOTAL VENTA (con IVA)"
            : "TOTAL VENTA (neto)";
        // The only grand total. Its amount is the contract when positive and falls back to net
        // otherwise, while the label follows only the policy flag.
        steps.Add(new Step(
            finalLabel,
            0m,
            contract > 0m ? contract : net,
            "exec", "", true, true, false));

        var rows = new List<DashboardWaterfallRowVm>(steps.Count);
        for (var i = 0; i < steps.Count; i++)
        {
            var s = steps[i];
            // Totals span 0..To. Other steps span the lower to the higher of From and To, so
            // downward steps draw like upward ones.
            decimal vMin = s.IsTotal ? 0m : Math.Min(s.From, s.To);
            decimal vMag = s.IsTotal ? s.To : Math.Abs(s.To - s.From);
            var denom = scale <= 0 ? 1m : scale;

            // Example with scale 214.2: the risk step from 100 to 110 gets leftRatio ≈ 0.467 and
            // widthRatio ≈ 0.047, giving BarX ≈ 469 and BarWidth ≈ 22 pixels.
            var leftRatio = Clamp01((double)(vMin / denom));
            // The 0.0035 floor keeps tiny steps visible. If it pushes a bar past the right edge,
            // the width is trimmed to what is left, so the three star lengths never exceed 1 and
            // the remainder never goes negative.
            var widthRatio = Math.Max(0.0035, Clamp01((double)(vMag / denom)));
            if (leftRatio + widthRatio > 1d) widthRatio = Math.Max(0.0035, 1d - leftRatio);
            var remRatio = Math.Max(0d, 1d - leftRatio - widthRatio);

            // Rows stack from TopPad in 30-pixel bands with the 16-pixel bar centred 7 pixels
            // down. The row's bar and connector offsets below are relative to its own top, and
            // ConnectorBottom (30 − 8 + 15 = 37) reaches into the next band.
            var rowTop = TopPad + i * RowHeight;
            var barTop = rowTop + (RowHeight - BarHeight) / 2d;
            // A connector is drawn only when the next row is an increment, at the x of this step's
            // To value; for example, the discount's connector sits at net. Rows before a total get
            // ConnectorX −1, which the row model reads as no connector.
            var hasNext = i + 1 < steps.Count && !steps[i + 1].IsTotal;
            var rightRatio = Clamp01((double)(s.To / denom));

            rows.Add(new DashboardWaterfallRowVm
            {
                Label = s.Label,
                AmountLabel = money(s.IsTotal ? s.To : Math.Abs(s.To - s.From)),
                Sign = s.Sign,
                ToneKey = s.ToneKey,
                IsTotal = s.IsTotal,
                IsGrandTotal = s.IsGrandTotal,
                IsDimmed = s.IsDimmed,
                LeftRatio = leftRatio,
                WidthRatio = widthRatio,
                RemainderRatio = remRatio,
                BarOffset = new GridLength(leftRatio, GridUnitType.Star),
                BarLength = new GridLength(widthRatio, GridUnitType.Star),
                BarRemainder = new GridLength(remRatio, GridUnitType.Star),
                BarBrush = DashboardWaterfallTones.ToBrush(s.ToneKey),
                RowTop = rowTop,
                LabelTop = LabelTop,
                ValueTop = ValueTop,
                BarX = PlotLeft + leftRatio * PlotWidth,
                BarWidth = Math.Max(4d, widthRatio * PlotWidth),
                BarTop = barTop - rowTop,
                BarHeight = BarHeight,
                ConnectorX = hasNext ? PlotLeft + rightRatio * PlotWidth : -1d,
                ConnectorTop = barTop + BarHeight - rowTop,
                ConnectorBottom = RowHeight - 8d + 15d
            });
        }

        // The axis sits 5 pixels under the last row, and the canvas adds AxisHeight below the
        // plot, so the canvas grows by 30 pixels per row.
        var plotBottom = TopPad + steps.Count * RowHeight;
        var axisTop = plotBottom + 5d;
        var axis = new List<DashboardWaterfallAxisVm>(6);
        var grid = new List<DashboardWaterfallGridVm>(4);
        // Six ticks at fifths of the scale. Tick 0 is a literal "0", and only the four interior
        // ticks get gridlines.
        for (var t = 0; t <= 5; t++)
        {
            var ratio = t / 5d;
            var x = PlotLeft + ratio * PlotWidth;
            axis.Add(new DashboardWaterfallAxisVm
            {
                X = x,
                Y = axisTop,
                Text = t == 0 ? "0" : axisMoney(scale * (decimal)ratio)
            });
            if (t > 0 && t < 5)
            {
                grid.Add(new DashboardWaterfallGridVm { X = x, Y1 = TopPad, Y2 = plotBottom });
            }
        }

        var subtitle = policy.IncluirIvaEnTotal
            ? "El total contractual ya incluye IVA; el neto es la base de la comisión y del margen."
            : "El total contractual es neto; el IVA se informa como referencia y no forma parte de la venta.";

        return new DashboardWaterfallVm
        {
            Rows = rows,
            Subtitle = subtitle,
            CanvasWidth = CanvasWidth,
            CanvasHeight = plotBottom + AxisHeight,
            PlotBottom = plotBottom,
            AxisTop = axisTop,
            AxisLabels = axis,
            GridLines = grid
        };
    }

    public static (string Title, string Reason, string Badge) BuildVerdict(
        DashboardReadinessContract readiness,
        string scenarioLabel)
    {
        // Checks run in priority order: no partidas, fully ready, blocking alerts, then the
        // with-reservations fallback. The fallback also covers critical alerts without blockers,
        // and it is the only case that appends scenarioLabel.
        readiness ??= DashboardReadinessContract.Empty;
        if (readiness.TotalPartidas <= 0)
            return ("Sin itemizado", "El proyecto todavía no tiene partidas cargadas.", "mute");
        if (readiness.ListoParaOfertar)
            return ("Apta para ofertar", $"{N(readiness.Listas)} de {N(readiness.TotalPartidas)} partidas listas · sin alertas bloqueantes.", "ok");
        if (readiness.BlockingCount > 0)
        {
            var blockTitle = "No apta para ofertar";
            var blockReason = $"{N(readiness.Listas)} de {N(readiness.TotalPartidas)} partidas listas · {BlockingAlertPhrase(readiness.BlockingCount)} {(readiness.BlockingCount == 1 ? "impide" : "impiden")} cerrar la oferta.";
            return (blockTitle, blockReason, "bad");
        }
        // Example: 10 partidas with 1 lacking cubicación and 1 lacking price give "8 de 10
        // partidas listas · 2 pendientes (1 sin cubicación, 1 sin precio vigente)".
        var reason = readiness.Pendientes > 0
            ? $"{N(readiness.Listas)} de {N(readiness.TotalPartidas)} partidas listas · {Plural(readiness.Pendientes, "pendiente", "pendientes")} " +
              $"({N(readiness.EmptyPartidas)} sin cubicación, {N(readiness.MaterialsWithoutPrice)} sin precio vigente)"
            : $"{N(readiness.Listas)} de {N(readiness.TotalPartidas)} partidas listas";
        if (!string.IsNullOrWhiteSpace(scenarioLabel)) reason += $" · {scenarioLabel}";
        return ("Apta para ofertar con reservas", reason, "warn");
    }

    public static IReadOnlyList<(string Label, string Status, bool Ok, bool Pending)> BuildReadinessChecks(
        DashboardReadinessContract readiness)
    {
        // Pending is set only when partidas exist and that check fails. With no partidas, both Ok
        // and Pending are false for the cubicación and price rows.
        readiness ??= DashboardReadinessContract.Empty;
        var total = readiness.TotalPartidas;
        // Clamped at zero because DashboardReadinessContract.Build does not cap
        // MaterialsWithoutPrice at the total.
        var pricedOk = Math.Max(0, total - readiness.MaterialsWithoutPrice);
        return new List<(string, string, bool, bool)>
        {
            ("Datos del proyecto", readiness.TotalPartidas > 0 ? "Completos" : "Faltan datos", readiness.TotalPartidas > 0, false),
            ("Itemizado importado", $"{N(total)} partidas", total > 0, false),
            ("Cubicación", total == 0 ? "Sin partidas" : $"{N(Math.Max(0, total - readiness.EmptyPartidas))} de {N(total)}",
                readiness.CubIcacionOk, !readiness.CubIcacionOk && total > 0),
            ("Precios vigentes", total == 0 ? "Sin partidas" : $"{N(pricedOk)} de {N(total)}",
                readiness.PreciosOk, !readiness.PreciosOk && total > 0)
        };
    }

    public static string BuildScenarioLabel(decimal scenarioPct, decimal impactPct)
    {
        // Each custom format has positive, negative and zero sections. Example: 5 and 2.34 give
        // "sensibilidad +5% materiales = +2,3% sobre la venta neta".
        var signedScenario = scenarioPct.ToString("+0.#;-0.#;0", Cl);
        var signedImpact = impactPct.ToString("+0.0;-0.0;0.0", Cl);
        return $"sensibilidad {signedScenario}% materiales = {signedImpact}% sobre la venta neta";
    }

    public static string BlockingLabel(int count) => count == 1 ? "1 bloqueante" : $"{N(count)} bloqueantes";

    /// <summary>
    /// Phrase form for cockpit prose: "1 alerta bloqueante" / "3 alertas bloqueantes".
    /// Distinct from <see cref="BlockingLabel"/>, whose "N bloqueantes" noun form reads
    /// wrong as a singular subject ("1 bloqueantes impide cerrar...").
    /// </summary>
    public static string BlockingAlertPhrase(int count)
        => count == 1 ? "1 alerta bloqueante" : $"{N(count)} alertas bloqueantes";

    private static string Plural(int count, string one, string many) => $"{N(count)} {(count == 1 ? one : many)}";

    /// <summary>
    /// Non-positive values print as "0,0%"; for example, 12.5 gives "12,5%".
    /// </summary>
    private static string Pct(decimal value) => (value <= 0 ? 0m : value).ToString("N1", Cl) + "%";

    private static string N(int value) => value.ToString("N0", Cl);

    private static double Clamp01(double value)
    {
        if (value < 0d) return 0d;
        if (value > 1d) return 1d;
        return value;
    }

    /// <summary>
    /// One waterfall step in value units. From and To are cumulative positions on the shared scale,
    /// ToneKey picks the brush, and the three flags pass to the row unchanged.
    /// </summary>
    private readonly record struct Step(
        string Label,
        decimal From,
        decimal To,
        string ToneKey,
        string Sign,
        bool IsTotal,
        bool IsGrandTotal,
        bool IsDimmed);
}
