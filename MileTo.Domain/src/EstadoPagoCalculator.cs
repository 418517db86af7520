/*
 * Computes calendar-month steps and the money figures of a monthly progress-payment statement from
 * incremental progress percentages per item. BuildAcumulado sums the increments stored in
 * EstadoPagoMesRow records into a per-item cumulative percentage capped at 100. That map has the
 * shape that CalcularMes, ClampedCopy and BuildKpis take as their "before" or base map.
 * CalcularMes combines it with the current month's increments into per-item amounts and
 * quantities, then passes the money sums to CalcularTotales, which applies the config's advance,
 * retention and VAT percentages. A null config falls back to EstadoPagoConfig.Default().
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Summary figures built by BuildKpis: total contracted, count of paid months, configured month
/// count, accrued amount, remaining balance, accumulated retention and physical progress percent.
/// </summary>
public sealed record EstadoPagoKpis(
    decimal TotalContratado,
    int Pagados,
    int CantMeses,
    decimal Acumulado,
    decimal Saldo,
    decimal RetencionAcum,
    decimal AvanceFisicoPct);

public static class EstadoPagoCalculator
{
    /// <summary>
    /// January wraps to December of the previous year, so (Y, 1) gives (Y-1, 12); the month is not
    /// validated, and any mes of 1 or less takes that branch.
    /// </summary>
    public static (int Anio, int Mes) PreviousMonth(int anio, int mes)
        => mes > 1 ? (anio, mes - 1) : (anio - 1, 12);

    /// <summary>
    /// Any mes of 12 or more wraps to January of the next year.
    /// </summary>
    public static (int Anio, int Mes) NextMonth(int anio, int mes)
        => mes < 12 ? (anio, mes + 1) : (anio + 1, 1);

    /// <summary>
    /// Maps a zero-based period index onto a calendar month counted from cfg.Anio/MesInicio; e.g.
    /// MesInicio 4 and index 10 give absolute 3+10=13, so year Anio+1 and month 2.
    /// </summary>
    public static (int Anio, int Mes) GetMonthForPeriod(EstadoPagoConfig cfg, int periodoIndex)
    {
        cfg ??= EstadoPagoConfig.Default();
        // An out-of-range start month is clamped rather than rolling the year, and a negative
        // period index is treated as 0.
        var startMonth = Math.Clamp(cfg.MesInicio, 1, 12);
        var absolute = startMonth - 1 + Math.Max(0, periodoIndex);
        var anio = cfg.Anio + (absolute / 12);
        var mes = (absolute % 12) + 1;
        return (anio, mes);
    }

    /// <summary>
    /// Acumulado por partida = suma de avances de todos los mesInicio..mesInclusive del año.
    /// Se topa en 100 % por partida.
    /// </summary>
    public static Dictionary<string, decimal> BuildAcumulado(
        IEnumerable<EstadoPagoMesRow> meses,
        int anio,
        int mesInclusive,
        int? anioInicio = null)
    {
        // Months are encoded as anio*12+mes so that ranges compare correctly across year
        // boundaries.
        var limite = anio * 12 + mesInclusive;
        // With anioInicio the window opens at January of that year and closes at mesInclusive of
        // anio; without it only months of anio itself count.
        var minimo = anioInicio.HasValue ? anioInicio.Value * 12 + 1 : anio * 12 + 1;
        var acum = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // A null sequence counts as empty and null rows are skipped; because increments are
        // non-negative and capped, the final value per item is min(100, sum of increments).
        foreach (var m in (meses ?? Enumerable.Empty<EstadoPagoMesRow>()).Where(r => r != null).OrderBy(r => r.Anio * 12 + r.Mes))
        {
            if (anioInicio.HasValue)
            {
                var clave = m.Anio * 12 + m.Mes;
                if (clave < minimo || clave > limite) continue;
            }
            else if (m.Anio != anio || m.Mes > mesInclusive) continue;

            // Keys from all rows merge case-insensitively into acum, so "A" and "a" accumulate
            // together.
            foreach (var kv in m.AvancesPorItem)
            {
                var incremento = kv.Value;
                // Negative increments count as zero, so a cumulative percentage never decreases.
                if (incremento < 0M) incremento = 0M;
                acum.TryGetValue(kv.Key, out var prev);
                var next = prev + incremento;
                // Each step is capped, e.g. a previous 80 plus 30 stores 100.
                acum[kv.Key] = next > 100M ? 100M : next;
            }
        }
        return acum;
    }

    /// <summary>
    /// Calcula el detalle mensual. Para cada partida:
    ///   pct_acum = min(100, pct_acum_antes + avance_mes)
    ///   importe  = monto × avance_mes / 100
    /// </summary>
    public static EstadoPagoMesDetalle CalcularMes(
        IReadOnlyList<EstadoPagoPartidaInput> partidas,
        IReadOnlyDictionary<string, decimal> acumAntes,
        IReadOnlyDictionary<string, decimal> avancesMes,
        EstadoPagoConfig config)
    {
        partidas ??= Array.Empty<EstadoPagoPartidaInput>();
        config ??= EstadoPagoConfig.Default();

        var rows = new List<EstadoPagoPartidaCalc>(partidas.Count);
        decimal trabajoMes = 0M;
        decimal acumAntesMonto = 0M;
        decimal acumMonto = 0M;
        decimal totalPresupuesto = 0M;

        foreach (var p in partidas)
        {
            // Missing ids read as 0; the month's advance is limited to what remains, e.g. antes 70
            // with a requested 50 gives avance 30 and acum 100.
            var antes = Clamped(acumAntes, p.Id, 0M, 100M);
            var avance = Clamped(avancesMes, p.Id, 0M, 100M - antes);
            var acum = antes + avance;

            // Money for the month is the share of the item's amount, e.g. Monto 1000 at avance 30
            // gives 300.
            var importeMes = p.Monto * avance / 100M;
            trabajoMes += importeMes;
            acumAntesMonto += p.Monto * antes / 100M;
            acumMonto += p.Monto * acum / 100M;
            totalPresupuesto += p.Monto;

            var cantMes = p.Cantidad * avance / 100M;
            var cantAcum = p.Cantidad * acum / 100M;
            // Pending quantity and pending budget are floored at zero.
            var cantPend = Math.Max(0M, p.Cantidad - cantAcum);
            var pendPres = Math.Max(0M, p.Monto - (p.Monto * acum / 100M));
            // A non-positive unit price falls back to Monto/Cantidad, or to 0 when the quantity is
            // not positive.
            var precioUnit = p.PrecioUnitario > 0M
                ? p.PrecioUnitario
                : (p.Cantidad > 0M ? p.Monto / p.Cantidad : 0M);

            rows.Add(new EstadoPagoPartidaCalc(
                p.Id, p.Item, p.Descripcion, p.Monto, antes, avance,
                importeMes, acum, p.Unidad, p.Cantidad, precioUnit,
                cantMes, cantAcum, cantPend, pendPres));
        }

        return new EstadoPagoMesDetalle(
            rows,
            CalcularTotales(totalPresupuesto, trabajoMes, acumAntesMonto, acumMonto, config));
    }

    public static EstadoPagoMesCalc CalcularTotales(
        decimal total,
        decimal trabajoMes,
        decimal acumAntes,
        decimal acum,
        EstadoPagoConfig config)
    {
        config ??= EstadoPagoConfig.Default();

        // The advance is recovered in proportion to accumulated work; e.g. at 10 %, acumAntes 2000
        // and acum 5000 give anticipoAntes 200, anticipoAcum 500 and a recovery this month of 300.
        var anticipoMonto = total * config.AnticipoPct / 100M;
        var anticipoAcum = acum * config.AnticipoPct / 100M;
        var anticipoAntes = acumAntes * config.AnticipoPct / 100M;
        var descAnticipoMes = anticipoAcum - anticipoAntes;
        // Retention for the month applies to this month's work only, and accumulated retention
        // applies to the whole accrued amount.
        var retmes = trabajoMes * config.RetencionPct / 100M;
        var retAcum = acum * config.RetencionPct / 100M;
        // Continuing the example with trabajoMes 3000 and 5 % retention (150), net is
        // 3000-300-150=2550; the floor at zero keeps VAT from going negative, and at 19 % VAT is
        // 484.5 for a total of 3034.5.
        var base_ = trabajoMes - descAnticipoMes - retmes;
        if (base_ < 0M) base_ = 0M;
        var iva = base_ * config.IvaPct / 100M;

        // PctAcum falls back to 0 when total is not positive, avoiding a division by zero.
        return new EstadoPagoMesCalc(
            TrabajoMes: trabajoMes,
            AcumAntes: acumAntes,
            Acum: acum,
            PctAcum: total > 0M ? (acum / total * 100M) : 0M,
            RecuperoMes: descAnticipoMes,
            AnticipoTotal: anticipoMonto,
            AnticipoSaldo: anticipoMonto - anticipoAcum,
            RetencionMes: retmes,
            RetencionAcum: retAcum,
            Neto: base_,
            Iva: iva,
            Total: base_ + iva);
    }

    public static EstadoPagoKpis BuildKpis(
        IReadOnlyList<EstadoPagoPartidaInput> partidas,
        IReadOnlyDictionary<string, decimal> acumBase,
        IReadOnlyCollection<EstadoPagoMesRow> meses,
        EstadoPagoConfig config)
    {
        partidas ??= Array.Empty<EstadoPagoPartidaInput>();
        config ??= EstadoPagoConfig.Default();
        acumBase ??= new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        decimal totalPres = 0M;
        decimal acumMonto = 0M;
        foreach (var p in partidas)
        {
            // Base percentages are clamped to 0..100 per item; items missing from the map count as
            // 0, and map keys with no matching item are ignored.
            var pct = Clamped(acumBase, p.Id, 0M, 100M);
            totalPres += p.Monto;
            acumMonto += p.Monto * pct / 100M;
        }

        // Paid months are rows of config.Anio whose Estado equals "pago" exactly,
        // case-sensitively; a null collection gives 0, and CantMeses is copied from config rather
        // than counted from rows.
        var pagados = meses?.Count(m => m != null && m.Anio == config.Anio && m.Estado == "pago") ?? 0;
        return new EstadoPagoKpis(
            TotalContratado: totalPres,
            Pagados: pagados,
            CantMeses: config.CantMeses,
            Acumulado: acumMonto,
            Saldo: totalPres - acumMonto,
            RetencionAcum: acumMonto * config.RetencionPct / 100M,
            AvanceFisicoPct: totalPres > 0M ? (acumMonto / totalPres * 100M) : 0M);
    }

    /// <summary>Copia los avances de un mes origen, clampados por partida al saldo disponible (100 - acumAntes).</summary>
    public static Dictionary<string, decimal> ClampedCopy(
        EstadoPagoMesRow origen,
        IReadOnlyDictionary<string, decimal> acumAntes)
    {
        var dst = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // A null source gives an empty map.
        if (origen == null) return dst;

        foreach (var kv in origen.AvancesPorItem)
        {
            var v = kv.Value;
            if (v < 0M) v = 0M;
            // An item missing from acumAntes has antes 0, so up to 100 may be copied.
            acumAntes.TryGetValue(kv.Key, out var antes);
            var saldo = 100M - antes;
            // With antes above 100 the available balance is zero; e.g. antes 85 and a source value
            // of 20 copy 15.
            if (saldo < 0M) saldo = 0M;
            if (v > saldo) v = saldo;
            dst[kv.Key] = v;
        }
        return dst;
    }

    private static decimal Clamped(IReadOnlyDictionary<string, decimal> map, string? key, decimal min, decimal max)
    {
        // If max falls below min it is raised to min, so the result is then always min.
        if (max < min) max = min;
        // A null map, a null or empty key, or an absent key all yield min; present values are
        // clamped into [min, max].
        if (map == null || string.IsNullOrEmpty(key)) return min;
        if (!map.TryGetValue(key, out var v)) return min;
        if (v < min) return min;
        if (v > max) return max;
        return v;
    }
}
