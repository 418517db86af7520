/*
 * Assembles the payment-statement export request for one month. It computes that month's rows from
 * all partidas and the progress accumulated before it, regroups the rows into their sections, and
 * builds a schedule covering every configured period. Each schedule period shows a total where a
 * month record exists. All the arithmetic goes through EstadoPagoCalculator.
 */
namespace MileTo;

/// <summary>Construye el DTO para <see cref="IEstadoPagoExporter"/>.</summary>
public static class EstadoPagoExportBuilder
{
    public static EstadoPagoExportRequest? Build(
        string projectTitle,
        EstadoPagoConfig config,
        EstadoPagoMesRow row,
        IReadOnlyList<EstadoPagoExportSeccionInput> secciones,
        IEnumerable<EstadoPagoMesRow> meses,
        string exportadoPor,
        DateTime exportadoAt,
        string monedaPresupuesto = "CLP",
        decimal valorUfClp = 0m)
    {
        // Only a missing month row aborts the export. A null config falls back to defaults, and
        // null sections or month history become empty collections.
        if (row == null) return null;
        config ??= EstadoPagoConfig.Default();
        secciones ??= Array.Empty<EstadoPagoExportSeccionInput>();
        meses ??= Array.Empty<EstadoPagoMesRow>();

        var allPartidas = secciones.SelectMany(s => s.Partidas).ToList();
        // Progress is accumulated up to the month before this one, so the calculation adds only
        // this month's advance on top of it.
        var (prevAnio, prevMes) = EstadoPagoCalculator.PreviousMonth(row.Anio, row.Mes);
        var anterior = EstadoPagoCalculator.BuildAcumulado(meses, prevAnio, prevMes, config.Anio);
        var calc = EstadoPagoCalculator.CalcularMes(allPartidas, anterior, row.AvancesPorItem, config);

        var exportMes = new EstadoPagoExportMes(
            row.Anio,
            row.Mes,
            EstadoPagoExportText.MesNombre(row.Mes),
            row.Folio,
            row.FechaEmision,
            row.Estado,
            EstadoPagoExportText.EstadoLabel(row.Estado),
            row.AprobadoPor,
            BuildSecciones(secciones, calc.Filas),
            calc.Totales);

        var cronograma = BuildCronograma(config, meses, allPartidas);

        // A blank title becomes a fixed placeholder and a null exporter name becomes an empty
        // string. The currency and UF value pass through as given.
        return new EstadoPagoExportRequest(
            string.IsNullOrWhiteSpace(projectTitle) ? "Proyecto sin nombre" : projectTitle,
            config,
            exportMes,
            cronograma,
            exportadoPor ?? "",
            exportadoAt,
            monedaPresupuesto,
            valorUfClp);
    }

    private static IReadOnlyList<EstadoPagoExportSeccion> BuildSecciones(
        IReadOnlyList<EstadoPagoExportSeccionInput> secciones,
        IReadOnlyList<EstadoPagoPartidaCalc> filas)
    {
        // Calculated rows are indexed by item id, ignoring case. If two rows share an id, only the
        // first is kept.
        var byId = filas
            .GroupBy(f => f.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var result = new List<EstadoPagoExportSeccion>(secciones.Count);
        foreach (var sec in secciones)
        {
            var rows = new List<EstadoPagoExportFila>(sec.Partidas.Count);
            foreach (var p in sec.Partidas)
            {
                // Partidas without a calculated row are dropped, and a section left with no rows
                // is omitted entirely.
                if (!byId.TryGetValue(p.Id, out var calc)) continue;
                rows.Add(new EstadoPagoExportFila(
                    calc.Item,
                    calc.Descripcion,
                    calc.Monto,
                    calc.AvanceAnterior,
                    calc.AvanceMes,
                    calc.MontoMes,
                    calc.AcumPct,
                    calc.Unidad,
                    calc.Cantidad,
                    calc.PrecioUnitario,
                    calc.CantidadMes,
                    calc.CantidadAcum,
                    calc.SaldoCantidad,
                    calc.SaldoMonto));
            }
            if (rows.Count > 0)
                result.Add(new EstadoPagoExportSeccion(sec.Capitulo, rows));
        }
        return result;
    }

    private static IReadOnlyList<EstadoPagoExportCronogramaMes> BuildCronograma(
        EstadoPagoConfig config,
        IEnumerable<EstadoPagoMesRow> meses,
        List<EstadoPagoPartidaInput> partidas)
    {
        // Duplicate records for the same year and month collapse to the last one in the sequence.
        var porMes = (meses ?? Enumerable.Empty<EstadoPagoMesRow>())
            .Where(r => r != null)
            .GroupBy(r => (r.Anio, r.Mes))
            .ToDictionary(g => g.Key, g => g.Last());

        // At least one period is produced even when CantMeses is zero or negative.
        var count = Math.Max(1, config.CantMeses);
        var rows = new List<EstadoPagoExportCronogramaMes>(count);

        for (var i = 0; i < count; i++)
        {
            var (anio, mes) = EstadoPagoCalculator.GetMonthForPeriod(config, i);
            // The year is appended when the schedule may cross a year boundary. With MesInicio 1
            // and CantMeses 12, labels show only the month name, but with MesInicio 3 they also
            // carry the year.
            var nombre = config.CantMeses > 12 || config.MesInicio > 1
                ? $"{EstadoPagoExportText.MesNombre(mes)} {anio}"
                : EstadoPagoExportText.MesNombre(mes);

            // A period with no stored month still gets a row, with a blank folio and state and a
            // null total.
            if (!porMes.TryGetValue((anio, mes), out var row))
            {
                rows.Add(new EstadoPagoExportCronogramaMes(
                    mes,
                    nombre,
                    "",
                    "",
                    EstadoPagoExportText.EstadoLabel(null),
                    null,
                    anio));
                continue;
            }

            var (prevAnio, prevMes) = EstadoPagoCalculator.PreviousMonth(row.Anio, row.Mes);
            // Each recorded month is recalculated on its own from the full history, so its total
            // matches what exporting that month directly would compute.
            var anterior = EstadoPagoCalculator.BuildAcumulado(meses ?? Enumerable.Empty<EstadoPagoMesRow>(), prevAnio, prevMes, config.Anio);
            var calc = EstadoPagoCalculator.CalcularMes(partidas, anterior, row.AvancesPorItem, config);

            rows.Add(new EstadoPagoExportCronogramaMes(
                mes,
                nombre,
                row.Folio,
                row.Estado,
                EstadoPagoExportText.EstadoLabel(row.Estado),
                calc.Totales.Total,
                row.Anio));
        }

        return rows;
    }
}
