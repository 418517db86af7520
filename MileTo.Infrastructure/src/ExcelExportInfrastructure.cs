/*
 * Builds an eleven-sheet XLSX workbook from one project export context and saves it to a given
 * path. Export stores the context and clears the per-export caches, then adds the sheets in a
 * fixed order, finalizes each one and saves. Export also sets the corporate theme on the shared
 * styler before building and clears it afterwards. Cost and review figures are computed once per
 * export and reused by several sheets. In CLP view every sheet keeps its UF cells but hides the UF
 * columns or rows.
 */
using ClosedXML.Excel;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MileTo.Infrastructure;

/// <summary>
/// Exportación XLSX con formato corporativo.
/// </summary>
public sealed class ExcelExportInfrastructure : IExcelProjectExporter
{
    /// <summary>
    /// Injected calculation, review, traceability and conversion services, used read-only across
    /// every sheet writer.
    /// </summary>
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly IFinalReviewService finalReview;
    private readonly IPriceTraceabilityService priceTraceability;
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// Convenience constructor that wires the default implementation of each of the four services.
    /// </summary>
    public ExcelExportInfrastructure()
        : this(new BudgetCalculationService(), new FinalReviewService(), new PriceTraceabilityService(), new CurrencyConversionService())
    {
    }

    /// <summary>
    /// Stores the given services as they are; every sheet writer calls them through these fields.
    /// </summary>
    public ExcelExportInfrastructure(
        IBudgetCalculationService budgetCalculation,
        IFinalReviewService finalReview,
        IPriceTraceabilityService priceTraceability,
        ICurrencyConversionService currencyConversion)
    {
        this.budgetCalculation = budgetCalculation;
        this.finalReview = finalReview;
        this.priceTraceability = priceTraceability;
        this.currencyConversion = currencyConversion;
    }

    /// <summary>
    /// Builds the consolidated purchase lines for the 11_FORMATO_COMPRA sheet; it is created here
    /// rather than passed in through a constructor.
    /// </summary>
    private readonly IPurchaseListService purchaseList = new PurchaseListService();

    /// <summary>
    /// Context of the export in progress. Export replaces it on each call, and every sheet writer
    /// reads it through the properties below, so calls on one instance must not overlap.
    /// </summary>
    private ExportProjectContext ctx = new();
    /// <summary>
    /// Lazy caches filled by Cost() and Review(). They live for a single export so that every sheet
    /// shows the same figures.
    /// </summary>
    private CostBreakdown? _cachedCost;
    private FinalReviewSummary? _cachedReview;

    /// <summary>
    /// Entry point. It fails fast on a null context or a blank path, writes all sheets into a new
    /// workbook and replaces any existing file at the path. IO and access failures become
    /// ProjectOperationException with kind ExportFailed, ProjectOperationException passes through
    /// unchanged, and any other exception propagates as thrown.
    /// </summary>
    public void Export(ExportProjectContext context, string path)
    {
        // The context is assigned before the path check, so a blank path still leaves this context
        // in ctx.
        ctx = context ?? throw new ArgumentNullException(nameof(context));
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Ruta de exportación vacía.", nameof(path));
        }

        // Reset caché per export to avoid leaking between invocations.
        _cachedCost = null;
        // Clearing both caches here means the first Cost() or Review() call in this export
        // recomputes from the new context.
        _cachedReview = null;

        // Theme state lives on the static styler, which is why the finally block below resets it
        // even when building or saving fails.
        ClosedXmlExportStyler.ConfigureCorporateTheme(ctx.CorporateTheme);
        try
        {
            // Creates the target folder first, so a missing directory does not make SaveAs fail.
            ExportPaths.EnsureFolderOf(path);
            // Workbook-wide defaults apply to any cell that a sheet writer does not style itself.
            using var wb = new XLWorkbook();
            wb.Style.Font.FontName = "Segoe UI";
            wb.Style.Font.FontSize = 9;

            // Sheets appear in the file in call order. The sheet names must match the literal
            // index written by ExportControl.
            ExportControl(wb);
            ExportDatosProyecto(wb);
            ExportItemizadoCliente(wb);
            ExportCubicacion(wb);
            ExportApu(wb);
            ExportMateriales(wb);
            ExportHojaCosto(wb);
            ExportRevisionFinal(wb);
            ExportOfertaCliente(wb);
            ExportAuditoriaPrecios(wb);
            ExportFormatoCompra(wb);

            // Finalizing runs after all sheets exist, so it sees each sheet's complete content.
            foreach (var ws in wb.Worksheets)
            {
                ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);
            }

            // An existing file is deleted before saving. A locked file fails here with an IO or
            // access exception, which the handlers below wrap.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // Saving happens last. If any sheet writer throws, no file is written, and the
            // previous file has not yet been deleted either.
            wb.SaveAs(path);
        }
        catch (ProjectOperationException)
        {
            // Rethrown as is so that messages already prepared by inner code are not wrapped a
            // second time.
            throw;
        }
        catch (IOException ex)
        {
            // The user-facing message comes from OperationFailureMessages, and the original
            // exception is kept as the inner exception.
            throw new ProjectOperationException(
                ProjectOperationKind.ExportFailed,
                OperationFailureMessages.ToUserMessage(ex),
                ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ProjectOperationException(
                ProjectOperationKind.ExportFailed,
                OperationFailureMessages.ToUserMessage(ex),
                ex);
        }
        finally
        {
            // Resets the styler to no corporate theme, so a later export or another caller does
            // not inherit this export's colors.
            ClosedXmlExportStyler.ConfigureCorporateTheme((CorporateThemePreferences?)null);
        }
    }

    /// <summary>
    /// Shortcuts into ctx. They are read on every access, so they always reflect the context of the
    /// current export.
    /// </summary>
    private BudgetSettings Settings => ctx.BudgetSettings;

    private ProjectInfoRow Project => ctx.Project;

    private OfferPdfSettings Offer => ctx.OfferSettings;

    private string Currency => ctx.CurrencyLabel;

    /// <summary>
    /// Number formats come from the styler on each access. ProjectFmt depends on the currency label
    /// of the current context.
    /// </summary>
    private string UfFmt => ClosedXmlExportStyler.UfExcelFormat();

    private string ProjectFmt => ClosedXmlExportStyler.ProjectCurrencyExcelFormat(Currency);

    /// <summary>
    /// When false (CLP view), HideIfClp and the row hides elsewhere conceal the UF detail. The
    /// values stay in the cells.
    /// </summary>
    private bool MuestraUf => ctx.MuestraUf;

    /// <summary>En vista CLP no mostramos columnas de detalle UF (mat/mo/unit/total UF, equivalencia UF).</summary>
    private void HideIfClp(IXLWorksheet ws, int column)
    {
        if (!MuestraUf)
        {
            ws.Column(column).Hide();
        }
    }

    /// <summary>
    /// ClosedXML cell values take double, so every decimal passes through this conversion before
    /// SetValue.
    /// </summary>
    private static double D(decimal value) => ClosedXmlExportStyler.ToDouble(value);

    /// <summary>
    /// Computes the budget once per export and returns the cached breakdown afterwards, so the
    /// control, cost, offer and itemized sheets all show the same totals.
    /// </summary>
    private CostBreakdown Cost()
    {
        if (_cachedCost is not null)
            return _cachedCost;
        // Enrichment receives a fresh copy of the settings, so ctx.BudgetSettings itself is never
        // the object handed to ExcelCostosBridge.
        var settings = ExcelCostosBridge.EnrichFromProjectData(CloneSettings(Settings), ctx.Data);
        return _cachedCost = budgetCalculation.CalculateBudget(ctx.Cubicacion, settings, ctx.Apus, ctx.Itemizado);
    }

    /// <summary>
    /// Copies only the listed budget fields into a new object. A field added to BudgetSettings is
    /// left at its default here unless this list is extended.
    /// </summary>
    private static BudgetSettings CloneSettings(BudgetSettings source)
    {
        // A null source falls back to BudgetSettings.FromProject(null), so the copy always has a
        // value.
        source ??= BudgetSettings.FromProject(null);
        return new BudgetSettings
        {
            MetrosCuadrados = source.MetrosCuadrados,
            HerramientasPct = source.HerramientasPct,
            MermasPct = source.MermasPct,
            FerreteriaActiva = source.FerreteriaActiva,
            FerreteriaPct = source.FerreteriaPct,
            ApuMode = source.ApuMode,
            Markup = source.Markup,
            Currency = source.Currency,
            GastosOperacionalesClp = source.GastosOperacionalesClp,
            ManoObraDotacionClp = source.ManoObraDotacionClp,
            ManualMaterialesUf = source.ManualMaterialesUf,
            ManualManoObraUf = source.ManualManoObraUf,
            ManualEquiposUf = source.ManualEquiposUf,
            ManualSubcontratosUf = source.ManualSubcontratosUf,
            ManualHerramientasUf = source.ManualHerramientasUf,
            ManualMermasUf = source.ManualMermasUf
        };
    }

    /// <summary>
    /// Prefers a review summary already supplied in the context, otherwise builds one from the raw
    /// project data. The result is cached either way. Unlike Cost(), it uses the un-enriched
    /// Settings.
    /// </summary>
    private FinalReviewSummary Review() =>
        _cachedReview ??= ctx.ReviewSummary ?? finalReview.Build(
            ctx.Itemizado, ctx.Materiales, ctx.Cubicacion, ctx.Apus, Project, Settings);

    private decimal ToCurrency(decimal uf) => currencyConversion.ConvertUfToCurrency(uf, Currency, Project.ValorUfClp, Project.TipoCambioUsdClp);

    private string Money(decimal uf) => currencyConversion.FormatMoneyFromUf(uf, Currency, Project.ValorUfClp, Project.TipoCambioUsdClp);

    private string FormulaCurrency(string ufCell)
    {
        if (string.Equals(Currency, "CLP", StringComparison.OrdinalIgnoreCase))
            return "=" + ufCell + "*" + Project.ValorUfClp.ToString(CultureInfo.InvariantCulture);
        if (string.Equals(Currency, "USD", StringComparison.OrdinalIgnoreCase))
            return "=" + ufCell + "*" + Project.ValorUfClp.ToString(CultureInfo.InvariantCulture) + "/" + Project.TipoCambioUsdClp.ToString(CultureInfo.InvariantCulture);
        return "=" + ufCell;
    }

    private void Title(IXLWorksheet ws, string text, int columns)
    {
        ClosedXmlExportStyler.AddSheetTitle(ws, text, columns);
    }

    private void Header(IXLWorksheet ws, int row, IEnumerable<string> headers, int start = 1)
    {
        ClosedXmlExportStyler.SetHeaderRow(ws, row, headers, start);
    }

    private void StyleTable(IXLWorksheet ws, int hr, int fc, int lr, int lc, string name)
    {
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, hr, fc, lr, lc, name);
    }

    private void Prep(IXLWorksheet ws)
    {
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
    }

    private void Info(IXLWorksheet ws, int row, string label, object? value, string? fmt = null)
    {
        ClosedXmlExportStyler.WriteInfoPair(ws, row, label, value, fmt);
    }

    /// <summary>
    /// Writes the internal control sheet. Columns 1–2 hold the info pairs and columns 4–7 hold the
    /// KPI table, both starting at row 3, followed by an index of all sheets.
    /// </summary>
    private void ExportControl(XLWorkbook wb)
    {
        // Writes one KPI row. Column 5 is the value run through ClpToUf with the reference UF
        // value, and column 6 is the breakdown value written as it is.
        void WriteKpi(IXLWorksheet s, int row, string label, decimal clpValue, string source)
        {
            // A project UF value of zero or below falls back to PriceConversion.DefaultValorUfClp.
            // The same fallback is repeated in the itemized, cost and offer sheets.
            decimal valorUfClp = Project.ValorUfClp > 0m ? Project.ValorUfClp : PriceConversion.DefaultValorUfClp;
            decimal ufValue = PriceConversion.ClpToUf(clpValue, valorUfClp);
            s.Cell(row, 4).Value = label;
            s.Cell(row, 5).SetValue(D(ufValue));
            s.Cell(row, 6).SetValue(D(clpValue));
            s.Cell(row, 7).Value = source;
            s.Cell(row, 5).Style.NumberFormat.Format = UfFmt;
            s.Cell(row, 6).Style.NumberFormat.Format = ProjectFmt;
        }

        // The orange tab color marks this sheet as internal.
        var s = wb.Worksheets.Add("00_CONTROL");
        Prep(s);
        Title(s, "00 · CONTROL INTERNO DEL PRESUPUESTO", 8);
        s.TabColor = XLColor.FromColor(ClosedXmlExportStyler.Orange);
        var c = Cost();
        var review = Review();
        // The fifteen info pairs fill rows 3 to 17, so y ends at 18. The KPI table uses fixed rows
        // 3–11 beside them, so the two blocks do not collide.
        int y = 3;
        Info(s, y++, "Tipo de archivo", "Excel interno de control / no enviar al cliente");
        Info(s, y++, "Proyecto", ctx.ProjectTitle);
        Info(s, y++, "Cliente", ctx.ClientName);
        Info(s, y++, "Estado formal", ctx.BudgetStatus);
        Info(s, y++, "Fecha exportación", ctx.ExportedAt);
        Info(s, y++, "Versión / archivo", string.IsNullOrWhiteSpace(ctx.CurrentProjectPath) ? "Sin guardar" : Path.GetFileName(ctx.CurrentProjectPath));
        Info(s, y++, "Version producto", ctx.ProductVersion);
        Info(s, y++, "Version base datos", ctx.DatabaseSchemaVersion);
        Info(s, y++, "Version formato proyecto", ctx.ProjectFormatVersion);
        Info(s, y++, "Version motor calculo", ctx.CalculationEngineVersion);
        Info(s, y++, "Exportado por", ctx.ExportedBy);
        Info(s, y++, "Revisión final", review.ReadyToExport ? "LISTO PARA OFERTAR" : "REVISAR ANTES DE ENVIAR");
        Info(s, y++, "Críticos", review.CriticalCount);
        Info(s, y++, "Advertencias", review.WarningCount);
        Info(s, y++, "Confianza", D(review.ConfidencePct / 100m), "0%");
        // The header row is shared with the info block at row 3 but starts at column 4. StyleTable
        // below spans exactly rows 3–11 and columns 4–7.
        Header(s, 3, ["KPI", "VALOR UF", "VALOR " + Currency, "FUENTE"], 4);
        WriteKpi(s, 4, "Materiales", c.MaterialesUf, "BudgetEngine");
        WriteKpi(s, 5, "Mano de obra", c.ManoObraUf, "BudgetEngine");
        WriteKpi(s, 6, "Costo directo", c.CostoDirectoUf, "BudgetEngine");
        WriteKpi(s, 7, "Gastos generales", c.GastosGeneralesUf, "MarkupPolicy");
        WriteKpi(s, 8, "Utilidad", c.UtilidadUf, "MarkupPolicy");
        WriteKpi(s, 9, "Total venta neto", c.TotalVentaNetoUf, "BudgetEngine");
        WriteKpi(s, 10, "Total venta", c.TotalVentaUf, Project.IncluirIvaEnTotal ? "Neto + IVA" : "Neto");
        WriteKpi(s, 11, "UF/m²", c.UfM2, "Total / m²");
        StyleTable(s, 3, 4, 11, 7, "tbl_control_kpis");
        // Equivalencia UF no aplica en vista CLP: oculta esa columna.
        HideIfClp(s, 5);
        // The index starts two rows below the last info pair. With fifteen pairs, the caption
        // lands on row 20, the header on 21 and the eleven entries on rows 22–32.
        int r = y + 2;
        s.Cell(r++, 1).Value = "ÍNDICE DE HOJAS";
        int indexHeaderRow = r;
        Header(s, r++, ["HOJA", "TIPO", "USO", "DESTINO"], 1);
        // Literal sheet names, kinds, uses and audiences. Renaming or adding a sheet in Export
        // needs a matching edit here.
        string[,] index =
        {
            {"00_CONTROL","Interna","Control general, estado y checklist","Equipo presupuestos"},
            {"01_DATOS_PROYECTO","Interna","Datos base, membrete, moneda y oferta","Equipo presupuestos"},
            {"02_ITEMIZADO_CLIENTE","Cliente","Resumen de partidas valorizadas","Cliente / respaldo"},
            {"03_CUBICACION_DETALLE","Interna","Detalle de cantidades y materiales","Equipo presupuestos"},
            {"04_APU","Interna","Análisis de precios unitarios","Equipo presupuestos"},
            {"05_LISTA_PRECIOS","Interna","Base de precios utilizada","Equipo presupuestos"},
            {"06_HOJA_COSTO","Interna","Costo directo, GG, utilidad, IVA","Gerencia"},
            {"08_REVISION_FINAL","Interna","Hallazgos antes de ofertar","Jefe de presupuesto"},
            {"09_OFERTA_CLIENTE","Cliente","Resumen formal para oferta","Cliente"},
            {"10_AUDITORIA_PRECIOS","Interna","Trazabilidad de precios","Equipo presupuestos"},
            {"11_FORMATO_COMPRA","Interna","Consolidado para cotizar/comprar materiales","Compras / bodega"}
        };
        // Copies the 11×4 array cell by cell. The inner bound of 4 matches the array's column
        // count.
        for (int i = 0; i < index.GetLength(0); i++)
        {
            for (int j = 0; j < 4; j++)
            {
                s.Cell(r, j + 1).Value = index[i, j];
            }

            r++;
        }

        // indexHeaderRow is the header of the sheet index, written right below the "ÍNDICE DE HOJAS"
        // caption.
        StyleTable(s, indexHeaderRow, 1, r - 1, 4, "tbl_control_hojas");
    }

    /// <summary>
    /// Writes company letterhead, project and offer data as label/value pairs starting at row 3.
    /// </summary>
    private void ExportDatosProyecto(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("01_DATOS_PROYECTO");
        Prep(s);
        Title(s, "01 · DATOS DEL PROYECTO Y OFERTA", 6);
        int y = 3;
        Info(s, y++, "Razón social", Offer.CompanyName);
        Info(s, y++, "RUT", Offer.CompanyRut);
        Info(s, y++, "Dirección", Offer.CompanyAddress);
        Info(s, y++, "Teléfono", Offer.CompanyPhone);
        Info(s, y++, "Correo", Offer.CompanyEmail);
        Info(s, y++, "Web", Offer.CompanyWebsite);
        Info(s, y++, "Logo", Offer.LogoPath);
        // Leaves one blank row between the company block and the project block.
        y++;
        Info(s, y++, "Proyecto", ctx.ProjectTitle);
        Info(s, y++, "Cliente", ctx.ClientName);
        Info(s, y++, "Ubicación", ctx.Location);
        Info(s, y++, "N° oferta", Offer.OfferNumber);
        Info(s, y++, "Revisión", Offer.RevisionTag);
        // An unset OfferDate (default DateTime) is shown as today. The offer sheet and the
        // itemized header use the same rule.
        Info(s, y++, "Fecha oferta", Offer.OfferDate == default ? DateTime.Today : Offer.OfferDate);
        Info(s, y++, "Plazo ejecución", string.IsNullOrWhiteSpace(Offer.ProjectDuration) ? "Por definir" : Offer.ProjectDuration);
        Info(s, y++, "Validez oferta", $"{Offer.ValidityDays} días");
        Info(s, y++, "Moneda", Currency);
        // VALOR UF CLP es referencia interna: se oculta en vista CLP.
        int valorUfRow = y;
        Info(s, y++, "Valor UF CLP", Project.ValorUfClp, ClosedXmlExportStyler.ClpExcelFormat());
        // The UF value row is written first and then hidden in CLP view, so the value stays in the
        // file.
        if (!MuestraUf)
        {
            s.Row(valorUfRow).Hide();
        }

        Info(s, y++, "Dólar CLP", Project.TipoCambioUsdClp, ClosedXmlExportStyler.ClpExcelFormat());
        Info(s, y++, "Estado formal", ctx.BudgetStatus);
        Info(s, y++, "Último cambio", LastStatusChangeText());
        Info(s, y++, "Nota estado", LastStatusNote());
    }

    /// <summary>
    /// Writes the client itemization. A header strip sits on row 2, column headers on row 3 and
    /// item rows from row 4, followed by net total, IVA and grand total rows. Chapter title rows
    /// carry SUM subtotals over the item rows that follow them.
    /// </summary>
    private void ExportItemizadoCliente(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("02_ITEMIZADO_CLIENTE");
        Prep(s);
        Title(s, "02 · ITEMIZADO CLIENTE", 9);
        // This value goes into B2. Every currency-column formula below multiplies by $B$2, so
        // changing that cell in Excel repricing the whole sheet.
        decimal valorUfClp = Project.ValorUfClp > 0m ? Project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        s.Cell(2, 1).Value = "VALOR UF REF:";
        s.Cell(2, 1).Style.Font.Bold = true;
        s.Cell(2, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        s.Cell(2, 2).SetValue(D(valorUfClp));
        s.Cell(2, 2).Style.Font.Bold = true;
        s.Cell(2, 2).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();

        s.Cell(2, 3).Value = "CLIENTE:";
        s.Cell(2, 3).Style.Font.Bold = true;
        s.Cell(2, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        s.Cell(2, 4).Value = ctx.ClientName;

        s.Cell(2, 5).Value = "OBRA:";
        s.Cell(2, 5).Style.Font.Bold = true;
        s.Cell(2, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        s.Cell(2, 6).Value = ctx.ProjectTitle;

        s.Cell(2, 7).Value = "FECHA:";
        s.Cell(2, 7).Style.Font.Bold = true;
        s.Cell(2, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        s.Cell(2, 8).Value = Offer.OfferDate == default ? DateTime.Today.ToString("dd-MM-yyyy") : Offer.OfferDate.ToString("dd-MM-yyyy");

        // In CLP view only the label changes. B2 keeps the same value and still drives the
        // formulas.
        if (!MuestraUf)
        {
            s.Cell(2, 1).Value = "FACTOR INTERNO:";
        }

        Header(s, 3, ["ÍTEM", "DESCRIPCIÓN", "UNIDAD", "CANTIDAD", "P.U. UF", "TOTAL UF", "P.U. " + Currency, "TOTAL " + Currency, "OBSERVACIÓN"], 1);

        // Rows come from the offer row builder, already ordered as chapter titles followed by
        // their items.
        var rows = BuildOfferRows();
        var titleRows = new List<int>();
        // First pass: computes which sheet row each chapter title and its item range will land on,
        // before anything is written.
        var capituloBlocks = new List<(int TitleRow, int FirstDataRow, int TotalsRow)>();
        int? activeCap = null;
        int? firstCapDataRow = null;
        int? lastCapDataRow = null;
        int nextDataRow = 4;

        // nextDataRow follows the same numbering as the writing loop below (start at 4, one row
        // per entry). Both loops must stay in step.
        for (int idx = 0; idx < rows.Count; idx++)
        {
            // On a new title, the previous chapter is closed and the new one starts. Its first
            // item row is the title row + 1, and its last row is set to the title row itself,
            // meaning it is empty so far.
            if (rows[idx].EsTitulo)
            {
                if (activeCap is not null && lastCapDataRow is not null && firstCapDataRow is not null && lastCapDataRow.Value >= firstCapDataRow.Value)
                {
                    capituloBlocks.Add((activeCap.Value, firstCapDataRow.Value, lastCapDataRow.Value));
                }

                // Example from row 4 with [title, item, item, title, title, item]: the blocks are
                // (4,5,6) and (8,9,9). The title on row 7 has no items, so it is not added.
                activeCap = nextDataRow;
                titleRows.Add(nextDataRow);
                firstCapDataRow = nextDataRow + 1;
                lastCapDataRow = nextDataRow;
            }
            else if (activeCap is not null)
            {
                lastCapDataRow = nextDataRow;
            }

            nextDataRow++;
        }

        // Closes the final chapter after the loop ends, with the same rule that a chapter needs at
        // least one item row.
        if (activeCap is not null && lastCapDataRow is not null && firstCapDataRow is not null && lastCapDataRow.Value >= firstCapDataRow.Value)
        {
            capituloBlocks.Add((activeCap.Value, firstCapDataRow.Value, lastCapDataRow.Value));
        }

        // Second pass: writes the cells on the row numbers predicted above.
        int r = 4;
        foreach (var row in rows)
        {
            if (row.EsTitulo)
            {
                s.Cell(r, 1).Value = row.Item;
                s.Cell(r, 2).Value = row.Descripcion;
                s.Range(r, 1, r, 9).Style.Font.Bold = true;
                s.Range(r, 1, r, 9).Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(237, 242, 247));

                // With no match, FirstOrDefault returns the default tuple (0,0,0). Because r is at
                // least 4, the TitleRow == r check rejects it, and a title without items gets no
                // SUM.
                var block = capituloBlocks.FirstOrDefault(c => c.TitleRow == r);
                if (block.TitleRow == r && block.TotalsRow >= block.FirstDataRow)
                {
                    s.Cell(r, 6).FormulaA1 = $"=SUM(F{block.FirstDataRow}:F{block.TotalsRow})";
                    s.Cell(r, 8).FormulaA1 = $"=SUM(H{block.FirstDataRow}:H{block.TotalsRow})";
                }

                s.Cell(r, 9).Value = "Subtotal Capítulo";
            }
            else
            {
                // The row's TotalUf goes through ClpToUf with the B2 value, is divided by the
                // quantity and is rounded to 4 decimals. A quantity of zero or below gives 0.
                decimal unitValueUf = row.TotalUf;
                decimal unitPriceUf = PriceConversion.ClpToUf(unitValueUf, valorUfClp);
                // For example, with a quantity of 10 and a ClpToUf result of 25, column E is 2.5.
                // The TOTAL cell F then becomes D*E = 25.
                decimal unitPriceCurrency = row.Cantidad > 0m ? Math.Round(unitPriceUf / row.Cantidad, 4) : 0m;
                s.Cell(r, 1).Value = row.Item;
                s.Cell(r, 2).Value = row.Descripcion;
                s.Cell(r, 3).Value = row.Unidad;
                s.Cell(r, 4).SetValue(D(row.Cantidad));
                s.Cell(r, 5).SetValue(D(unitPriceCurrency));
                s.Cell(r, 6).FormulaA1 = $"=D{r}*E{r}";
                // Column G is E times the B2 reference, and H is quantity times G. Only D and E
                // are literal values. The rest recompute in Excel.
                s.Cell(r, 7).FormulaA1 = $"=E{r}*$B$2";
                s.Cell(r, 8).FormulaA1 = $"=D{r}*G{r}";
                // An explicit observation wins. Otherwise a positive TotalUf writes "Valorizado"
                // and anything else leaves the cell blank.
                s.Cell(r, 9).Value = string.IsNullOrWhiteSpace(row.Observaciones)
                    ? unitValueUf > 0m ? "Valorizado" : ""
                    : row.Observaciones;
            }

            r++;
        }

        // lastDataRow is clamped to 4. It is only used for the plain-sum case, when no chapter
        // block exists.
        int firstDataRow = 4;
        int lastDataRow = Math.Max(r - 1, 4);
        int totalCostoRow = r;
        s.Cell(totalCostoRow, 2).Value = "TOTAL NETO PRESUPUESTO";
        s.Cell(totalCostoRow, 2).Style.Font.Bold = true;
        // When chapters exist, the net total adds only the chapter title subtotals, for example
        // =F4+F8, so item rows outside any chapter are not counted. Otherwise it sums every row
        // from 4 up.
        if (capituloBlocks.Count > 0)
        {
            s.Cell(totalCostoRow, 6).FormulaA1 = "=" + string.Join("+", capituloBlocks.Select(c => $"F{c.TitleRow}"));
            s.Cell(totalCostoRow, 8).FormulaA1 = "=" + string.Join("+", capituloBlocks.Select(c => $"H{c.TitleRow}"));
        }
        else
        {
            s.Cell(totalCostoRow, 6).FormulaA1 = $"=SUM(F{firstDataRow}:F{lastDataRow})";
            s.Cell(totalCostoRow, 8).FormulaA1 = $"=SUM(H{firstDataRow}:H{lastDataRow})";
        }

        s.Range(totalCostoRow, 1, totalCostoRow, 9).Style.Font.Bold = true;
        s.Range(totalCostoRow, 1, totalCostoRow, 9).Style.Fill.BackgroundColor = XLColor.FromColor(ClosedXmlExportStyler.Navy);
        s.Range(totalCostoRow, 1, totalCostoRow, 9).Style.Font.FontColor = XLColor.White;

        // IVA is a formula at a fixed 0.19 of the net total row, and the grand total on the next
        // row adds the two.
        int ivaRow = totalCostoRow + 1;
        s.Cell(ivaRow, 2).Value = "IVA (19%)";
        s.Cell(ivaRow, 2).Style.Font.Bold = true;
        s.Cell(ivaRow, 6).FormulaA1 = $"=F{totalCostoRow}*0.19";
        s.Cell(ivaRow, 8).FormulaA1 = $"=H{totalCostoRow}*0.19";
        s.Range(ivaRow, 1, ivaRow, 9).Style.Font.Bold = true;
        s.Range(ivaRow, 1, ivaRow, 9).Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(241, 245, 249));

        int totalNetoRow = ivaRow + 1;
        s.Cell(totalNetoRow, 2).Value = "TOTAL GENERAL (CON IVA)";
        s.Cell(totalNetoRow, 2).Style.Font.Bold = true;
        s.Cell(totalNetoRow, 6).FormulaA1 = $"=F{totalCostoRow}+F{ivaRow}";
        s.Cell(totalNetoRow, 8).FormulaA1 = $"=H{totalCostoRow}+H{ivaRow}";
        s.Range(totalNetoRow, 1, totalNetoRow, 9).Style.Font.Bold = true;
        s.Range(totalNetoRow, 1, totalNetoRow, 9).Style.Fill.BackgroundColor = XLColor.FromColor(ClosedXmlExportStyler.Blue);
        s.Range(totalNetoRow, 1, totalNetoRow, 9).Style.Font.FontColor = XLColor.White;

        // The styled table covers the header through the grand total row, so the total rows take
        // part in the table styling.
        StyleTable(s, 3, 1, totalNetoRow, 9, "tbl_itemizado_cliente");

        // Formats run from row 4 to the grand total, so title and total rows share their column's
        // format.
        s.Range(4, 4, totalNetoRow, 4).Style.NumberFormat.Format = "#,##0.00";
        s.Range(4, 5, totalNetoRow, 6).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 7, totalNetoRow, 8).Style.NumberFormat.Format = ProjectFmt;
        // En vista CLP ocultamos columnas de equivalencia UF (P.U. UF y TOTAL UF).
        HideIfClp(s, 5);
        HideIfClp(s, 6);
    }

    /// <summary>
    /// Writes the detailed takeoff, one row per takeoff line that has a code or a nonzero quantity.
    /// Quantity expressions become live Excel formulas where possible.
    /// </summary>
    private void ExportCubicacion(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("03_CUBICACION_DETALLE");
        Prep(s);
        Title(s, "03 · CUBICACIÓN DETALLADA", 22);
        Header(s, 3, ["ÍTEM", "TIPO", "CÓDIGO", "DESCRIPCIÓN", "UNIDAD", "CANTIDAD", "MAT UF", "M/O UF", "UNIT UF", "TOTAL UF", "ÁREA", "Q1", "Q2", "Q3", "Q TOTAL EXCEL", "FÓRMULA TOTAL", "MERMA % FILA", "HERR. % FILA", "REDONDEO MULT.", "REDONDEO MODO", "TOTAL UF EXCEL", "TOTAL " + Currency], 1);
        int r = 4;
        // A line with a blank code and zero quantity is skipped. Every other line gets a row.
        foreach (var row in ctx.Cubicacion.Where(x => !string.IsNullOrWhiteSpace(x.Codigo) || x.Cantidad != 0))
        {
            s.Cell(r, 1).Value = row.ItemId;
            s.Cell(r, 2).Value = row.Tipo;
            s.Cell(r, 3).Value = row.Codigo;
            s.Cell(r, 4).Value = row.Descripcion;
            s.Cell(r, 5).Value = row.Unidad;
            s.Cell(r, 6).SetValue(D(row.Cantidad));
            s.Cell(r, 7).SetValue(D(row.MatUf));
            s.Cell(r, 8).SetValue(D(row.MoUf));
            s.Cell(r, 9).SetValue(D(row.UfUnit));
            s.Cell(r, 10).SetValue(D(row.UfTotal));
            s.Cell(r, 11).Value = row.Area;
            // A null expression list is treated as empty. Slots 0–2 go to columns L, M and N, and
            // a missing slot writes an empty cell.
            WriteQuantityExpressionCell(s.Cell(r, 12), (row.QtyExpressions ?? Array.Empty<string>()).ElementAtOrDefault(0) ?? "", r);
            WriteQuantityExpressionCell(s.Cell(r, 13), (row.QtyExpressions ?? Array.Empty<string>()).ElementAtOrDefault(1) ?? "", r);
            WriteQuantityExpressionCell(s.Cell(r, 14), (row.QtyExpressions ?? Array.Empty<string>()).ElementAtOrDefault(2) ?? "", r);
            // Column O (Q TOTAL EXCEL) always sums L–N, so it recomputes when the Q cells change.
            s.Cell(r, 15).FormulaA1 = $"=SUM(L{r}:N{r})";
            WriteQuantityExpressionCell(s.Cell(r, 16), row.TotalExpression, r);
            // A negative override means the row follows the global percentage and is labelled
            // "Global". Otherwise the percentage is divided by 100 so the 0.00% format shows it;
            // for example, 5 becomes 0.05 and is shown as 5.00%.
            if (row.MermaPctOverride < 0)
            {
                s.Cell(r, 17).Value = "Global";
            }
            else
            {
                s.Cell(r, 17).SetValue(D(row.MermaPctOverride / 100m));
            }

            if (row.HerramientasPctOverride < 0)
            {
                s.Cell(r, 18).Value = "Global";
            }
            else
            {
                s.Cell(r, 18).SetValue(D(row.HerramientasPctOverride / 100m));
            }
            s.Cell(r, 19).SetValue(D(row.RedondeoMultiplo));
            s.Cell(r, 20).Value = string.IsNullOrWhiteSpace(row.RedondeoModo) ? "Ninguno" : row.RedondeoModo;
            // Column U recomputes quantity × unit UF in Excel, next to the stored total in column
            // J, so the two can be compared.
            s.Cell(r, 21).FormulaA1 = $"=F{r}*I{r}";
            s.Cell(r, 22).SetValue(D(ToCurrency(row.UfTotal)));
            r++;
        }
        // With no rows, r stays 4 and the table covers just header row 3. Formats are clamped to
        // row 4.
        StyleTable(s, 3, 1, Math.Max(r - 1, 3), 22, "tbl_cubicacion_detalle");
        s.Range(4, 7, Math.Max(r - 1, 4), 10).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 15, Math.Max(r - 1, 4), 15).Style.NumberFormat.Format = "#,##0.###";
        s.Range(4, 17, Math.Max(r - 1, 4), 18).Style.NumberFormat.Format = "0.00%";
        s.Range(4, 21, Math.Max(r - 1, 4), 21).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 22, Math.Max(r - 1, 4), 22).Style.NumberFormat.Format = ProjectFmt;
        // Ocultar columnas de equivalencia UF cuando el usuario eligió vista CLP (conserva fórmulas para analistas).
        foreach (var c in new[] { 7, 8, 9, 10, 21 })
        {
            HideIfClp(s, c);
        }
    }

    /// <summary>
    /// Writes a quantity expression into a cell. A blank expression gives an empty value, a
    /// convertible expression gives a formula, and anything else is kept as literal text so nothing
    /// is lost.
    /// </summary>
    private static void WriteQuantityExpressionCell(IXLCell cell, string? expression, int row)
    {
        var expr = (expression ?? "").Trim();
        if (string.IsNullOrWhiteSpace(expr))
        {
            cell.Value = "";
            return;
        }

        var f = ToExcelQuantityFormula(expr, row);
        if (!string.IsNullOrWhiteSpace(f))
        {
            cell.FormulaA1 = f;
            return;
        }

        cell.Value = expr;
    }

    /// <summary>
    /// Whitelist for expressions: digits, the letters that appear in q/zona references, underscore,
    /// dot, whitespace, arithmetic operators, ^ and parentheses. Any other character means the
    /// expression is not converted.
    /// </summary>
    private static readonly Regex FormulaCharRegex = new(@"^[0-9qQzZoOnNaA_\.\s\+\-\*/\^\(\)]+$", RegexOptions.Compiled);

    private static readonly Regex LetterRegex = new(@"[A-Za-z]", RegexOptions.Compiled);

    /// <summary>
    /// \b on both sides keeps q1 and q_1 while rejecting q12 or aq1. The underscore counts as a
    /// word character, so q_1 matches as one token.
    /// </summary>
    private static readonly Regex[] QRegexes = {
        new(@"\bq_?1\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"\bq_?2\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"\bq_?3\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
    };

    private static readonly Regex[] ZonaRegexes = {
        new(@"\bzona_?1\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"\bzona_?2\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"\bzona_?3\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
    };

    /// <summary>
    /// Turns a row expression into an A1 formula. q1/zona1, q2/zona2 and q3/zona3 map to L, M and N
    /// of the same row. An empty string means the expression cannot be converted.
    /// </summary>
    private static string ToExcelQuantityFormula(string expression, int row)
    {
        // Decimal commas become points before the whitelist check, so "1,5*q1" is read as 1.5×q1.
        var f = expression.Trim().Replace(',', '.');
        if (!FormulaCharRegex.IsMatch(f))
        {
            return "";
        }

        // For example, on row 7, "q1*2+zona_3" becomes "=L7*2+N7".
        string[] cols = { "L", "M", "N" };
        var rest = f;
        for (int i = 0; i < 3; i++)
        {
            var target = cols[i] + row.ToString(CultureInfo.InvariantCulture);
            f = QRegexes[i].Replace(f, target);
            f = ZonaRegexes[i].Replace(f, target);
            // A second copy replaces the references with 0 instead of column names. The inserted
            // "L7" itself contains a letter, so letter checking has to be done on this copy rather
            // than on f.
            rest = QRegexes[i].Replace(rest, "0");
            rest = ZonaRegexes[i].Replace(rest, "0");
        }

        // Any letter left after the reference replacements (for example "qa" or a stray "n") means
        // an unknown name, so no formula is produced.
        if (LetterRegex.IsMatch(rest) || string.IsNullOrWhiteSpace(f))
        {
            return "";
        }

        return "=" + f;
    }

    /// <summary>
    /// Writes one row per APU resource, repeating the parent item's data on each row, with a total
    /// of resource unit cost × item quantity.
    /// </summary>
    private void ExportApu(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("04_APU");
        Prep(s);
        Title(s, "04 · APU PROFESIONAL POR PARTIDA", 16);
        Header(s, 3, ["Ítem", "Partida", "Unidad", "Cantidad", "Tipo", "Código", "Recurso", "UD", "Consumo/Rend.", "Precio UF", "Merma %", "Imprev. %", "HH/u", "Proveedor", "Estado", "Total UF"], 1);
        int r = 4;
        foreach (var apu in ctx.Apus)
        {
            // Links the APU to its itemized row by Id, case-insensitively. With no match, item is
            // null and the APU's own data is used.
            var item = ctx.Itemizado.FirstOrDefault(i => string.Equals(i.Id, apu.ItemId, StringComparison.OrdinalIgnoreCase));
            // Quantity precedence: the APU's own positive quantity, then the linked item's
            // positive quantity, then 1. This keeps column 16 from collapsing to zero.
            var qty = apu.CantidadPartida > 0m ? apu.CantidadPartida : item is not null && item.Cantidad > 0m ? item.Cantidad : 1m;
            // A null resource list is treated as empty. An empty list yields one synthetic
            // resource built from the APU's description, unit, price and status, with a yield of
            // 1.
            var recursos = (apu.Recursos ?? new List<ApuRecursoRow>()).DefaultIfEmpty(new ApuRecursoRow
            {
                Descripcion = apu.Descripcion,
                Unidad = apu.Unidad,
                PrecioUf = apu.PrecioUnitUf,
                Rendimiento = 1,
                Estado = apu.Estado
            });
            foreach (var recurso in recursos)
            {
                s.Cell(r, 1).Value = item?.Item ?? apu.ItemId;
                s.Cell(r, 2).Value = item?.Descripcion ?? apu.Descripcion;
                s.Cell(r, 3).Value = apu.Unidad;
                s.Cell(r, 4).SetValue(D(qty));
                s.Cell(r, 5).Value = recurso.Tipo.ToString();
                s.Cell(r, 6).Value = recurso.CodigoMaterial;
                s.Cell(r, 7).Value = recurso.Descripcion;
                s.Cell(r, 8).Value = recurso.Unidad;
                s.Cell(r, 9).SetValue(D(recurso.Rendimiento));
                s.Cell(r, 10).SetValue(D(recurso.PrecioBaseUf));
                s.Cell(r, 11).SetValue(D(recurso.MermaPct));
                s.Cell(r, 12).SetValue(D(recurso.ImprevistosPct));
                s.Cell(r, 13).SetValue(D(recurso.HHUnitarias));
                s.Cell(r, 14).Value = recurso.Proveedor;
                // A blank status is written as "OK".
                s.Cell(r, 15).Value = string.IsNullOrWhiteSpace(recurso.Estado) ? "OK" : recurso.Estado;
                s.Cell(r, 16).SetValue(D(recurso.CostoUnitUf * qty));
                r++;
            }
        }

        // r is still 4 only when no APU produced any row. A placeholder row is then written so the
        // table has a body.
        if (r == 4)
        {
            s.Cell(r, 1).Value = "Sin APU";
            s.Cell(r, 7).Value = "No existen análisis de precio unitario cargados.";
            r++;
        }

        StyleTable(s, 3, 1, Math.Max(r - 1, 3), 16, "tbl_apu_profesional");
        s.Range(4, 10, Math.Max(r - 1, 4), 10).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 16, Math.Max(r - 1, 4), 16).Style.NumberFormat.Format = UfFmt;
        // Ocultar columnas en UF cuando la vista CLP está activa.
        HideIfClp(s, 10);
        HideIfClp(s, 16);
    }

    /// <summary>
    /// Writes the price list, one row per material, with the material and labor UF values, their
    /// sum, and that sum converted into the project currency.
    /// </summary>
    private void ExportMateriales(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("05_LISTA_PRECIOS");
        Prep(s);
        Title(s, "05 · LISTA DE PRECIOS", 17);
        Header(s, 3, ["CÓDIGO", "DESCRIPCIÓN", "UNIDAD", "CATEGORÍA", "SUBCAT.", "SUBCAT.2", "TIPO INST.", "ESPECIFICACIÓN", "MARCA", "EQUIVALENCIA", "MAT UF", "M/O UF", "TOTAL UF", "TOTAL " + Currency, "PROVEEDOR", "FECHA", "ANTIGÜEDAD DÍAS"], 1);
        int r = 4;
        // Rows follow the order of ctx.Materiales with no filtering.
        foreach (var m in ctx.Materiales)
        {
            s.Cell(r, 1).Value = m.Codigo;
            s.Cell(r, 2).Value = m.Descripcion;
            s.Cell(r, 3).Value = m.Unidad;
            s.Cell(r, 4).Value = m.Categoria;
            s.Cell(r, 5).Value = m.Subcategoria;
            s.Cell(r, 6).Value = m.Subcategoria2;
            s.Cell(r, 7).Value = m.TipoInstalacion;
            s.Cell(r, 8).Value = m.EspecificacionTecnica;
            s.Cell(r, 9).Value = m.Marca;
            s.Cell(r, 10).Value = m.EquivalenciaKey;
            s.Cell(r, 11).SetValue(D(m.MatUf));
            s.Cell(r, 12).SetValue(D(m.MoUf));
            s.Cell(r, 13).SetValue(D(m.MatUf + m.MoUf));
            // Conversion uses the project's UF and dollar values through the conversion service,
            // and the result is stored as a fixed value, not a formula.
            s.Cell(r, 14).SetValue(D(ToCurrency(m.MatUf + m.MoUf)));
            s.Cell(r, 15).Value = m.Proveedor;
            s.Cell(r, 16).Value = m.FechaPrecio == default ? DateTime.Today : m.FechaPrecio;
            s.Cell(r, 17).SetValue(m.PrecioAntiguedadDias);
            r++;
        }
        StyleTable(s, 3, 1, Math.Max(r - 1, 3), 17, "tbl_lista_precios");
        s.Range(4, 11, Math.Max(r - 1, 4), 13).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 14, Math.Max(r - 1, 4), 14).Style.NumberFormat.Format = ProjectFmt;
        // En vista CLP se ocultan columnas de equivalencia UF.
        foreach (var c in new[] { 11, 12, 13 })
        {
            HideIfClp(s, c);
        }
    }

    /// <summary>
    /// Writes the cost sheet. Component rows run from 4 to 10, then the direct cost, risk and
    /// policy-dependent markup rows. Each row holds a UF column and a currency formula tied to B2.
    /// </summary>
    private void ExportHojaCosto(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("06_HOJA_COSTO");
        Prep(s);
        Title(s, "06 · HOJA DE COSTO", 4);
        decimal valorUfClp = Project.ValorUfClp > 0m ? Project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // Column B is the breakdown value passed through ClpToUf, and column C is =B×$B$2, so
        // editing B2 reprices the whole column.
        void WriteCost(IXLWorksheet s, int row, string label, decimal clpValue, string note)
        {
            decimal ufValue = PriceConversion.ClpToUf(clpValue, valorUfClp);
            s.Cell(row, 1).Value = label;
            s.Cell(row, 2).SetValue(D(ufValue));
            s.Cell(row, 3).FormulaA1 = $"=B{row}*$B$2";
            s.Cell(row, 4).Value = note;
        }

        // B2 holds the same reference value in both views. Only the label differs.
        s.Cell(2, 1).Value = MuestraUf ? "VALOR UF REF:" : "FACTOR INTERNO:";
        s.Cell(2, 1).Style.Font.Bold = true;
        s.Cell(2, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        s.Cell(2, 2).SetValue(D(valorUfClp));
        s.Cell(2, 2).Style.Font.Bold = true;
        s.Cell(2, 2).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();

        s.Cell(2, 3).Value = "MONEDA:";
        s.Cell(2, 3).Style.Font.Bold = true;
        s.Cell(2, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        s.Cell(2, 4).Value = Currency;

        Header(s, 3, ["CONCEPTO", "VALOR UF", "VALOR " + Currency, "EXPLICACIÓN / FÓRMULA"], 1);
        var c = Cost();
        WriteCost(s, 4, "Materiales", c.MaterialesUf, "Suma de materiales valorizados");
        WriteCost(s, 5, "Mano de obra", c.ManoObraUf, "Suma de mano de obra valorizada");
        WriteCost(s, 6, "Equipos", c.EquiposUf, "Equipos desde APU / costos complementarios");
        WriteCost(s, 7, "Subcontratos", c.SubcontratosUf, "Subcontratos desde APU");
        WriteCost(s, 8, "Herramientas", c.HerramientasUf, $"Herramientas {Project.HerramientasPct:N2}% cuando aplica");
        WriteCost(s, 9, "Mermas", c.MermasUf, $"Mermas {Project.MermasPct:N2}% cuando aplica");
        WriteCost(s, 10, "Órdenes de cambio", c.OrdenesCambioUf, "OC aprobadas — separadas de subcontratos");
        WriteCost(s, 11, "Costo directo", c.CostoDirectoUf, "=SUM(B4:B10) · Costo base del presupuesto");
        // The direct cost cell B11 is replaced by a live sum of rows 4–10, so edits to those rows
        // flow into it. The other rows keep the values that WriteCost stored.
        s.Cell(11, 2).FormulaA1 = "=SUM(B4:B10)";
        s.Range(11, 1, 11, 4).Style.Font.Bold = true;
        WriteCost(s, 12, $"Riesgo {Project.RiesgoPct:N2}%", c.RiesgoUf, "Imprevistos / riesgo comercial");

        // The two policies write different row sets. The Excel cost policy fills rows 13–22, and
        // the other fills rows 13–21.
        if (Project.PoliticaCostosExcel)
        {
            WriteCost(s, 13, $"Gastos generales {Project.GastosGeneralesPct:N2}%", c.GastosGeneralesUf, "GG sobre Mat+MO+GO");
            WriteCost(s, 14, $"Utilidades {Project.UtilidadPct:N2}%", c.UtilidadAditivaUf, "Utilidad aditiva");
            WriteCost(s, 15, $"VA equipos {Project.ValorAgregadoEquiposPct:N2}%", c.ValorAgregadoEquiposUf, "Valor agregado solo sobre equipos");
            WriteCost(s, 16, "Costo total proyecto", c.CostoProyectoUf, "Ejecución + GG + UT + VA");
            WriteCost(s, 17, "Diferencia por factores", c.DiferenciaFactoresUf, "Venta − costo proyecto");
            WriteCost(s, 18, $"Descuento {Project.DescuentoPct:N2}%", c.DescuentoUf, "Descuento comercial");
            WriteCost(s, 19, "Total venta neto", c.TotalVentaNetoUf, "Total antes de IVA");
            WriteCost(s, 20, $"IVA {Project.IvaPct:N2}%", c.IvaUf, Project.IncluirIvaEnTotal ? "IVA incluido" : "IVA informativo");
            WriteCost(s, 21, "TOTAL VENTA", c.TotalVentaUf, Project.IncluirIvaEnTotal ? "Neto + IVA" : "Neto");
            WriteCost(s, 22, "UF/m²", c.UfM2, "Total venta / m²");
        }
        else
        {
            WriteCost(s, 13, $"Gastos generales {Project.GastosGeneralesPct:N2}%", c.GastosGeneralesUf, "GG sobre costo directo según política");
            WriteCost(s, 14, $"VA equipos {Project.ValorAgregadoEquiposPct:N2}%", c.ValorAgregadoEquiposUf, "Valor agregado solo sobre equipos");
            WriteCost(s, 15, "Subtotal", c.SubtotalUf, "Costo directo + riesgo + GG + VA equipos");
            WriteCost(s, 16, $"Utilidad {Project.UtilidadPct:N2}%", c.UtilidadUf, "Utilidad / margen según política");
            WriteCost(s, 17, $"Descuento {Project.DescuentoPct:N2}%", c.DescuentoUf, "Descuento comercial");
            WriteCost(s, 18, "Total venta neto", c.TotalVentaNetoUf, "Total antes de IVA");
            WriteCost(s, 19, $"IVA {Project.IvaPct:N2}%", c.IvaUf, Project.IncluirIvaEnTotal ? "IVA incluido" : "IVA informativo");
            WriteCost(s, 20, "TOTAL VENTA", c.TotalVentaUf, Project.IncluirIvaEnTotal ? "Neto + IVA" : "Neto");
            WriteCost(s, 21, "UF/m²", c.UfM2, "Total venta / m²");
        }

        // Must match the last row written by the branch above, or the table and formats will not
        // cover it.
        int lastRow = Project.PoliticaCostosExcel ? 22 : 21;
        StyleTable(s, 3, 1, lastRow, 4, "tbl_hoja_costo");
        s.Range(4, 2, lastRow, 2).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 3, lastRow, 3).Style.NumberFormat.Format = ProjectFmt;
        // En vista CLP ocultar la columna VALOR UF (conserva fórmulas por si se revierte).
        HideIfClp(s, 2);
    }

    /// <summary>
    /// Writes the final review: a status block on rows 3–7, then one row per issue starting at row
    /// 10 under a header on row 9.
    /// </summary>
    private void ExportRevisionFinal(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("08_REVISION_FINAL");
        Prep(s);
        Title(s, "08 · REVISIÓN FINAL DEL PRESUPUESTO", 9);
        var review = Review();
        Info(s, 3, "Estado", review.ReadyToExport ? "LISTO" : "BLOQUEADO");
        Info(s, 4, "Bloqueantes", review.BlockingCount);
        Info(s, 5, "Críticos", review.CriticalCount);
        Info(s, 6, "Advertencias", review.WarningCount);
        // The percentage is divided by 100 so the 0% format shows it; for example, 85 becomes 0.85
        // and is shown as 85%.
        Info(s, 7, "Confianza", review.ConfidencePct / 100m, "0%");
        Header(s, 9, ["Nivel", "Checklist", "Ítem", "Partida", "Código", "Descripción", "Cantidad", "Problema", "Recomendación"], 1);
        int r = 10;
        foreach (var issue in review.Issues)
        {
            s.Cell(r, 1).Value = issue.SeverityText;
            s.Cell(r, 2).Value = issue.CategoryText;
            s.Cell(r, 3).Value = issue.Item;
            s.Cell(r, 4).Value = issue.Partida;
            s.Cell(r, 5).Value = issue.Codigo;
            s.Cell(r, 6).Value = issue.Descripcion;
            s.Cell(r, 7).Value = issue.Count;
            s.Cell(r, 8).Value = issue.Problem;
            s.Cell(r, 9).Value = issue.Recommendation;
            r++;
        }
        // With no issues, one "OK" row keeps the table non-empty.
        if (review.Issues.Count == 0)
        {
            s.Cell(r, 1).Value = "OK";
            s.Cell(r, 2).Value = "Sin hallazgos";
            s.Cell(r, 8).Value = "No hay problemas críticos ni advertencias para exportar.";
            r++;
        }
        // The Math.Max call keeps the table range at least at the header row.
        StyleTable(s, 9, 1, Math.Max(9, r - 1), 9, "tbl_revision_final");
    }

    /// <summary>
    /// Writes the client offer summary: offer data, a per-area breakdown with share percentages,
    /// and a product/brand list.
    /// </summary>
    private void ExportOfertaCliente(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("09_OFERTA_CLIENTE");
        Prep(s);
        Title(s, "09 · OFERTA CLIENTE", 8);
        var c = Cost();
        // A positive net amount set on the offer overrides the computed net sale total.
        decimal total = ctx.OfferNetAmountUf > 0m ? ctx.OfferNetAmountUf : c.TotalVentaNetoUf;
        decimal valorUfClp = Project.ValorUfClp > 0m ? Project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        decimal totalUf = PriceConversion.ClpToUf(total, valorUfClp);
        int r = 3;
        Info(s, r++, "Proyecto", ctx.ProjectTitle);
        Info(s, r++, "Cliente", ctx.ClientName);
        Info(s, r++, "Fecha", Offer.OfferDate == default ? DateTime.Today : Offer.OfferDate);
        Info(s, r++, "N° oferta", Offer.OfferNumber);
        Info(s, r++, "Revisión", Offer.RevisionTag);
        // UF view shows the amount in both UF and currency. CLP view shows only the currency line.
        if (MuestraUf)
        {
            Info(s, r++, "Monto neto UF", totalUf, UfFmt);
            Info(s, r++, "Monto neto " + Currency, total, ProjectFmt);
        }
        else
        {
            Info(s, r++, "Monto neto $", total, ProjectFmt);
        }
        Info(s, r++, "IVA", Offer.IncludeIvaNote ? "Se debe agregar IVA cuando corresponda" : "Según condiciones comerciales");
        Info(s, r++, "Plazo ejecución", string.IsNullOrWhiteSpace(Offer.ProjectDuration) ? "Por definir" : Offer.ProjectDuration);
        Info(s, r++, "Validez", $"{Offer.ValidityDays} días");
        Info(s, r++, "Estado", ctx.BudgetStatus);
        r += 2;
        s.Cell(r++, 1).Value = "Resumen por áreas";
        Header(s, r, ["ÁREA", "TOTAL UF", "TOTAL " + Currency, "%"], 1);
        int hr = r++;
        // When the takeoff yields no areas, one "General" area carrying the full total is added so
        // the table has a row. The returned collection must therefore accept Add.
        var areas = budgetCalculation.GetAreaTotals(ctx.Cubicacion);
        if (areas.Count == 0)
        {
            areas.Add(("General", total));
        }

        // Each area's share is its total divided by the sum of all area totals; for example, areas
        // of 300 and 100 give 75% and 25%. If the sum is zero or below, each area is written as
        // 100%.
        decimal totalArea = areas.Sum(a => a.Total);
        foreach (var a in areas)
        {
            decimal areaUf = PriceConversion.ClpToUf(a.Total, valorUfClp);
            s.Cell(r, 1).Value = a.Area;
            s.Cell(r, 2).SetValue(D(areaUf));
            s.Cell(r, 3).SetValue(D(a.Total));
            s.Cell(r, 4).SetValue(D(totalArea > 0m ? a.Total / totalArea : 1m));
            r++;
        }
        StyleTable(s, hr, 1, Math.Max(hr, r - 1), 4, "tbl_oferta_areas");
        s.Range(hr + 1, 2, Math.Max(r - 1, hr + 1), 2).Style.NumberFormat.Format = UfFmt;
        s.Range(hr + 1, 3, Math.Max(r - 1, hr + 1), 3).Style.NumberFormat.Format = ProjectFmt;
        s.Range(hr + 1, 4, Math.Max(r - 1, hr + 1), 4).Style.NumberFormat.Format = "0.00%";
        HideIfClp(s, 2);

        r += 2;
        s.Cell(r++, 1).Value = "Marcas y especificaciones";
        Header(s, r, ["CATEGORÍA", "MARCA", "ESPECIFICACIÓN", "ESTADO"], 1);
        int mh = r++;
        // A null product list is treated as empty, and an empty list yields one "Por definir"
        // placeholder row.
        foreach (var p in (Offer.Productos ?? new List<OfferProductSpecificationRow>()).DefaultIfEmpty(new OfferProductSpecificationRow { Categoria = "Productos", Marca = "Por definir", Especificacion = "Editar en oferta PDF" }))
        {
            s.Cell(r, 1).Value = p.Categoria;
            s.Cell(r, 2).Value = p.Marca;
            s.Cell(r, 3).Value = p.Especificacion;
            s.Cell(r, 4).Value = "Editable";
            r++;
        }
        StyleTable(s, mh, 1, Math.Max(mh, r - 1), 4, "tbl_oferta_productos");
    }

    /// <summary>
    /// Writes one audit row per traced price returned by the traceability service, or a placeholder
    /// row when it returns none.
    /// </summary>
    private void ExportAuditoriaPrecios(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("10_AUDITORIA_PRECIOS");
        Prep(s);
        Title(s, "10 · AUDITORÍA DE PRECIOS", 13);
        Header(s, 3, ["Estado", "Código", "Descripción", "Unidad", "Precio UF", "Moneda", "UF usada CLP", "Proveedor", "Origen", "Fecha precio", "Usuario", "Usado en", "Observación"], 1);
        int r = 4;
        // The exporting user is passed in so the service can fill the user column.
        foreach (var t in priceTraceability.Build(ctx.Materiales, ctx.Cubicacion, ctx.Apus, Project, ctx.ExportedBy))
        {
            s.Cell(r, 1).Value = t.EstadoTexto;
            s.Cell(r, 2).Value = t.Codigo;
            s.Cell(r, 3).Value = t.Descripcion;
            s.Cell(r, 4).Value = t.Unidad;
            s.Cell(r, 5).SetValue(D(t.PrecioUf));
            s.Cell(r, 6).Value = t.Moneda;
            s.Cell(r, 7).SetValue(D(t.UfUsadaClp));
            s.Cell(r, 8).Value = t.Proveedor;
            s.Cell(r, 9).Value = t.Origen;
            s.Cell(r, 10).Value = t.FechaPrecio;
            s.Cell(r, 11).Value = t.Usuario;
            s.Cell(r, 12).Value = t.UsadoEn;
            s.Cell(r, 13).Value = t.Observacion;
            r++;
        }
        // r == 4 means the service returned nothing, so an "OK" placeholder row is written.
        if (r == 4)
        {
            s.Cell(r, 1).Value = "OK";
            s.Cell(r, 3).Value = "No hay precios usados para auditar.";
            r++;
        }
        StyleTable(s, 3, 1, Math.Max(3, r - 1), 13, "tbl_auditoria_precios");
        s.Range(4, 5, Math.Max(r - 1, 4), 5).Style.NumberFormat.Format = UfFmt;
        // Ocultar columnas de equivalencia UF en vista CLP.
        HideIfClp(s, 5);
        HideIfClp(s, 7);
    }

    /// <summary>
    /// Writes the consolidated purchase/quote sheet: one row per material line built from the
    /// takeoff and price list.
    /// </summary>
    private void ExportFormatoCompra(XLWorkbook wb)
    {
        var s = wb.Worksheets.Add("11_FORMATO_COMPRA");
        Prep(s);
        Title(s, "11 · FORMATO DE COMPRA / COTIZACIÓN", 13);
        Header(s, 3, ["CÓDIGO", "DESCRIPCIÓN", "UNIDAD", "CATEGORÍA", "CANT. NETA", "TOL. %", "CANT. COMPRA", "PRECIO UF", "TOTAL NETO UF", "TOTAL COMPRA UF", "TOTAL " + Currency, "LÍNEAS", "OBSERVACIÓN"], 1);
        int r = 4;
        // The global waste percentage from the un-enriched settings is passed to the purchase list
        // builder.
        foreach (var m in purchaseList.Build(ctx.Cubicacion, ctx.Materiales, Settings.MermasPct))
        {
            s.Cell(r, 1).Value = m.Codigo;
            s.Cell(r, 2).Value = m.Descripcion;
            s.Cell(r, 3).Value = m.Unidad;
            s.Cell(r, 4).Value = m.Categoria;
            s.Cell(r, 5).SetValue(D(m.CantidadNeta));
            // The tolerance is divided by 100 so the percent format shows it; for example, 10
            // becomes 0.10 and is shown as 10.00%.
            s.Cell(r, 6).SetValue(D(m.ToleranciaPct / 100m));
            s.Cell(r, 7).SetValue(D(m.CantidadCompra));
            s.Cell(r, 8).SetValue(D(m.MatUfUnitario));
            s.Cell(r, 9).SetValue(D(m.TotalNetoUf));
            s.Cell(r, 10).SetValue(D(m.TotalCompraUf));
            s.Cell(r, 11).SetValue(D(ToCurrency(m.TotalCompraUf)));
            s.Cell(r, 12).SetValue(m.Lineas);
            s.Cell(r, 13).Value = "Completar proveedor / fecha de entrega";
            r++;
        }
        if (r == 4)
        {
            s.Cell(r, 1).Value = "Sin materiales para compra";
            s.Cell(r, 2).Value = "Agrega cubicación con códigos de material para generar este formato.";
            r++;
        }
        StyleTable(s, 3, 1, Math.Max(r - 1, 3), 13, "tbl_formato_compra");
        // Columns 5–7 get the quantity format first, and then column 6 is overwritten with the
        // percent format. Swapping these two lines would show the tolerance as a plain number.
        s.Range(4, 5, Math.Max(r - 1, 4), 7).Style.NumberFormat.Format = "#,##0.###";
        s.Range(4, 6, Math.Max(r - 1, 4), 6).Style.NumberFormat.Format = "0.00%";
        s.Range(4, 8, Math.Max(r - 1, 4), 10).Style.NumberFormat.Format = UfFmt;
        s.Range(4, 11, Math.Max(r - 1, 4), 11).Style.NumberFormat.Format = ProjectFmt;
        // En vista CLP ocultar precios unitarios/totales en UF (conserva fórmulas).
        foreach (var c in new[] { 8, 9, 10 })
        {
            HideIfClp(s, c);
        }
    }

    /// <summary>
    /// Maps the builder's output into the private row type used by ExportItemizadoCliente. It uses
    /// the cached cost breakdown, so the rows agree with the cost sheet.
    /// </summary>
    private List<OfferItemizadoClienteRow> BuildOfferRows()
    {
        var c = Cost();
        return OfferClienteRowBuilder.Build(ctx.Itemizado, c, ctx.OfferNetAmountUf, ctx.ProjectTitle)
            .Select(r => new OfferItemizadoClienteRow
            {
                Item = r.Item,
                Descripcion = r.Descripcion,
                Unidad = r.Unidad,
                Cantidad = r.Cantidad,
                TotalUf = r.TotalUf,
                EsTitulo = r.EsTitulo,
                Observaciones = r.Observaciones
            })
            .ToList();
    }

    /// <summary>
    /// Row shape for the client itemization. String members default to empty, so the cells they
    /// fill are never null.
    /// </summary>
    private sealed class OfferItemizadoClienteRow
    {
        public string Item { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public decimal Cantidad { get; set; }
        public decimal TotalUf { get; set; }
        public bool EsTitulo { get; set; }
        public string Observaciones { get; set; } = "";
    }

    /// <summary>
    /// Reports the most recent status change by date as "dd/MM/yyyy HH:mm · status", or "Sin
    /// historial" when there is none.
    /// </summary>
    private string LastStatusChangeText()
    {
        var row = Project.HistorialEstados.OrderByDescending(x => x.Fecha).FirstOrDefault();
        return row is null ? "Sin historial" : $"{row.Fecha:dd/MM/yyyy HH:mm} · {row.EstadoNuevo}";
    }

    /// <summary>
    /// Returns the note of the same most recent entry, or an empty string when the history is empty
    /// or the note is null.
    /// </summary>
    private string LastStatusNote() => Project.HistorialEstados.OrderByDescending(x => x.Fecha).FirstOrDefault()?.Nota ?? "";
}
