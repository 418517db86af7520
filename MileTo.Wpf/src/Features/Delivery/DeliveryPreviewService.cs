/*
 * Runs the document exporters either into a fresh temporary folder for previews or into a chosen
 * folder for delivery. Exporter exceptions and missing output files become failed
 * DeliveryExportResult values with a user-facing message. Each export runs through Task.Run, and
 * ExportAllAsync awaits them one at a time in the order given. Previews are written under the temp
 * path in MileTo\Preview\<guid>; at the start of each preview, preview folders created more than
 * 24 hours earlier are deleted on a best-effort basis.
 */
using System.IO;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Delivery;

/// <summary>
/// Generates real document previews (PDF/XLSX) to temporary files and opens them in the system viewer.
/// Reuses the existing IPdfProjectExporter/IExcelProjectExporter exporters to guarantee complete fidelity.
/// </summary>
public sealed class DeliveryPreviewService
{
    private readonly IFileOpenService fileOpener;
    private readonly IPdfProjectExporter pdfExporter;
    private readonly IExcelProjectExporter excelExporter;
    private readonly IPresentationLetterDocxExporter wordLetterExporter;
    private readonly ICubicacionReportExcelExporter cubReportExcel;
    private readonly ICubicacionReportPdfExporter cubReportPdf;
    private readonly ICubicacionSCReportExcelExporter cubScReportExcel;
    private readonly IOfferLetterPdfExporter offerLetterExporter;
    /// <summary>
    /// The three optional exporters are declared nullable but are filled with defaults in the
    /// constructor, so they are non-null after construction; this is why their calls use the !
    /// operator.
    /// </summary>
    private readonly ISolvozoOfferSummaryExcelExporter? summaryExcelExporter;
    private readonly IOfferSummaryPdfExporter? summaryPdfExporter;
    private readonly IPartidasAbiertasExcelExporter? partidasAbiertasExporter;

    public DeliveryPreviewService(
        IFileOpenService fileOpener,
        IPdfProjectExporter pdfExporter,
        IExcelProjectExporter excelExporter,
        IPresentationLetterDocxExporter wordLetterExporter,
        ICubicacionReportExcelExporter cubReportExcel,
        ICubicacionReportPdfExporter cubReportPdf,
        ICubicacionSCReportExcelExporter cubScReportExcel,
        IOfferLetterPdfExporter offerLetterExporter,
        ISolvozoOfferSummaryExcelExporter? summaryExcelExporter = null,
        IOfferSummaryPdfExporter? summaryPdfExporter = null,
        IPartidasAbiertasExcelExporter? partidasAbiertasExporter = null)
    {
        // Only fileOpener is checked for null here; the other required exporters are stored as
        // passed.
        this.fileOpener = fileOpener ?? throw new ArgumentNullException(nameof(fileOpener));
        this.pdfExporter = pdfExporter;
        this.excelExporter = excelExporter;
        this.wordLetterExporter = wordLetterExporter;
        this.cubReportExcel = cubReportExcel;
        this.cubReportPdf = cubReportPdf;
        this.cubScReportExcel = cubScReportExcel;
        this.offerLetterExporter = offerLetterExporter;
        // When no instance is injected, a concrete default is created.
        this.summaryExcelExporter = summaryExcelExporter ?? new SolvozoOfferSummaryExcelExporter();
        this.summaryPdfExporter = summaryPdfExporter ?? new QuestPdfOfferSummaryExporter();
        this.partidasAbiertasExporter = partidasAbiertasExporter ?? new PartidasAbiertasExcelExporter();
    }

    /// <summary>
    /// Generates a temporary preview file for the chosen documentId (default OfferLetter).
    /// Returns the result with the path of the generated file; optionally opens it externally.
    /// </summary>
    public async Task<DeliveryExportResult> GeneratePreviewAsync(ExportProjectContext ctx, string documentId = "OfferLetter", bool openExternally = false)
    {
        // Auto-cleanup old previews on entry (best effort)
        CleanupOldPreviews();

        // A new GUID folder per call means repeated previews never write over a file that an
        // external viewer may still hold open.
        var tempDir = Path.Combine(Path.GetTempPath(), "MileTo", "Preview", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        // Only three ids get their own file name and exporter; every other id, for example
        // LetterDocx or ControlExcel, falls back to the offer letter PDF in both this switch and
        // the export branch below.
        var fileName = documentId switch
        {
            "OfferPdf" => "Preview-Oferta.pdf",
            "ResumenPdf" => "Preview-Resumen-Presupuesto.pdf",
            "ResumenExcel" => "Preview-Resumen-Presupuesto.xlsx",
            _ => "Preview-Carta-Oferta.pdf"
        };
        var previewPath = Path.Combine(tempDir, fileName);
        try
        {
            // Export runs on the thread pool, so a slow exporter does not block the calling
            // thread.
            await Task.Run(() =>
            {
                if (documentId == "OfferPdf") pdfExporter.Export(ctx, previewPath);
                else if (documentId == "ResumenPdf") summaryPdfExporter!.Export(ctx, previewPath);
                else if (documentId == "ResumenExcel") summaryExcelExporter!.Export(ctx, previewPath);
                else offerLetterExporter.Export(ctx, previewPath);
            });
        }
        catch (Exception ex)
        {
            // The preview message embeds the raw exception text, unlike ExportSingleAsync, which
            // goes through OperationFailureMessages.
            return new DeliveryExportResult(documentId, false, null, $"Error al exportar {fileName}: {ex.Message}", FileOpenResult.Success);
        }
        // Checks the file on disk, so an exporter that returns without writing is reported as a
        // failure.
        if (File.Exists(previewPath))
        {
            // The file is handed to the system viewer only when openExternally is set; otherwise
            // the open outcome stays Success.
            var opened = openExternally
                ? fileOpener.OpenFile(previewPath)
                : FileOpenResult.Success;
            // Keep the generation result (file created) intact even if the
            // external opener fails; just propagate the open outcome.
            return new DeliveryExportResult(documentId, true, previewPath, null, opened);
        }
        return new DeliveryExportResult(documentId, false, null, "El archivo no se generó.", FileOpenResult.Success);
    }

    /// <summary>
    /// Exports all selected documents to the target folder and returns per-document results.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryExportResult>> ExportAllAsync(
        ExportProjectContext ctx,
        string targetFolder,
        string[] selectedDocumentIds,
        string baseName)
    {
        var results = new List<DeliveryExportResult>();

        // Each document is awaited before the next starts, and ExportSingleAsync catches its own
        // exceptions, so one failure does not stop the rest. An empty id array returns an empty
        // list.
        foreach (var docId in selectedDocumentIds)
        {
            var result = await ExportSingleAsync(docId, ctx, targetFolder, baseName);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Maps an id to a file-name suffix and an exporter. Example: baseName "Obra12" with
    /// "MemoriaPdf" writes "Obra12-Memoria-Cubicacion.pdf" in targetFolder.
    /// </summary>
    private async Task<DeliveryExportResult> ExportSingleAsync(string docId, ExportProjectContext ctx, string targetFolder, string baseName)
    {
        try
        {
            return docId switch
            {
                "OfferPdf" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Oferta.pdf", (c, p) => pdfExporter.Export(c, p)),
                "OfferLetter" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Carta-Oferta.pdf", (c, p) => offerLetterExporter.Export(c, p)),
                "LetterDocx" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Carta-Oferta.docx", (c, p) => wordLetterExporter.Export(c, p)),
                "ResumenExcel" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Resumen-Presupuesto.xlsx", (c, p) => summaryExcelExporter!.Export(c, p)),
                "PartidasAbiertasExcel" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Partidas-Abiertas.xlsx", (c, p) => partidasAbiertasExporter!.Export(c, p)),
                "ResumenPdf" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Resumen-Presupuesto.pdf", (c, p) => summaryPdfExporter!.Export(c, p)),
                "ControlExcel" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Control.xlsx", (c, p) => excelExporter.Export(c, p)),
                "MemoriaExcel" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Memoria-Cubicacion.xlsx", (c, p) => cubReportExcel.Export(c, p)),
                "MemoriaPdf" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Memoria-Cubicacion.pdf", (c, p) => cubReportPdf.Export(c, p)),
                "ReporteCSEC" => await ExportFileAsync(ctx, targetFolder,
                    $"{baseName}-Reporte-CSEC.xlsx", (c, p) => cubScReportExcel.Export(c, p)),
                _ => new DeliveryExportResult(docId, false, null, "No se reconoció el tipo de documento solicitado.", FileOpenResult.Success)
            };
        }
        catch (Exception ex)
        {
            // Any exception from the exporter or the file check becomes a failed result carrying a
            // user-facing message instead of propagating.
            return new DeliveryExportResult(docId, false, null, MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex), FileOpenResult.Success);
        }
    }

    /// <summary>
    /// Static so it can be called without a service instance. A folder that cannot be read or
    /// deleted is skipped by the inner catch; the outer catch covers failures while listing the
    /// root.
    /// </summary>
    public static void CleanupOldPreviews()
    {
        try
        {
            var previewRoot = Path.Combine(Path.GetTempPath(), "MileTo", "Preview");
            if (!Directory.Exists(previewRoot)) return;
            // Example: a run at 10:00 UTC deletes preview folders created before 10:00 UTC the
            // previous day.
            var cutoff = DateTime.UtcNow.AddHours(-24);
            foreach (var dir in Directory.GetDirectories(previewRoot))
            {
                try
                {
                    var info = new DirectoryInfo(dir);
                    if (info.CreationTimeUtc < cutoff) Directory.Delete(dir, true);
                }
                catch { /* ignored */ }
            }
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// Takes the exporter as a delegate, so every document shares the same run, existence check and
    /// result shape; the result's DocumentType is the file name.
    /// </summary>
    private async Task<DeliveryExportResult> ExportFileAsync(ExportProjectContext ctx, string folder, string fileName,
        Action<ExportProjectContext, string> exportAction)
    {
        var path = Path.Combine(folder, fileName);
        await Task.Run(() => exportAction(ctx, path));
        if (!File.Exists(path))
            return new DeliveryExportResult(fileName, false, null, "El archivo no se generó.", FileOpenResult.Success);
        return new DeliveryExportResult(fileName, true, path, null, FileOpenResult.Success);
    }
}
