/*
 * Builds a technical Excel workbook with ClosedXML from a project's boards ("tableros") and their
 * circuits. Export takes the board list and configuration from the context data, aggregates
 * materials through CubicacionSCEngine.Aggregate, and builds a case-insensitive price catalog from
 * the context's materials. It then adds six sheets in a fixed order, finalizes every sheet and
 * saves the file. The sheet builders share only the workbook, and each keeps its own row cursor.
 * ExportCuadroCargasSec writes a workbook holding only the load-schedule sheet, and the injected
 * currency service is used only for the price columns of the materials sheet.
 */
using ClosedXML.Excel;
using System.Drawing;
using System.Globalization;

namespace MileTo.Infrastructure;

/// <summary>
/// Implements the C.SEC report exporter. Both public methods check their arguments, build a fresh
/// workbook and save it to the given path.
/// </summary>
public sealed class CubicacionSCTechnicalReportExcelExporter : ICubicacionSCReportExcelExporter
{
    /// <summary>
    /// Only ConvertUfToCurrency reads this field, which is why BuildMaterialsSheet is an instance
    /// method.
    /// </summary>
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// The parameterless constructor chains to the injecting one with a new
    /// CurrencyConversionService.
    /// </summary>
    public CubicacionSCTechnicalReportExcelExporter() : this(new CurrencyConversionService())
    {
    }

    public CubicacionSCTechnicalReportExcelExporter(ICurrencyConversionService currencyConversion)
    {
        // A null service is rejected here, so ConvertUfToCurrency never has to check for it later.
        this.currencyConversion = currencyConversion ?? throw new ArgumentNullException(nameof(currencyConversion));
    }

    public void Export(ExportProjectContext context, string path)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Whitespace-only paths are rejected like null or empty ones, before any folder work or
        // workbook building.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Ruta de exportación requerida.", nameof(path));
        }

        // Runs before the workbook is built, so a folder problem shows up before any sheet work is
        // done.
        ExportPaths.EnsureFolderOf(path);

        // The using declaration disposes the workbook after SaveAs, and also when any builder
        // throws.
        using var wb = new XLWorkbook();
        // Workbook-level default style; later sheets start from this font unless a builder
        // overrides it, as the title and KPI cells do.
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        // A null board list becomes an empty list, so every sheet is still created with
        // header-only tables and zero KPI totals.
        var tableros = context.Data.CubicacionSC ?? new List<CuadroCargaSCRow>();
        var config = context.Data.CubicacionScConfig ?? CubicacionScConfig.Default();
        // The aggregated materials are keyed by material name. The summary sheet uses the
        // dictionary's Count, and the materials sheet uses its keys to look up prices in the
        // catalog.
        var materials = CubicacionSCEngine.Aggregate(tableros, config);
        // Descriptions that are blank are skipped, and the rest are trimmed and grouped ignoring
        // case, keeping the first row of each group. For example "Caja X" and " caja x " become
        // one entry. Lookups use the engine key exactly as given, so they ignore case but not
        // extra spaces.
        var catalog = context.Materiales
            .Where(m => !string.IsNullOrWhiteSpace(m.Descripcion))
            .GroupBy(m => m.Descripcion.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // The call order fixes the tab order 00 through 05 in the saved file.
        BuildSummarySheet(wb, context, tableros, materials);
        BuildBoardSheet(wb, tableros);
        BuildCircuitSheet(wb, tableros);
        BuildMaterialsSheet(wb, context, materials, catalog);
        BuildConfigSheet(wb, config);
        BuildCuadroCargasSecSheet(wb, context, tableros);

        // Finalization runs only after all sheets are fully written.
        foreach (var ws in wb.Worksheets)
        {
            ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);
        }

        wb.SaveAs(path);
    }

    /// <summary>
    /// Lays out project info in rows 3–8 of column 1 area, eight KPI cards in columns 4–11 across
    /// rows 3–7, and the per-board table from row 11.
    /// </summary>
    private static void BuildSummarySheet(XLWorkbook wb, ExportProjectContext ctx, IReadOnlyList<CuadroCargaSCRow> tableros, IReadOnlyDictionary<string, CubicacionSCEngine.MaterialSC> materials)
    {
        var ws = wb.Worksheets.Add("00_RESUMEN");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "REPORTE TÉCNICO C.SEC", 10);
        ws.TabColor = XLColor.FromColor(ClosedXmlExportStyler.Navy);

        // Starts below the title; each post-increment moves to the next row, so the six pairs land
        // on rows 3 to 8.
        var r = 3;
        ClosedXmlExportStyler.WriteInfoPair(ws, r++, "Proyecto", ctx.ProjectTitle);
        ClosedXmlExportStyler.WriteInfoPair(ws, r++, "Cliente", ctx.ClientName);
        ClosedXmlExportStyler.WriteInfoPair(ws, r++, "Ubicación", ctx.Location);
        ClosedXmlExportStyler.WriteInfoPair(ws, r++, "Fecha exportación", ctx.ExportedAt.ToString("dd/MM/yyyy HH:mm"));
        ClosedXmlExportStyler.WriteInfoPair(ws, r++, "Versión", ctx.VersionSummary);
        ClosedXmlExportStyler.WriteInfoPair(ws, r++, "Moneda", ctx.CurrencyLabel);

        // Project-wide totals over every circuit of every board. The loop below repeats the same
        // sums per board.
        var totalCircuitos = tableros.Sum(t => t.Circuitos.Count);
        var totalActivos = tableros.Sum(t => t.Circuitos.Count(c => c.EsActivo));
        var totalReservas = tableros.Sum(t => t.Circuitos.Count(c => c.EsReservaEquipada));
        var totalCajas = tableros.Sum(t => t.Circuitos.Sum(c => c.TotalCajas));
        var totalDistancia = tableros.Sum(t => t.Circuitos.Sum(c => c.DistanciaTablero));
        var totalLargo = tableros.Sum(t => t.Circuitos.Sum(c => c.LargoTotal));

        // Each card covers two rows by two columns. Starting columns 4, 6, 8 and 10 place four
        // cards side by side, and the second band at row 6 leaves row 5 empty. Invariant culture
        // keeps the separators fixed, so 1234.5 metres shows as "1,234.50 m" on any machine.
        WriteKpiCard(ws, 3, 4, "Tableros", tableros.Count.ToString("N0", CultureInfo.InvariantCulture));
        WriteKpiCard(ws, 3, 6, "Circuitos", totalCircuitos.ToString("N0", CultureInfo.InvariantCulture));
        WriteKpiCard(ws, 3, 8, "Activos", totalActivos.ToString("N0", CultureInfo.InvariantCulture));
        WriteKpiCard(ws, 3, 10, "Reservas", totalReservas.ToString("N0", CultureInfo.InvariantCulture));
        WriteKpiCard(ws, 6, 4, "Distancia m", totalDistancia.ToString("N2", CultureInfo.InvariantCulture) + " m");
        WriteKpiCard(ws, 6, 6, "Largo m", totalLargo.ToString("N2", CultureInfo.InvariantCulture) + " m");
        WriteKpiCard(ws, 6, 8, "Cajas", totalCajas.ToString("N0", CultureInfo.InvariantCulture));
        WriteKpiCard(ws, 6, 10, "Materiales", materials.Count.ToString("N0", CultureInfo.InvariantCulture));

        // Row 11 leaves a gap after the second KPI band, which ends at row 7.
        var row = 11;
        ws.Cell(row, 1).Value = "RESUMEN DE TABLEROS Y CIRCUITOS";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 11;
        row++;

        // The last argument starts the header at column 1.
        ClosedXmlExportStyler.SetHeaderRow(ws, row, new[]
        {
                    "Tablero",
                    "Descripción",
                    "Proyectados",
                    "Circuitos",
                    "Activos",
                    "Reservas",
                    "Distancia m",
                    "Largo m",
                    "Cajas",
                    "Estado"
                }, 1);

        // Kept so the table range, number formats and frozen pane all refer to the header row even
        // after row moves on.
        var tableHeaderRow = row;
        row++;
        // Boards are sorted by name ignoring case, the same order used on every other sheet.
        foreach (var t in tableros.OrderBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase))
        {
            var circuits = t.Circuitos.Count;
            var active = t.Circuitos.Count(c => c.EsActivo);
            var reserve = t.Circuitos.Count(c => c.EsReservaEquipada);
            var distance = t.Circuitos.Sum(c => c.DistanciaTablero);
            var totalLength = t.Circuitos.Sum(c => c.LargoTotal);
            var cajas = t.Circuitos.Sum(c => c.TotalCajas);
            ws.Cell(row, 1).Value = t.Nombre;
            ws.Cell(row, 2).Value = t.Descripcion;
            ws.Cell(row, 3).SetValue(t.CircuitosProyectados);
            ws.Cell(row, 4).SetValue(circuits);
            ws.Cell(row, 5).SetValue(active);
            ws.Cell(row, 6).SetValue(reserve);
            ws.Cell(row, 7).SetValue(ClosedXmlExportStyler.ToDouble(distance));
            ws.Cell(row, 8).SetValue(ClosedXmlExportStyler.ToDouble(totalLength));
            ws.Cell(row, 9).SetValue(cajas);
            // A board with no circuits reads "Sin circuitos". One that has circuits but none
            // active reads "Solo reservas", even when none are reserves either. For example, 3
            // circuits with 0 active gives "Solo reservas", and 3 with 1 active gives "OK".
            ws.Cell(row, 10).Value = circuits == 0 ? "Sin circuitos" : active == 0 ? "Solo reservas" : "OK";
            row++;
        }
        // With no boards, row - 1 equals the header row, so the table covers only the header.
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, tableHeaderRow, 1, row - 1, 10, "tbl_resumen_tableros");
        // Number formats are applied only when at least one data row was written below the header.
        if (row > tableHeaderRow + 1)
        {
            // Columns 3–6 hold counts, 7–8 hold metres with two decimals, and 9 holds box counts.
            ws.Range(tableHeaderRow + 1, 3, row - 1, 6).Style.NumberFormat.Format = "#,##0";
            ws.Range(tableHeaderRow + 1, 7, row - 1, 8).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(tableHeaderRow + 1, 9, row - 1, 9).Style.NumberFormat.Format = "#,##0";
        }
        // Freezes every row down to the table header, including the info block and KPI cards above
        // it.
        ws.SheetView.FreezeRows(tableHeaderRow);
    }

    /// <summary>
    /// Writes one row per circuit and repeats the board name and description on each row. A board
    /// without circuits gets a single row with "Sin circuitos" in the Estado column and the other
    /// columns left blank.
    /// </summary>
    private static void BuildBoardSheet(XLWorkbook wb, IReadOnlyList<CuadroCargaSCRow> tableros)
    {
        var ws = wb.Worksheets.Add("01_TABLEROS");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "01 · TABLEROS Y CUADROS DE CARGA C.SEC", 12);
        ws.TabColor = XLColor.FromColor(ClosedXmlExportStyler.Blue);

        // The header sits at row 4, below the sheet title, and data starts at row 5.
        var headerRow = 4;
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, new[]
        {
                    "Tablero", "Descripción", "Circuito", "Tipo", "Estado",
                    "Sistema", "Num. cond.", "Merma %", "Distancia m", "Largo circuito m", "Cajas", "Artefactos"
                });
        var rowValue = 5;
        foreach (var t in tableros.OrderBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase))
        {
            if (t.Circuitos.Count == 0)
            {
                ws.Cell(rowValue, 1).Value = t.Nombre;
                ws.Cell(rowValue, 2).Value = t.Descripcion;
                ws.Cell(rowValue, 5).Value = "Sin circuitos";
                rowValue++;
                continue;
            }

            // Circuits are listed by Numero inside each board.
            foreach (var c in t.Circuitos.OrderBy(x => x.Numero))
            {
                ws.Cell(rowValue, 1).Value = t.Nombre;
                ws.Cell(rowValue, 2).Value = t.Descripcion;
                ws.Cell(rowValue, 3).SetValue(c.Numero);
                ws.Cell(rowValue, 4).Value = c.Tipo;
                ws.Cell(rowValue, 5).Value = c.Estado;
                ws.Cell(rowValue, 6).Value = c.Sistema;
                ws.Cell(rowValue, 7).SetValue(ClosedXmlExportStyler.ToDouble(c.NumConductores));
                ws.Cell(rowValue, 8).SetValue(ClosedXmlExportStyler.ToDouble(c.MermaPct));
                ws.Cell(rowValue, 9).SetValue(ClosedXmlExportStyler.ToDouble(c.DistanciaTablero));
                ws.Cell(rowValue, 10).SetValue(ClosedXmlExportStyler.ToDouble(c.LargoTotal));
                ws.Cell(rowValue, 11).SetValue(c.TotalCajas);
                // Each artefact is shown as "name xquantity" with at most two decimals, so 2.50
                // prints as "x2.5" and 3 as "x3". The interpolation uses the current culture's
                // decimal separator.
                ws.Cell(rowValue, 12).Value = c.Artefactos.Count == 0 ? "-" : string.Join(", ", c.Artefactos.Select(a => $"{a.Nombre} x{a.Cantidad:0.##}"));
                rowValue++;
            }
        }
        // The last data row is rowValue - 1, because rowValue always points one past the last row
        // written.
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, 1, rowValue - 1, 12, "tbl_tableros_detalle");
        if (rowValue > headerRow + 1)
        {
            ws.Range(headerRow + 1, 3, rowValue - 1, 3).Style.NumberFormat.Format = "#,##0";
            // Conductor count and loss percentage use one decimal; distance and length use two.
            ws.Range(headerRow + 1, 7, rowValue - 1, 8).Style.NumberFormat.Format = "#,##0.0";
            ws.Range(headerRow + 1, 9, rowValue - 1, 10).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(headerRow + 1, 11, rowValue - 1, 11).Style.NumberFormat.Format = "#,##0";
        }
        ws.SheetView.FreezeRows(headerRow);
    }

    /// <summary>
    /// Gives one row per circuit with conduit, conductor sections and partial lengths. Unlike sheet
    /// 01, boards without circuits add no row here.
    /// </summary>
    private void BuildCircuitSheet(XLWorkbook wb, IReadOnlyList<CuadroCargaSCRow> tableros)
    {
        var ws = wb.Worksheets.Add("02_CIRCUITOS");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "02 · DETALLE DE CIRCUITOS C.SEC", 19);
        ws.TabColor = XLColor.FromColor(ClosedXmlExportStyler.Blue);

        var headerRow = 4;
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, new[]
        {
                    "Tablero", "Circuito", "Tipo", "Estado", "Descripción",
                    "Dist. tablero m", "Largo circuito m", "Tipo tubería", "Sección tubería",
                    "Cond. deriv.", "Sección deriv.", "Cond. distrib.", "Sección distrib.",
                    "Num. cond.", "Largo deriv. m", "Largo distrib. m", "Largo tubería m",
                    "Cajas", "Artefactos"
                });

        // rowValue advances only inside the circuit loop.
        var rowValue = 5;
        foreach (var t in tableros.OrderBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var c in t.Circuitos.OrderBy(x => x.Numero))
            {
                ws.Cell(rowValue, 1).Value = t.Nombre;
                ws.Cell(rowValue, 2).SetValue(c.Numero);
                ws.Cell(rowValue, 3).Value = c.Tipo;
                ws.Cell(rowValue, 4).Value = c.Estado;
                ws.Cell(rowValue, 5).Value = c.Descripcion;
                ws.Cell(rowValue, 6).SetValue(ClosedXmlExportStyler.ToDouble(c.DistanciaTablero));
                ws.Cell(rowValue, 7).SetValue(ClosedXmlExportStyler.ToDouble(c.LargoTotal));
                ws.Cell(rowValue, 8).Value = c.TipoTuberia;
                ws.Cell(rowValue, 9).Value = c.SeccionTuberia;
                ws.Cell(rowValue, 10).Value = c.ConductorDerivacion;
                ws.Cell(rowValue, 11).Value = c.SeccionDerivacion;
                ws.Cell(rowValue, 12).Value = c.ConductorDistribucion;
                ws.Cell(rowValue, 13).Value = c.SeccionDistribucion;
                ws.Cell(rowValue, 14).SetValue(ClosedXmlExportStyler.ToDouble(c.NumConductores));
                ws.Cell(rowValue, 15).SetValue(ClosedXmlExportStyler.ToDouble(c.LargoDerivacion));
                ws.Cell(rowValue, 16).SetValue(ClosedXmlExportStyler.ToDouble(c.LargoDistribucion));
                ws.Cell(rowValue, 17).SetValue(ClosedXmlExportStyler.ToDouble(c.LargoTuberia));
                ws.Cell(rowValue, 18).SetValue(c.TotalCajas);
                // Only the artefact names are listed here; their quantities appear on sheet 01.
                ws.Cell(rowValue, 19).Value = c.Artefactos.Count == 0 ? "-" : string.Join(", ", c.Artefactos.Select(a => a.Nombre));
                rowValue++;
            }
        }
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, 1, rowValue - 1, 19, "tbl_circuitos_detalle");
        if (rowValue > headerRow + 1)
        {
            // Column 2 is the circuit number, 6–7 and 14–17 are lengths or counts with two
            // decimals, and 18 is boxes.
            ws.Range(headerRow + 1, 2, rowValue - 1, 2).Style.NumberFormat.Format = "#,##0";
            ws.Range(headerRow + 1, 6, rowValue - 1, 7).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(headerRow + 1, 14, rowValue - 1, 17).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(headerRow + 1, 18, rowValue - 1, 18).Style.NumberFormat.Format = "#,##0";
        }
        ws.SheetView.FreezeRows(headerRow);
    }

    /// <summary>
    /// Lists each aggregated material with its category, quantity and unit and total prices, both
    /// in UF and in the project currency.
    /// </summary>
    private void BuildMaterialsSheet(XLWorkbook wb, ExportProjectContext ctx, IReadOnlyDictionary<string, CubicacionSCEngine.MaterialSC> materials, IReadOnlyDictionary<string, MaterialRow> catalog)
    {
        var ws = wb.Worksheets.Add("03_MATERIALES");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "03 · RESUMEN DE MATERIALES Y CUBICACIÓN C.SEC", 9);
        // The same green RGB is used for the "CONFORME" text on sheet 05.
        ws.TabColor = XLColor.FromColor(Color.FromArgb(21, 128, 61));

        var headerRow = 4;
        // The last currency headers take the project's currency label, for example "P.U. CLP" when
        // the label is "CLP".
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, new[]
        {
                    "Categoría", "Material", "Unidad", "Cantidad", "P.U. UF", "Total UF",
                    "P.U. " + ctx.CurrencyLabel, "Total " + ctx.CurrencyLabel, "Estado Precio"
                });
        var rowValue = 5;

        // Sorts by category order first and then by name ignoring case. Names starting with
        // "TUBERIA" come before "CABLE…", which come before "INT…", and any name matching no rule
        // sorts last.
        var ordered = materials
            .Select(kv => new
            {
                Key = kv.Key,
                Value = kv.Value,
                Category = CategorizeMaterial(kv.Key)
            })
            .OrderBy(x => x.Category.order)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase);

        foreach (var item in ordered)
        {
            // When there is no catalog match, mat stays null. The prices and totals then become 0
            // and the status becomes "Sin precio".
            catalog.TryGetValue(item.Key, out var mat);
            var puUf = mat?.MatUf ?? 0m;
            // The total in UF is unit price times quantity, so 0.05 UF × 120 gives 6 UF. The unit
            // price and the total are converted separately below.
            var totalUf = puUf * item.Value.Cantidad;
            // Conversion uses the project's UF and USD exchange values, passed in through
            // ConvertUfToCurrency.
            var puPeso = ConvertUfToCurrency(ctx, puUf);
            var totalPeso = ConvertUfToCurrency(ctx, totalUf);
            ws.Cell(rowValue, 1).Value = item.Category.category;
            ws.Cell(rowValue, 2).Value = item.Key;
            ws.Cell(rowValue, 3).Value = item.Value.Unidad;
            ws.Cell(rowValue, 4).SetValue(ClosedXmlExportStyler.ToDouble(item.Value.Cantidad));
            ws.Cell(rowValue, 5).SetValue(ClosedXmlExportStyler.ToDouble(puUf));
            ws.Cell(rowValue, 6).SetValue(ClosedXmlExportStyler.ToDouble(totalUf));
            ws.Cell(rowValue, 7).SetValue(ClosedXmlExportStyler.ToDouble(puPeso));
            ws.Cell(rowValue, 8).SetValue(ClosedXmlExportStyler.ToDouble(totalPeso));
            ws.Cell(rowValue, 9).Value = mat != null ? mat.EstadoPrecio : "Sin precio";
            rowValue++;
        }
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, 1, rowValue - 1, 9, "tbl_materiales_csec");
        if (rowValue > headerRow + 1)
        {
            ws.Range(headerRow + 1, 4, rowValue - 1, 4).Style.NumberFormat.Format = "#,##0.00";
            // The UF and currency formats come from the styler, with the currency format chosen by
            // the project's label.
            ws.Range(headerRow + 1, 5, rowValue - 1, 6).Style.NumberFormat.Format = ClosedXmlExportStyler.UfExcelFormat();
            ws.Range(headerRow + 1, 7, rowValue - 1, 8).Style.NumberFormat.Format = ClosedXmlExportStyler.ProjectCurrencyExcelFormat(ctx.CurrencyLabel);
        }
        ws.SheetView.FreezeRows(headerRow);
    }

    /// <summary>
    /// Stacks two tables: electrical systems with their header at row 4, and flexible conduits
    /// starting two rows after the last system row.
    /// </summary>
    private static void BuildConfigSheet(XLWorkbook wb, CubicacionScConfig config)
    {
        var ws = wb.Worksheets.Add("04_PARAMETROS");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "04 · PARÁMETROS TÉCNICOS C.SEC", 3);
        ws.TabColor = XLColor.FromColor(ClosedXmlExportStyler.Border);
        ws.Cell(3, 1).Value = "SISTEMAS ELÉCTRICOS";
        ws.Cell(3, 1).Style.Font.Bold = true;
        ClosedXmlExportStyler.SetHeaderRow(ws, 4, new[] { "Sistema", "Conductores", "Merma %" });
        // r ends one past the last system row, which the styling below relies on.
        var r = 5;
        foreach (var sistema in config.Sistemas)
        {
            ws.Cell(r, 1).Value = sistema.Nombre;
            ws.Cell(r, 2).SetValue(ClosedXmlExportStyler.ToDouble(sistema.NumConductores));
            ws.Cell(r, 3).SetValue(ClosedXmlExportStyler.ToDouble(sistema.MermaPct));
            r++;
        }
        // The systems table is styled even when there are no systems, leaving just its header.
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, 4, 1, r - 1, 3, "tbl_sistemas_csec");
        ws.Range(5, 2, r - 1, 3).Style.NumberFormat.Format = "#,##0.0";

        // Leaves a two-row gap. The post-increment writes the title on the first row after the gap
        // and moves r to the header row.
        r += 2;
        ws.Cell(r++, 1).Value = "FLEXIBLES POR DIÁMETRO";
        // r - 1 is the title row just written, because the line above already advanced r.
        ws.Cell(r - 1, 1).Style.Font.Bold = true;
        var flexHeaderRow = r;
        ClosedXmlExportStyler.SetHeaderRow(ws, flexHeaderRow, new[] { "Diámetro", "Tipo Flexible", "Metros por caja" });
        r++;
        foreach (var flex in config.Flexibles)
        {
            ws.Cell(r, 1).Value = flex.Diametro;
            ws.Cell(r, 2).Value = flex.TipoFlexible;
            ws.Cell(r, 3).SetValue(ClosedXmlExportStyler.ToDouble(flex.MetrosPorCaja));
            r++;
        }
        // With no flexibles, only the title and the unstyled header row appear.
        if (config.Flexibles.Count > 0)
        {
            ClosedXmlExportStyler.StyleClosedXmlTable(ws, flexHeaderRow, 1, r - 1, 3, "tbl_flexibles_csec");
            ws.Range(flexHeaderRow + 1, 3, r - 1, 3).Style.NumberFormat.Format = "#,##0.0";
        }
        // Only rows 1–4 are frozen, so the flexibles header scrolls with the data.
        ws.SheetView.FreezeRows(4);
    }

    /// <summary>
    /// Writes one block per board, all sharing a single row cursor. Each block has a merged title,
    /// a power summary row, a feeder row, a blank row, the circuit table and then two blank rows. A
    /// block starting at row 3 with 3 circuits puts its header at 7, its circuits at 8–10, and the
    /// next block starts at 13.
    /// </summary>
    private static void BuildCuadroCargasSecSheet(XLWorkbook wb, ExportProjectContext ctx, IReadOnlyList<CuadroCargaSCRow> tableros)
    {
        var ws = wb.Worksheets.Add("05_CUADRO_CARGAS_SEC");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "05 · CUADRO DE CARGAS SEC (RIC N°02 / RIC N°03)", 10);
        ws.TabColor = XLColor.FromColor(ClosedXmlExportStyler.Orange);

        var row = 3;
        foreach (var tablero in tableros.OrderBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase))
        {
            // Calcular resumen del tablero
            var summary = CuadroCargasSecEngine.CalculateTableroSummary(tablero);

            // ===== FILA 1: Encabezado del tablero =====
            var tableroHeader = ws.Range(row, 1, row, 10);
            // Merge returns the merged range, so the value is written into that range's first
            // cell.
            tableroHeader.Merge().Value = "TABLERO: " + summary.TableroNombre + " — " + summary.Descripcion;
            tableroHeader.Style.Font.Bold = true;
            tableroHeader.Style.Font.FontSize = 11;
            tableroHeader.Style.Fill.BackgroundColor = XLColor.FromColor(ClosedXmlExportStyler.Navy);
            tableroHeader.Style.Font.FontColor = XLColor.White;
            tableroHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Row(row).Height = 22;
            row++;

            // ===== FILA 2: Resumen de potencias =====
            ws.Cell(row, 1).Value = "P. Instalada:";
            // Values are written as formatted text, not numbers, using the current culture. A
            // simultaneity factor of 0.8 shows as 80 percent under P0.
            ws.Cell(row, 2).Value = $"{summary.PotenciaTotalInstaladaKw:N2} kW";
            ws.Cell(row, 3).Value = "F. Simultaneidad:";
            ws.Cell(row, 4).Value = $"{summary.FactorSimultaneidad:P0}";
            ws.Cell(row, 5).Value = "P. Demanda:";
            ws.Cell(row, 6).Value = $"{summary.PotenciaTotalDemandaKw:N2} kW";
            ws.Cell(row, 7).Value = "Fases R/S/T:";
            ws.Cell(row, 8).Value = $"R={summary.PotenciaFaseRKw:N1} | S={summary.PotenciaFaseSKw:N1} | T={summary.PotenciaFaseTKw:N1} kW";
            ws.Cell(row, 9).Value = "% Desbalance:";
            var desbalanceCell = ws.Cell(row, 10);
            // Both the label and the colour come from summary.ConformeSec. The 10% in the text is
            // not checked here; the verdict is taken as the engine returns it.
            desbalanceCell.Value = $"{summary.PorcentajeDesbalance:N1}% ({(summary.ConformeSec ? "CONFORME ≤10%" : "ALERTA >10%")})";
            desbalanceCell.Style.Font.Bold = true;
            desbalanceCell.Style.Font.FontColor = summary.ConformeSec
                ? XLColor.FromColor(Color.FromArgb(21, 128, 61))
                : XLColor.FromColor(Color.FromArgb(220, 38, 38));
            // The range covers columns 1–10, matching the merged title width.
            var resumenStyle = ws.Range(row, 1, row, 10);
            resumenStyle.Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(248, 250, 252));
            resumenStyle.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            resumenStyle.Style.Border.OutsideBorderColor = XLColor.FromColor(ClosedXmlExportStyler.Border);
            resumenStyle.Style.Font.FontSize = 8.5;
            ws.Row(row).Height = 20;
            row++;

            // ===== FILA 3: Alimentador y canalización =====
            ws.Cell(row, 1).Value = "Alimentador:";
            ws.Cell(row, 2).Value = summary.AlimentadorSugerido;
            ws.Cell(row, 4).Value = "Canalización:";
            ws.Cell(row, 5).Value = summary.DuctoAlimentadorSugerido;
            ws.Cell(row, 7).Value = "I. Demanda:";
            ws.Cell(row, 8).Value = $"{summary.CorrienteDemandaA:N1} A";
            ws.Cell(row, 9).Value = "I. Máxima:";
            ws.Cell(row, 10).Value = $"{summary.CorrienteMaximaA:N1} A";
            var alimentadorStyle = ws.Range(row, 1, row, 10);
            alimentadorStyle.Style.Font.Italic = true;
            alimentadorStyle.Style.Font.FontSize = 8.5;
            alimentadorStyle.Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(241, 245, 249));
            alimentadorStyle.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            alimentadorStyle.Style.Border.OutsideBorderColor = XLColor.FromColor(ClosedXmlExportStyler.Border);
            ws.Row(row).Height = 20;
            // Skipping two rows leaves one empty row between the feeder line and the circuit
            // table.
            row += 2;

            // ===== FILA 4: Encabezados de la tabla de circuitos =====
            var secHeaderRow = row;
            ClosedXmlExportStyler.SetHeaderRow(ws, row, new[]
            {
                        "N°", "Descripción", "Tipo", "Sistema", "Fase",
                        "Potencia W", "Potencia kW", "Corriente A",
                        "Conductor", "Canalización"
                    });
            row++;

            // ===== FILAS 5+: Circuitos del tablero =====
            foreach (var circuito in summary.Circuitos)
            {
                ws.Cell(row, 1).SetValue(circuito.Numero);
                ws.Cell(row, 2).Value = circuito.Descripcion;
                ws.Cell(row, 3).Value = circuito.Tipo;
                ws.Cell(row, 4).Value = circuito.Sistema;
                ws.Cell(row, 5).Value = circuito.Fase;
                ws.Cell(row, 6).SetValue(ClosedXmlExportStyler.ToDouble(circuito.PotenciaW));
                ws.Cell(row, 7).SetValue(ClosedXmlExportStyler.ToDouble(circuito.PotenciaKw));
                ws.Cell(row, 8).SetValue(ClosedXmlExportStyler.ToDouble(circuito.CorrienteA));
                ws.Cell(row, 9).Value = circuito.Conductor;
                ws.Cell(row, 10).Value = circuito.Canalizacion;
                row++;
            }

            // Each board gets its own table, named from the board name with spaces replaced by
            // underscores.
            ClosedXmlExportStyler.StyleClosedXmlTable(ws, secHeaderRow, 1, row - 1, 10, "tbl_cuadro_sec_" + summary.TableroNombre.Replace(" ", "_"));
            if (row > secHeaderRow + 1)
            {
                ws.Range(secHeaderRow + 1, 1, row - 1, 1).Style.NumberFormat.Format = "#,##0";
                ws.Range(secHeaderRow + 1, 6, row - 1, 6).Style.NumberFormat.Format = "#,##0";
                ws.Range(secHeaderRow + 1, 7, row - 1, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Range(secHeaderRow + 1, 8, row - 1, 8).Style.NumberFormat.Format = "#,##0.0";
            }
            // Two blank rows separate this block from the next board's title.
            row += 2;
        }
        // Column widths are set once, after all blocks, because every block uses the same ten
        // columns.
        ws.Column(1).Width = 8;
        ws.Column(2).Width = 28;
        ws.Column(3).Width = 10;
        ws.Column(4).Width = 10;
        ws.Column(5).Width = 8;
        ws.Column(6).Width = 14;
        ws.Column(7).Width = 14;
        ws.Column(8).Width = 14;
        ws.Column(9).Width = 26;
        ws.Column(10).Width = 26;
    }

    /// <summary>
    /// Draws a 2×2 card whose top-left corner is (row, col); for example (3, 4) covers D3:E4. The
    /// upper merged row holds the uppercase label and the lower one holds the value.
    /// </summary>
    private static void WriteKpiCard(IXLWorksheet ws, int row, int col, string label, string value)
    {
        var range = ws.Range(row, col, row + 1, col + 1);
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.OutsideBorderColor = XLColor.FromColor(ClosedXmlExportStyler.Border);
        range.Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(248, 250, 252));
        // Each row is merged on its own so the label and value stay in separate rows. Values go
        // into the top-left cell of each merge.
        ws.Range(row, col, row, col + 1).Merge();
        ws.Cell(row, col).Value = label.ToUpperInvariant();
        ws.Cell(row, col).Style.Font.Bold = true;
        ws.Cell(row, col).Style.Font.FontSize = 8;
        ws.Cell(row, col).Style.Font.FontColor = XLColor.FromColor(ClosedXmlExportStyler.Blue);
        ws.Cell(row, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Range(row + 1, col, row + 1, col + 1).Merge();
        ws.Cell(row + 1, col).Value = value;
        ws.Cell(row + 1, col).Style.Font.Bold = true;
        ws.Cell(row + 1, col).Style.Font.FontSize = 12;
        ws.Cell(row + 1, col).Style.Font.FontColor = XLColor.FromColor(ClosedXmlExportStyler.TextDark);
        ws.Cell(row + 1, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    /// <summary>
    /// Passes the UF amount, the currency label and the project's UF-to-CLP and USD-to-CLP values
    /// to the injected service.
    /// </summary>
    private decimal ConvertUfToCurrency(ExportProjectContext ctx, decimal uf)
        => currencyConversion.ConvertUfToCurrency(uf, ctx.CurrencyLabel, ctx.Project.ValorUfClp, ctx.Project.TipoCambioUsdClp);

    /// <summary>
    /// Tests prefixes on the trimmed, uppercased name, and the first rule that matches wins. The
    /// returned order number drives the sort on sheet 03, where "TUBERIA X" gives ("Canalización",
    /// 0).
    /// </summary>
    private static (string category, int order) CategorizeMaterial(string name)
    {
        // A null name is treated as empty, so it falls through to the default category.
        name = (name ?? string.Empty).Trim().ToUpperInvariant();
        if (name.StartsWith("TUBERIA") || name.StartsWith("BANDEJA"))
        {
            return ("Canalización", 0);
        }

        if (name.StartsWith("CONDUCTOR") || name.StartsWith("CINTA LED") || name.StartsWith("CABLE"))
        {
            return ("Conductores", 1);
        }

        // "INT" is a bare prefix, so any name beginning with those three letters lands in
        // Artefactos.
        if (name.StartsWith("INT") || name.StartsWith("ENCH") || name.StartsWith("SENSOR") || name.StartsWith("SEÑAL") || name.StartsWith("MONTAJE"))
        {
            return ("Artefactos", 2);
        }

        // Any name that matches no prefix, including an empty one, is placed in "Cajas" with the
        // last order.
        return ("Cajas", 3);
    }
    /// <summary>
    /// Saves a workbook holding only the load-schedule sheet, with the same path checks and default
    /// font as Export.
    /// </summary>
    public void ExportCuadroCargasSec(ExportProjectContext context, string path)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Ruta de exportación requerida.", nameof(path));
        }

        ExportPaths.EnsureFolderOf(path);

        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        // A null board list becomes empty, so the sheet is created with only its column widths
        // set.
        var tableros = context.Data.CubicacionSC ?? new List<CuadroCargaSCRow>();

        BuildCuadroCargasSecSheet(wb, context, tableros);

        // Finalizar hoja
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(wb.Worksheet("05_CUADRO_CARGAS_SEC"));

        wb.SaveAs(path);
    }
}
