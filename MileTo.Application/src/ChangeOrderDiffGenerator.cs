/*
 * Builds a draft change order from a budget version comparison. It skips unchanged rows and
 * numbers the order after those already issued. The cost delta is priced with overhead and profit
 * percentages. Each changed row becomes a line, and one history entry records the creation.
 */
namespace MileTo;

public static class ChangeOrderDiffGenerator
{
    public static string GenerateNextNumber(IEnumerable<ChangeOrderRow> existingOrders)
    {
        var maximo = 0;
        if (existingOrders is not null)
            foreach (var orden in existingOrders)
            {
                // Only numbers with the "OC-" prefix count, and the digits after it are parsed;
                // entries that are null, carry another prefix or fail to parse are ignored.
                if (orden.Numero is null || !orden.Numero.StartsWith("OC-"))
                    continue;
                if (int.TryParse(orden.Numero.AsSpan(3), out var valor) && valor > maximo)
                    maximo = valor;
            }

        // The highest suffix plus one, zero-padded to three digits: "OC-007" and "OC-012" give
        // "OC-013", and no valid entries give "OC-001".
        return $"OC-{maximo + 1:D3}";
    }

    public static ChangeOrderRow? CreateFromDiff(
        BudgetVersionComparisonSummary? summary,
        IEnumerable<ChangeOrderRow> existingOrders,
        decimal gastosGeneralesPct,
        decimal utilidadPct,
        string usuarioNombre)
    {
        // A null result means there is nothing to order, either no summary or no changed rows, so
        // callers must handle null.
        if (summary is null)
            return null;

        var transversales = summary.Rows
            .Where(r => r.DiffKind != RevisionDiffKind.SinCambio)
            .ToList();
        if (transversales.Count == 0)
            return null;

        var numero = GenerateNextNumber(existingOrders);
        var titulo = $"Ajuste contractual {summary.BaselineLabel} vs {summary.CurrentLabel}";
        var deltaCosto = summary.DeltaUf;
        // Each amount is rounded to four decimals, e.g. a delta of 100 UF at 15% overhead and 10%
        // profit gives 15, 10 and a sale delta of 125.
        var deltaGG = Math.Round(deltaCosto * (gastosGeneralesPct / 100m), 4);
        var deltaUtilidad = Math.Round(deltaCosto * (utilidadPct / 100m), 4);
        // The sale delta is computed from the raw percentages, not by adding the rounded overhead
        // and profit, so the parts may differ from it in the last decimal.
        var deltaVenta = Math.Round(deltaCosto * (1m + (gastosGeneralesPct + utilidadPct) / 100m), 4);
        var nombre = string.IsNullOrWhiteSpace(usuarioNombre) ? "Estimador" : usuarioNombre.Trim();

        var orden = new ChangeOrderRow
        {
            Numero = numero,
            Titulo = titulo,
            Estado = "Borrador",
            FechaCreacion = AppClock.Now,
            FechaModificacion = AppClock.Now,
            CreadoPor = nombre,
            PresupuestoBaseEstado = summary.BaselineLabel,
            PresupuestoBaseFecha = AppClock.Now,
            CostoBaseUf = summary.BaselineUf,
            GastosGeneralesPct = gastosGeneralesPct,
            UtilidadPct = utilidadPct,
            DeltaCostoUf = deltaCosto,
            DeltaGastosGeneralesUf = deltaGG,
            DeltaUtilidadUf = deltaUtilidad,
            DeltaVentaUf = deltaVenta,
            Nota = $"Generada automáticamente desde el comparador de versiones ({summary.BaselineLabel} vs {summary.CurrentLabel}). Variación neta directa: {summary.DeltaUf:+0.###;-0.###;0} UF ($ {summary.DeltaClp:+0,0;-0,0;0} CLP)."
        };

        foreach (var diff in transversales)
        {
            // Every kind other than Adicional or Deductivo that got past the filter is recorded as
            // a modification; the line note falls back to this label when the row has no change
            // detail.
            var tipoCambio = diff.DiffKind switch
            {
                RevisionDiffKind.Adicional => "Adicional",
                RevisionDiffKind.Deductivo => "Deductivo",
                _ => "Modificación",
            };
            orden.Lineas.Add(new ChangeOrderLineRow
            {
                ItemId = diff.ItemId,
                Item = diff.Item,
                DescripcionPartida = diff.Descripcion,
                TipoCambio = tipoCambio,
                CantidadBase = diff.CantidadBase,
                CantidadNueva = diff.CantidadActual,
                CostoBaseUf = diff.BaselineUf,
                CostoNuevoUf = diff.CurrentUf,
                DeltaCostoUf = diff.DeltaUf,
                Nota = string.IsNullOrWhiteSpace(diff.DetalleCambio) ? tipoCambio : diff.DetalleCambio
            });
        }

        // An empty previous state marks this entry as the order's creation.
        orden.Historial.Add(new ChangeOrderHistoryRow
        {
            EstadoAnterior = "",
            EstadoNuevo = "Borrador",
            Fecha = AppClock.Now,
            Usuario = nombre,
            Nota = $"Creación automática desde Comparador de Versiones ({transversales.Count} partida(s) con variaciones)"
        });

        return orden;
    }
}
