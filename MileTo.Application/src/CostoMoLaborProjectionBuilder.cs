/*
 * Builds a labor-cost projection for an obra from direct and indirect MO rows. Build settles the
 * month count, then BuildDirecta and BuildIndirecta each turn their rows into lines that carry a
 * monthly total, a whole-obra total and a share of their own group. Build then sums those lines
 * into group totals and cross-group percentages. Null or empty row lists yield template lines
 * instead, with dotación 0 and zero totals. Nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    /// <summary>
    /// Projects RRHH rows into the fixed-column MO obra tables.
    /// If no rows exist yet, returns engineering-default template lines (dotación 0) so
    /// the tables stay visible for the suggested MO (dirección + administración).
    /// </summary>
    public static class CostoMoLaborProjectionBuilder
    {
        /// <summary>
        /// Used by BuildDirecta only when there are no direct rows; the salaries appear on the
        /// lines, but totals stay 0 because dotación is 0.
        /// </summary>
        public static IReadOnlyList<(string Cargo, decimal SueldoDefaultClp)> DefaultDirectaTemplate { get; } = new[]
        {
            ("Maestro eléctrico (M1/M2)", 750_000m),
            ("Ayudante eléctrico (AA/AB)", 650_000m),
        };

        /// <summary>
        /// Used by BuildIndirecta only when there are no indirect rows; these lines get
        /// FraccionObra 1 and zero totals.
        /// </summary>
        public static IReadOnlyList<(string Cargo, decimal SueldoDefaultClp)> DefaultIndirectaTemplate { get; } = new[]
        {
            ("Administrador de obra", 1_237_500m),
            ("Supervisor de obra", 1_466_667m),
            ("Capataz de obra", 916_667m),
            ("Oficina técnica", 779_167m),
            ("Encargado de bodega", 595_833m),
            ("Prevencionista de riesgos", 641_667m),
        };

        public static CostoMoLaborProjection Build(
            IReadOnlyList<MoDirectaRow> directa,
            IReadOnlyList<MoIndirectaRow> indirecta,
            int defaultMeses = 12)
        {
            // A zero or negative month count falls back to 12, so 0 and -3 both become 12.
            var months = defaultMeses > 0 ? defaultMeses : 12;

            IReadOnlyList<CostoMoLaborLine> directaLines = BuildDirecta(directa, months);
            IReadOnlyList<CostoMoLaborLine> indirectaLines = BuildIndirecta(indirecta, months);

            decimal totalDirecta = directaLines.Sum(r => r.TotalMensualClp);
            decimal totalIndirecta = indirectaLines.Sum(r => r.TotalMensualClp);
            decimal totalCosto = totalDirecta + totalIndirecta;

            decimal totalDirectaObra = directaLines.Sum(r => r.TotalObraClp);
            decimal totalIndirectaObra = indirectaLines.Sum(r => r.TotalObraClp);

            decimal grandObra = totalDirectaObra + totalIndirectaObra;
            // Percentages prefer whole-obra totals and fall back to monthly totals only when the
            // obra sum is 0. For example, directa obra 300 and indirecta obra 600 give 33.33 and
            // 66.67. With template lines all sums are 0, so both percentages are 0.
            decimal pctDir = grandObra > 0m
                ? (totalDirectaObra / grandObra) * 100m
                : (totalCosto > 0m ? (totalDirecta / totalCosto) * 100m : 0m);
            decimal pctInd = grandObra > 0m
                ? (totalIndirectaObra / grandObra) * 100m
                : (totalCosto > 0m ? (totalIndirecta / totalCosto) * 100m : 0m);

            // Only direct and total dotación are reported; the indirect count is their difference.
            var totals = new CostoMoLaborTotals(
                DirectaClp: totalDirecta,
                IndirectaClp: totalIndirecta,
                TotalClp: totalCosto,
                DirectaPct: pctDir,
                IndirectaPct: pctInd,
                DirectaDotacion: directaLines.Sum(r => r.Dotacion),
                TotalDotacion: directaLines.Sum(r => r.Dotacion) + indirectaLines.Sum(r => r.Dotacion),
                DirectaObraClp: totalDirectaObra,
                IndirectaObraClp: totalIndirectaObra,
                TotalObraClp: grandObra);

            return new CostoMoLaborProjection(directaLines, indirectaLines, totals);
        }

        private static IReadOnlyList<CostoMoLaborLine> BuildDirecta(IReadOnlyList<MoDirectaRow>? rows, int defaultMeses)
        {
            // A null list and an empty list both fall through to the default template.
            if (rows is { Count: > 0 })
            {
                var projected = rows
                    .Select(r =>
                    {
                        // Negative dotación and salary are clamped to 0 before any product is
                        // formed.
                        var dot = Math.Max(0, r.Dotacion);
                        var sueldo = Math.Max(0m, r.SueldoMensualClp);
                        var mensualFila = dot * sueldo;
                        var meses = defaultMeses;
                        decimal obraFila;
                        // When a per-month dotación array exists, the scalar Dotacion only feeds
                        // the monthly total. Meses counts the months with positive dotación, and
                        // obraFila sums each clamped month times the salary. For example, [2, 0,
                        // 3] at 100 gives meses 2 and obra 500. If no month is positive, meses
                        // becomes the array length and the obra total is 0.
                        if (r.DotacionMensual is { Count: > 0 } dotMat)
                        {
                            meses = dotMat.Count(d => d > 0);
                            if (meses == 0 && dotMat.Count > 0)
                            {
                                meses = dotMat.Count;
                            }

                            obraFila = dotMat.Sum(d => Math.Max(0, d) * sueldo);
                        }
                        else
                        {
                            // Without a month array, obra is monthly times months; for example, 2
                            // × 750,000 × 12 = 18,000,000.
                            obraFila = mensualFila * meses;
                        }

                        return (Row: r, Dot: dot, Sueldo: sueldo, TotalMensual: mensualFila, Meses: meses, TotalObra: obraFila);
                    })
                    .ToList();

                // The list is materialized first so that group totals exist before the second pass
                // computes each line's share.
                decimal totalObra = projected.Sum(x => x.TotalObra);
                decimal totalMensual = projected.Sum(x => x.TotalMensual);

                return projected.Select(x =>
                    {
                        // The share is relative to this group only and uses the same
                        // obra-then-monthly fallback as Build. Shares of a group sum to about 100,
                        // or are all 0 when every total is 0.
                        decimal pct = totalObra > 0m
                            ? (x.TotalObra / totalObra) * 100m
                            : (totalMensual > 0m ? (x.TotalMensual / totalMensual) * 100m : 0m);

                        return new CostoMoLaborLine(
                            x.Row.Cargo,
                            x.Dot,
                            x.Sueldo,
                            pct,
                            IsDirecta: true,
                            FraccionObra: 1m,
                            x.TotalMensual,
                            x.Meses,
                            x.TotalObra);
                    })
                    .ToList();
            }

            // The month count is still passed so template lines show the projection span.
            return DefaultDirectaTemplate.Select(t => new CostoMoLaborLine(
                    t.Cargo,
                    0,
                    t.SueldoDefaultClp,
                    0m,
                    IsDirecta: true,
                    FraccionObra: 1m,
                    0m,
                    defaultMeses,
                    0m))
                .ToList();
        }

        private static IReadOnlyList<CostoMoLaborLine> BuildIndirecta(IReadOnlyList<MoIndirectaRow>? rows, int defaultMeses)
        {
            if (rows is { Count: > 0 })
            {
                var projected = rows
                    .Select(r =>
                    {
                        var dot = Math.Max(0, r.Dotacion);
                        var sueldo = Math.Max(0m, r.SueldoMensualClp);
                        // The effective fraction is not clamped; it scales both the monthly total
                        // and each month in the array. For example, 1 × 1,000,000 × 0.5 gives
                        // 500,000 a month.
                        var fracc = r.FraccionEfectiva;
                        var mensualFila = dot * sueldo * fracc;
                        var meses = defaultMeses;
                        decimal obraFila;
                        if (r.DotacionMensual is { Count: > 0 } dotMat)
                        {
                            // Same month counting as the direct rows; each positive month
                            // contributes dotación × salary × fraction.
                            meses = dotMat.Count(d => d > 0);
                            if (meses == 0 && dotMat.Count > 0)
                            {
                                meses = dotMat.Count;
                            }

                            obraFila = dotMat.Sum(d => Math.Max(0, d) * sueldo * fracc);
                        }
                        else
                        {
                            obraFila = mensualFila * meses;
                        }

                        return (Row: r, Dot: dot, Sueldo: sueldo, Fracc: fracc, TotalMensual: mensualFila, Meses: meses, TotalObra: obraFila);
                    })
                    .ToList();

                decimal totalObra = projected.Sum(x => x.TotalObra);
                decimal totalMensual = projected.Sum(x => x.TotalMensual);

                return projected.Select(x =>
                    {
                        decimal pct = totalObra > 0m
                            ? (x.TotalObra / totalObra) * 100m
                            : (totalMensual > 0m ? (x.TotalMensual / totalMensual) * 100m : 0m);

                        return new CostoMoLaborLine(
                            x.Row.Cargo,
                            x.Dot,
                            x.Sueldo,
                            pct,
                            IsDirecta: false,
                            FraccionObra: x.Fracc,
                            x.TotalMensual,
                            x.Meses,
                            x.TotalObra);
                    })
                    .ToList();
            }

            // Template indirect lines assume a full fraction of 1 whatever the rows would have
            // carried.
            return DefaultIndirectaTemplate.Select(t => new CostoMoLaborLine(
                    t.Cargo,
                    0,
                    t.SueldoDefaultClp,
                    0m,
                    IsDirecta: false,
                    FraccionObra: 1m,
                    0m,
                    defaultMeses,
                    0m))
                .ToList();
        }
    }
}
