/*
 * Exports each offer document from one small project and checks the text read back from each file:
 * the dossier PDF, the project workbook, the offer letters and summaries in every template, the
 * open-items workbook and the Word letter. The amounts follow from one takeoff line of 120 m at $
 * 850 material plus $ 300 labour, which gives $ 138,000, and a UF value of $ 39,000.
 */
using Xunit;

namespace MileTo.Tests;

/// <summary>The offer documents the export screen writes from the project's export context.</summary>
public class ExportOfferTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own backend and session.
    /// </summary>
    private readonly ExportTestProject project = new();

    /// <summary>
    /// Builds a fresh context and lets the test change its settings before export. It writes into a
    /// new temporary folder and reads the file back by its extension; anything other than .pdf and
    /// .xlsx is read as Word.
    /// </summary>
    private string Write(Action<ExportProjectContext, string> export, string extension, Action<ExportProjectContext>? change = null)
    {
        var context = project.Context();
        change?.Invoke(context);
        var path = ExportTestProject.NewPath(extension);
        export(context, path);
        return extension == ".pdf" ? ExportTestProject.PdfText(path)
            : extension == ".xlsx" ? ExportTestProject.ExcelText(path) : ExportTestProject.WordText(path);
    }

    [Fact]
    public void ProjectPdf_PrintsTheDossier_InUf_WithPageFooters()
    {
        var text = Write(project.Services.PdfExporter.Export, ".pdf");

        Assert.Contains($"para el proyecto '{ExportTestProject.Name}'", text);
        // 138,000 / 39,000 = 3.538…, which the dossier prints to two decimals as 3.54.
        Assert.Contains($"1.1 GL {ExportTestProject.Partida} 3.54 TOTAL NETO OFERTADO 3.54", text);
        Assert.Contains("3.54 UF 100%", text); // Annex B: the area's share of the net offer
        Assert.Contains("Costo + Markup (motor)", text); // Modalidad de Contrato: the closing policy by its Spanish name
        // Both footers appear only if the dossier runs to exactly two pages.
        Assert.Contains("Página 1 de 2", text);
        Assert.Contains("Página 2 de 2", text);
    }

    [Fact]
    public void ProjectExcel_HoldsItemizado_Takeoff_AndCosts()
    {
        var text = Write(project.Services.ExcelExporter.Export, ".xlsx");

        Assert.Contains(ExportTestProject.Client, text);
        Assert.Contains(ExportTestProject.Partida, text);
        Assert.Contains(ExportTestProject.Material, text);
        Assert.Contains("$ 138,000", text);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void OfferLetterPdf_EachTemplate_NamesProjectClientAndNetAmount(int template)
    {
        // The letter's template comes from TemplateOption, while the summary tests below set
        // ExcelTemplateOption.
        var text = Write(project.Services.OfferLetterPdfExporter.Export, ".pdf", c => c.OfferSettings.TemplateOption = template);

        Assert.Contains(ExportTestProject.Name, text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(ExportTestProject.Client, text);
        Assert.Contains("OF-123", text);
        Assert.Contains("$ 138,000", text);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void OfferSummaryPdf_EachTemplate_ListsPartidasAndTotals(int template)
    {
        var text = Write(project.Services.OfferSummaryPdfExporter.Export, ".pdf", c => c.OfferSettings.ExcelTemplateOption = template);

        Assert.Contains(ExportTestProject.Client, text);
        Assert.Contains(ExportTestProject.Partida, text);
        // 164,220 is 138,000 × 1.19.
        Assert.Contains("$ 164,220", text);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void OfferSummaryExcel_EachTemplate_ListsPartidasAndTotals(int template)
    {
        var text = Write(project.Services.OfferSummaryExcelExporter.Export, ".xlsx", c => c.OfferSettings.ExcelTemplateOption = template);

        Assert.Contains(ExportTestProject.Chapter, text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(ExportTestProject.Partida, text);
        Assert.Contains("$ 164,220", text);
    }

    [Fact]
    public void SolvozoSummaryExcel_ListsPartidasAndTotals()
    {
        var text = Write(project.Services.SolvozoOfferSummaryExcelExporter.Export, ".xlsx");

        Assert.Contains(ExportTestProject.Client, text);
        Assert.Contains(ExportTestProject.Partida, text);
        Assert.Contains("$ 164,220", text);
    }

    [Fact]
    public void OpenItemsExcel_SpreadsThePartidaSaleOverItsMaterials_InPesos()
    {
        var lines = Write(project.Services.PartidasAbiertasExcelExporter.Export, ".xlsx").Split('\n');

        Assert.Contains(ExportTestProject.Material, lines);
        // Partida unit and total sale, then the material's costs and its unit and total sale.
        Assert.Equal(["$ 138,000", "$ 138,000", "CAB-25"], lines.SkipWhile(l => l != ExportTestProject.Partida).Skip(3).Take(3));
        // $ 1,150 is the material's $ 850 plus $ 300 labour per metre.
        Assert.Contains("$ 1,150", lines);
        Assert.Equal(["TOTAL NETO:", "$ 138,000"], lines.SkipWhile(l => l != "TOTAL NETO:").Take(2));
    }

    [Fact]
    public void PresentationLetterWord_NamesTheWorkAndTheNetAmount()
    {
        var text = Write(project.Services.WordLetterExporter.Export, ".docx");

        Assert.Contains("EDIFICIO LOS AROMOS", text);
        Assert.Contains(ExportTestProject.Client, text);
        Assert.Contains("OF-123", text);
        Assert.Contains("$ 138,000", text);
    }
}
