/*
 * Exports takeoff reports, a revision comparison, the purchase documents, a monthly payment
 * statement and an APU sheet from the same small project as the offer tests, and checks the text
 * read back from each file. The revision tests take a snapshot, change the session and then
 * compare. The payment statement is assembled the way its screen does, from the itemizado page
 * rows. Some PDFs print dot thousands separators and the workbooks print commas, and each
 * assertion uses the form its document prints.
 */
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;
using Xunit;

namespace MileTo.Tests;

/// <summary>Takeoff reports, from the same export context as the offer documents.</summary>
public class ExportTakeoffTests
{
    private readonly ExportTestProject project = new();

    [Fact]
    public void TakeoffPdf_DetailsEachPartidasMaterials_AndAreaTotals()
    {
        var path = ExportTestProject.NewPath(".pdf");
        project.Services.CubicacionReportPdfExporter.Export(project.Context(), path);
        var text = ExportTestProject.PdfText(path);

        Assert.Contains($"PARTIDA 1.1 · {ExportTestProject.Partida}", text);
        Assert.Contains($"General CAB-25 m {ExportTestProject.Material} 120", text);
        // $ 138,060 equals 3.54 × 39,000, the two-decimal UF total turned back into pesos, rather
        // than the $ 138,000 of the takeoff line itself.
        Assert.Contains("TOTAL GENERAL CUBICACIÓN 1 1 $ 138,060 CLP", text);
        // "de 3" requires the report to run to three pages.
        Assert.Contains("Página 2 de 3", text);
    }

    [Fact]
    public void TakeoffExcel_ListsTheTakeoffLines_AndAreaSummary()
    {
        var path = ExportTestProject.NewPath(".xlsx");
        project.Services.CubicacionReportExcelExporter.Export(project.Context(), path);
        var text = ExportTestProject.ExcelText(path);

        Assert.Contains($"Proyecto: {ExportTestProject.Name}", text);
        Assert.Contains(ExportTestProject.Material, text);
        Assert.Contains("$ 138,060", text);
    }

    [Fact]
    public void ScTechnicalExcel_AndLoadTable_ReportTheBoardsCircuits()
    {
        // The board, with one circuit and one fixture line, is added before any context is built,
        // so both workbooks see it.
        project.Session.CubicacionSC.Add(new CuadroCargaSCRow
        {
            Nombre = "TDA-1", Descripcion = "Tablero piso 1",
            Circuitos = [new CircuitoSCRow { Descripcion = "Alumbrado hall", DistanciaTablero = 12m, LargoCircuito = 30m, PotenciaW = 800m, Artefactos = [new ArtefactoSCRow { Nombre = "Foco LED", Cantidad = 6 }] }]
        });
        var report = ExportTestProject.NewPath(".xlsx");
        var loads = ExportTestProject.NewPath(".xlsx");
        project.Services.CubicacionSCReportExcelExporter.Export(project.Context(), report);
        // The same exporter writes two files, the technical report and the load table from
        // ExportCuadroCargasSec, and both must list the circuit.
        project.Services.CubicacionSCReportExcelExporter.ExportCuadroCargasSec(project.Context(), loads);

        var text = ExportTestProject.ExcelText(report);
        Assert.Contains("Alumbrado hall", text);
        Assert.Contains("CONDUCTOR H07V-U 4mm2", text);
        Assert.Contains("Foco LED x6", text);
        Assert.Contains("Alumbrado hall", ExportTestProject.ExcelText(loads));
    }
}

/// <summary>The version screen's comparison of a saved revision with the current project.</summary>
public class ExportRevisionDiffTests
{
    private readonly ExportTestProject project = new();

    /// <summary>
    /// The baseline snapshot is taken before the changes. Raising the takeoff quantity from 120 to
    /// 150 reprices partida 1.1, and adding row 1.2 creates a new partida. Each call mutates the
    /// session, so a second call on the same instance would start from an already changed baseline.
    /// </summary>
    private BudgetVersionComparisonSummary Compare()
    {
        var baseline = BudgetVersionData.FromProjectFileData(project.Session.CreateSnapshot());
        project.Session.Cubicacion[0].Cantidad = 150m;
        project.Session.Itemizado.Add(new ItemizadoRow { Id = "1.2", Item = "1.2", ParentId = "1", NivelJerarquico = 1, Descripcion = "Tablero distribución", Unidad = "UN", Cantidad = 2m });
        return project.Services.VersionComparison.Compare(baseline, project.Session.CreateSnapshot(), "Rev 0", "Rev 1");
    }

    [Fact]
    public void DiffPdf_ShowsChangedAndNewPartidas()
    {
        var path = ExportTestProject.NewPath(".pdf");
        project.Services.RevisionDiffPdfExporter.Export(Compare(), path);
        var text = ExportTestProject.PdfText(path);

        Assert.Contains("Rev 0 vs Rev 1", text);
        Assert.Contains("CAMBIO P.U.", text);
        Assert.Contains("Tablero distribución", text);
        // The increase is 172,575 − 138,060 = 34,515.
        Assert.Contains("TOTALES COMPARATIVOS: $ 138.060 $ 172.575 +$34.515", text);
    }

    [Fact]
    public void DiffExcel_ShowsChangedAndNewPartidas()
    {
        var path = ExportTestProject.NewPath(".xlsx");
        project.Services.RevisionDiffExcelExporter.Export(Compare(), path);
        var text = ExportTestProject.ExcelText(path);

        Assert.Contains(ExportTestProject.Partida, text);
        Assert.Contains("MAYOR METRAJE", text);
        Assert.Contains("+$ 34,515", text);
    }

    [Fact]
    public void DiffExcel_RequestsOnlyTheIncreaseOfARepricedPartida()
    {
        var path = ExportTestProject.NewPath(".xlsx");
        project.Services.RevisionDiffExcelExporter.Export(Compare(), path);
        var lines = ExportTestProject.ExcelText(path).Split('\n');

        // Partida 1.1 keeps its quantity of 1 GL while its price rises by $ 34,515.
        Assert.Equal(["TOTAL ADICIONALES APROBACIÓN:", "$ 34,515"], lines.SkipWhile(l => l != "TOTAL ADICIONALES APROBACIÓN:").Take(2));
    }
}

/// <summary>The purchase screen's list, request for quotation and purchase order.</summary>
public class ExportPurchaseListTests
{
    [Fact]
    public void PurchaseListExcel_RfqAndOrder_CarryTheMaterialToBuy()
    {
        var project = new ExportTestProject();
        // Builds the rows from the takeoff and the materials without category defaults. All three
        // requests share the 5 % tolerance, and only the list request also receives the UF value.
        var rows = project.Services.PurchaseList.Build(project.Session.Cubicacion, project.Session.Materiales, null, useCategoryDefaults: false);
        var list = ExportTestProject.NewPath(".xlsx");
        var rfq = ExportTestProject.NewPath(".xlsx");
        var order = ExportTestProject.NewPath(".xlsx");

        project.Services.PurchaseListExcel.Export(list, new PurchaseListExcelRequest(ExportTestProject.Name, 5m, rows, false, project.Session.ValorUfClp));
        project.Services.PurchaseListExcel.ExportRfq(rfq, new PurchaseListRfqRequest(ExportTestProject.Name, "Electro Sur SpA", 5m, rows));
        project.Services.PurchaseListExcel.ExportPurchaseOrder(order, new PurchaseOrderExcelRequest(ExportTestProject.Name, "Cables del Sur", "Electro Sur SpA", 5m, rows));

        Assert.Contains("$ 107,100", ExportTestProject.ExcelText(list)); // 126 m (120 + 5%) at $ 850
        Assert.Contains(ExportTestProject.Material, ExportTestProject.ExcelText(rfq));
        Assert.Contains("Cables del Sur", ExportTestProject.ExcelText(order));
    }
}

/// <summary>A month's payment statement, built as the payment statement screen builds it.</summary>
public class ExportPaymentStatementTests
{
    private readonly ExportTestProject project = new();

    private EstadoPagoExportRequest Request()
    {
        // The payment statement's services are not AppServices properties, so they are resolved
        // from the provider directly.
        var sp = project.Services.ServiceProvider;
        var config = project.Session.EstadoPagoConfig;
        // Month 3 of the configured year, with 40 % progress on partida 1.1. It is added to the
        // session before the page rows are built, and the session's month list is passed to the
        // builder as the history.
        var month = new EstadoPagoMesRow { Id = EstadoPagoMesRow.BuildId(config.Anio, 3), Anio = config.Anio, Mes = 3, Folio = EstadoPagoMesRow.BuildFolio(config.Anio, 3), AvancesPorItem = new() { ["1.1"] = 40m } };
        project.Session.EstadoPagoMeses.Add(month);
        var rows = sp.GetRequiredService<IItemizadoWorkspaceService>().BuildPageState(sp.GetRequiredService<ItemizadoPresenter>(), project.Session).Rows;
        // Title rows are dropped. Each partida passes its id, item, description, UF total, unit,
        // quantity and UF unit price to the builder.
        var partidas = rows.Where(r => !r.EsTitulo).Select(r => new EstadoPagoPartidaInput(r.Id, r.Item, r.Descripcion, r.TotalUf, r.Unidad, r.Cantidad, r.UnitPriceUf)).ToList();
        return EstadoPagoExportBuilder.Build(ExportTestProject.Name, config, month, [new("1 · " + ExportTestProject.Chapter, partidas)],
            project.Session.EstadoPagoMeses, "Ana Pérez", AppClock.Now, "CLP", project.Session.ValorUfClp)!;
    }

    [Fact]
    public void PaymentStatementPdf_ShowsTheMonthsProgressAndAmountDue()
    {
        var request = Request();
        var path = ExportTestProject.NewPath(".pdf");
        project.Services.ServiceProvider.GetRequiredService<IEstadoPagoPdfExporter>().Export(request, path);
        var text = ExportTestProject.PdfText(path);

        Assert.Contains(request.Mes.Folio, text);
        // The month's 40,0 % of $ 138.002 is 55,200.8, which is printed as $ 55.201.
        Assert.Contains($"1.1 {ExportTestProject.Partida} $ 138.002 0,0 % 40,0 % $ 55.201", text);
        Assert.Contains("TOTAL A PAGAR $ 55.835", text);
    }

    [Fact]
    public void PaymentStatementExcel_ShowsTheMonthsProgressAndAmountDue()
    {
        var request = Request();
        var path = ExportTestProject.NewPath(".xlsx");
        project.Services.ServiceProvider.GetRequiredService<IEstadoPagoExcelExporter>().Export(request, path);
        var lines = ExportTestProject.ExcelText(path).Split('\n');

        Assert.Contains(ExportTestProject.Partida, lines);
        Assert.Equal(["TOTAL A PAGAR", "$ 55,835"], lines.SkipWhile(l => l != "TOTAL A PAGAR").Take(2));
    }
}

/// <summary>The APU sheet dialog's PDF and Excel of one partida's unit price analysis.</summary>
public class ExportApuFichaTests
{
    private static ApuFichaDocumentData Ficha()
    {
        var project = new ExportTestProject();
        // The sheet data comes from the session's first APU for partida 1.1 at 1 GL, with both
        // peso amounts set to 138,000.
        return ApuFichaDocumentData.Create(project.Session, project.Session.Apus[0], "1.1", ExportTestProject.Partida, "GL", 1m, 138_000m, 138_000m);
    }

    [Fact]
    public void ApuPdf_ShowsResourcesAndPriceStructure()
    {
        var path = ExportTestProject.NewPath(".pdf");
        QuestPdfApuFichaExporter.Export(Ficha(), path);
        var text = ExportTestProject.PdfText(path);

        // 120 m at $ 850 is $ 102,000, and 102,000 / 39,000 = 2.615 UF.
        Assert.Contains($"CAB-25 {ExportTestProject.Material} m 120.0000 $ 850 $ 102,000 2.615", text);
        // 138,000 / 39,000 = 3.538 UF, printed to three decimals on this sheet.
        Assert.Contains("PRECIO UNITARIO DE VENTA OFERTA (P.U.) OFERTA $ 138,000 3.538 UF", text);
    }

    [Fact]
    public void ApuExcel_ShowsResourcesAndPriceStructure()
    {
        var path = ExportTestProject.NewPath(".xlsx");
        ApuFichaExcelExporter.Export(Ficha(), path);
        var text = ExportTestProject.ExcelText(path);

        Assert.Contains($"[1.1] {ExportTestProject.Partida}", text);
        Assert.Contains("$ 102,000", text);
        Assert.Contains("3.538 UF", text);
    }
}
