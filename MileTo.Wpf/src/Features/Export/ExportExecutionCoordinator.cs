/*
 * Runs each user-triggered export of a budget project from the WPF shell. Every export method
 * first awaits the caller's permission check, asks for a destination through the file dialog
 * service, runs one exporter off the UI thread and then reports success or failure to the user.
 * ExportPackageAsync writes all seven outputs plus a text manifest into a temporary folder and
 * zips it. DeliverPackageAsync passes a chosen folder to the delivery preview service and turns
 * its per-document results into view-model state. All methods share the injected services, which
 * are held read-only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Export;

public sealed class ExportExecutionCoordinator
{
    private readonly IFileDialogService fileDialog;
    private readonly IFileOpenService fileOpener;
    private readonly IPdfProjectExporter pdfExporter;
    private readonly IExcelProjectExporter excelExporter;
    private readonly IPresentationLetterDocxExporter wordLetterExporter;
    private readonly ICubicacionReportExcelExporter cubReportExcel;
    private readonly ICubicacionReportPdfExporter cubReportPdf;
    private readonly ICubicacionSCReportExcelExporter cubScReportExcel;
    private readonly IProjectRepository projectRepo;

    /// <summary>
    /// Every dependency is checked once here, so the methods below use the fields without null
    /// checks. A null argument throws ArgumentNullException naming that parameter.
    /// </summary>
    public ExportExecutionCoordinator(
        IFileDialogService fileDialog,
        IFileOpenService fileOpener,
        IPdfProjectExporter pdfExporter,
        IExcelProjectExporter excelExporter,
        IPresentationLetterDocxExporter wordLetterExporter,
        ICubicacionReportExcelExporter cubReportExcel,
        ICubicacionReportPdfExporter cubReportPdf,
        ICubicacionSCReportExcelExporter cubScReportExcel,
        IProjectRepository projectRepo)
    {
        this.fileDialog = fileDialog ?? throw new ArgumentNullException(nameof(fileDialog));
        this.fileOpener = fileOpener ?? throw new ArgumentNullException(nameof(fileOpener));
        this.pdfExporter = pdfExporter ?? throw new ArgumentNullException(nameof(pdfExporter));
        this.excelExporter = excelExporter ?? throw new ArgumentNullException(nameof(excelExporter));
        this.wordLetterExporter = wordLetterExporter ?? throw new ArgumentNullException(nameof(wordLetterExporter));
        this.cubReportExcel = cubReportExcel ?? throw new ArgumentNullException(nameof(cubReportExcel));
        this.cubReportPdf = cubReportPdf ?? throw new ArgumentNullException(nameof(cubReportPdf));
        this.cubScReportExcel = cubScReportExcel ?? throw new ArgumentNullException(nameof(cubScReportExcel));
        this.projectRepo = projectRepo ?? throw new ArgumentNullException(nameof(projectRepo));
    }

    /// <summary>
    /// Callers treat a null return as the user cancelling the dialog and stop without exporting.
    /// </summary>
    public string PromptSave(string title, string defaultName, string filter)
        => fileDialog.PromptSaveFile(title, defaultName, filter);

    /// <summary>
    /// The filter offers PNG and JPEG files first and an all-files entry second. The chosen path is
    /// returned unchanged.
    /// </summary>
    public string PickImage()
        => fileDialog.PromptOpenFile("Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos|*.*");

    public void OpenPreviewFolder(string path)
    {
        if (path == null)
            return;

        // A path at a drive root has no parent, so GetDirectoryName returns null and nothing
        // opens. For C:\out\a.pdf the folder C:\out is opened.
        string dir = System.IO.Path.GetDirectoryName(path);
        if (dir != null)
            fileOpener.OpenFolder(dir);
    }

    public void ShowExportSuccessWithFolderAction(string title, string message, string path, bool pathIsFolder = false)
    {
        // For C:\out\a.pdf the folder becomes C:\out. A bare name such as a.pdf yields an empty
        // folder, and then both the button label and its callback are passed as null, so the
        // notification carries no folder action.
        string folder = pathIsFolder ? path : System.IO.Path.GetDirectoryName(path);
        ShellNotificationService.Instance.ShowSuccess(title, message,
            string.IsNullOrWhiteSpace(folder) ? null : "Abrir carpeta",
            string.IsNullOrWhiteSpace(folder) ? null : () => { fileOpener.OpenFolder(folder!); });
    }

    private static string SafeFileName(string value, string fallback)
    {
        // A blank value is replaced by the fallback before cleaning, and a blank cleaned result
        // also falls back. So a title of three spaces with fallback Oferta gives Oferta. The other
        // two arguments are passed to MakeSafeFileName unchanged.
        var safe = ProjectTextValidator.MakeSafeFileName(
            string.IsNullOrWhiteSpace(value) ? fallback : value,
            "Proyecto",
            80);
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }

    public async Task ExportOfferPdfAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            // The permission check runs before any dialog, so a refused export shows nothing.
            // Because it sits inside the try, an exception it throws is logged and shown like an
            // export failure. The single-file exports below follow the same order.
            if (!await ensureAllowed())
                return;

            var path = PromptSave("PDF de oferta", SafeFileName(projectTitle, "Oferta") + ".pdf", "PDF de oferta (*.pdf)|*.pdf");
            if (path == null)
                return;

            // The exporter runs on a thread-pool thread to keep the window responsive.
            // ConfigureAwait(true) resumes on the captured UI context, so the notification is
            // raised from there.
            await Task.Run(() => pdfExporter.Export(ctx, path))
                .ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Exportar PDF",
                "Oferta generada en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            // Any failure, whether from the dialog, the exporter or the notification, is logged
            // under the Export category and converted to a user-facing message instead of
            // propagating to the caller.
            AppLog.Error("Export", "Falló la exportación: Exportar PDF", ex);
            ShellNotificationService.Instance.ShowError("Exportar PDF", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportExcelAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            var path = PromptSave("Excel interno", SafeFileName(projectTitle, "Control") + ".xlsx", "Excel (*.xlsx)|*.xlsx");
            if (path == null)
                return;

            await Task.Run(() => excelExporter.Export(ctx, path))
                .ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Exportar Excel",
                "Libro generado en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Exportar Excel", ex);
            ShellNotificationService.Instance.ShowError("Exportar Excel", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportLetterAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            var path = PromptSave(
                "Carta de presentación",
                SafeFileName(projectTitle, "Carta") + ".docx",
                "Word (*.docx)|*.docx");
            if (path == null)
                return;

            await Task.Run(() => wordLetterExporter.Export(ctx, path))
                .ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Exportar DOCX",
                "Carta generada en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Exportar DOCX", ex);
            // This and the later exports report failures through a WPF error dialog, while the PDF
            // and Excel exports above use the shell notification service.
            WpfDialogService.Error("Exportar DOCX", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportMemoriaExcelAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            var path = PromptSave(
                "Memoria cubicación Excel",
                SafeFileName(projectTitle, "Memoria-Cubicacion") + ".xlsx",
                "Excel (*.xlsx)|*.xlsx");
            if (path == null)
                return;

            await Task.Run(() => cubReportExcel.Export(ctx, path))
                .ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Memoria Excel",
                "Memoria generada en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Memoria Excel", ex);
            WpfDialogService.Error("Memoria Excel", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportMemoriaPdfAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            var path = PromptSave(
                "Memoria cubicación PDF",
                SafeFileName(projectTitle, "Memoria-Cubicacion") + ".pdf",
                "PDF (*.pdf)|*.pdf");
            if (path == null)
                return;

            await Task.Run(() => cubReportPdf.Export(ctx, path))
                .ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Memoria PDF",
                "Memoria generada en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Memoria PDF", ex);
            WpfDialogService.Error("Memoria PDF", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportScTechnicalReportAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            var path = PromptSave(
                "Reporte técnico C.SEC",
                SafeFileName(projectTitle, "Reporte-CSEC") + ".xlsx",
                "Excel (*.xlsx)|*.xlsx");
            if (path == null)
                return;

            await Task.Run(() => cubScReportExcel.Export(ctx, path))
                .ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Reporte técnico C.SEC",
                "Reporte generado en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Reporte técnico C.SEC", ex);
            WpfDialogService.Error("Reporte técnico C.SEC", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportJsonAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        string projectTitle)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            var path = PromptSave("Paquete JSON", SafeFileName(projectTitle, "Proyecto") + ".json", "JSON (*.json)|*.json");
            if (path == null)
                return;

            // The snapshot is written by the project repository's own async save with the shared
            // serializer options, awaited directly instead of through Task.Run.
            await projectRepo.SaveProjectFileAsync(path, ctx.Data, ProjectJsonSerializer.Options).ConfigureAwait(true);
            ShowExportSuccessWithFolderAction(
                "Exportar JSON",
                "Snapshot generado en:" + Environment.NewLine + path,
                path);
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Exportar JSON", ex);
            WpfDialogService.Error("Exportar JSON", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task ExportPackageAsync(
        Func<Task<bool>> ensureAllowed,
        ExportProjectContext ctx,
        ExportPackageMetadata metadata)
    {
        try
        {
            if (!await ensureAllowed())
                return;

            // The ZIP is named from the title with fallback Paquete-Final, while the files inside
            // use the fallback Proyecto.
            var path = PromptSave(
                "Paquete final",
                SafeFileName(metadata.ProjectTitle, "Paquete-Final") + ".zip",
                "Paquete final (*.zip)|*.zip");
            if (path == null)
                return;

            // Each call gets its own folder under the system temp path, named by a GUID in N
            // format (32 hex digits, no hyphens), so repeated or concurrent packages never share
            // files.
            var tempRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MileTo", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(tempRoot);
            try
            {
                string projectName = SafeFileName(metadata.ProjectTitle, "Proyecto");
                string offerPdf = System.IO.Path.Combine(tempRoot, projectName + "-Oferta.pdf");
                string controlXlsx = System.IO.Path.Combine(tempRoot, projectName + "-Control.xlsx");
                string letterDocx = System.IO.Path.Combine(tempRoot, projectName + "-Carta.docx");
                string memoriaXlsx = System.IO.Path.Combine(tempRoot, projectName + "-Memoria-Cubicacion.xlsx");
                string memoriaPdf = System.IO.Path.Combine(tempRoot, projectName + "-Memoria-Cubicacion.pdf");
                string reporteScXlsx = System.IO.Path.Combine(tempRoot, projectName + "-Reporte-CSEC.xlsx");
                string snapshotJson = System.IO.Path.Combine(tempRoot, projectName + ".json");
                string manifestTxt = System.IO.Path.Combine(tempRoot, "MANIFEST.txt");

                // The exports run one after another into the temp folder. If any throws, the
                // remaining steps and the ZIP are skipped, the finally block removes the folder
                // and the outer catch reports the error.
                await Task.Run(() => pdfExporter.Export(ctx, offerPdf));
                await Task.Run(() => excelExporter.Export(ctx, controlXlsx));
                await Task.Run(() => wordLetterExporter.Export(ctx, letterDocx));
                await Task.Run(() => cubReportExcel.Export(ctx, memoriaXlsx));
                await Task.Run(() => cubReportPdf.Export(ctx, memoriaPdf));
                await Task.Run(() => cubScReportExcel.Export(ctx, reporteScXlsx));
                await projectRepo.SaveProjectFileAsync(snapshotJson, ctx.Data, ProjectJsonSerializer.Options);

                // The manifest lists the metadata one field per line. Totals use the current
                // culture, so in en-US a TotalClp of 1234567 prints as $ 1,234,567 and a TotalUf
                // of 12.5 as 12.500 UF. The UF line appears only when MuestraUf is true.
                await System.IO.File.WriteAllTextAsync(
                    manifestTxt,
                    $"Proyecto: {metadata.ProjectTitle}{Environment.NewLine}" +
                    $"Cliente: {metadata.ClientName}{Environment.NewLine}" +
                    $"Estado: {metadata.StateText}{Environment.NewLine}" +
                    $"Revisión: {metadata.VersionText}{Environment.NewLine}" +
                    $"Total CLP: $ {metadata.TotalClp:N0}{Environment.NewLine}" +
                    (metadata.MuestraUf ? $"Total UF: {metadata.TotalUf:N3} UF{Environment.NewLine}" : "") +
                    $"Exportado: {AppClock.Now:yyyy-MM-dd HH:mm:ss}",
                    System.Text.Encoding.UTF8);

                // ZipFile.CreateFromDirectory fails if the destination file already exists, so an
                // existing file the user chose to overwrite is deleted first.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);

                // With includeBaseDirectory false, the eight files sit at the archive root rather
                // than inside the GUID-named folder.
                System.IO.Compression.ZipFile.CreateFromDirectory(tempRoot, path, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
                ShowExportSuccessWithFolderAction(
                    "Paquete final",
                    "ZIP generado en:" + Environment.NewLine + path,
                    path);
            }
            finally
            {
                // A cleanup failure is only logged, so it neither hides an export error already
                // propagating nor turns a finished ZIP into a reported failure.
                try { System.IO.Directory.Delete(tempRoot, true); }
                catch (Exception ex)
                {
                    AppLog.Error("Export", "No se pudo limpiar la carpeta temporal del paquete final", ex);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló la exportación: Paquete final", ex);
            WpfDialogService.Error("Paquete final", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public async Task DeliverPackageAsync(
        Func<Task<bool>> ensureAllowed,
        Features.Delivery.DeliveryPreviewService previewService,
        Features.Delivery.DeliveryDocumentSelectorVm documentSelector,
        Features.Delivery.DeliveryExportResultVm exportResult,
        System.Collections.ObjectModel.ObservableCollection<string> documentErrors,
        BudgetProjectSession session,
        string projectTitle,
        Action saveOfferSettings)
    {
        // The permission check and the folder prompt sit outside the try, so exceptions from them
        // propagate to the caller instead of being logged and shown here.
        if (!await ensureAllowed())
            return;

        string? folder = fileDialog.PromptFolder("Selecciona la carpeta de destino para la exportación");
        if (folder == null)
            return;

        try
        {
            // The offer settings are saved before the selection is read and before any document is
            // written. If saving throws, no export starts.
            saveOfferSettings();

            var ctx = documentSelector.GetSelectedContext(session);
            var types = documentSelector.GetSelectedDocumentIds();
            // Unlike SafeFileName, this calls MakeSafeFileName directly, with no fallback
            // substitution for a blank title or a blank result.
            string safeTitle = ProjectTextValidator.MakeSafeFileName(projectTitle, "Proyecto", 80);

            var results = await previewService.ExportAllAsync(ctx, folder, types, safeTitle);

            // The result view model and the error list are refreshed from the same results. Each
            // failure becomes an entry of the form DocumentType: ErrorMessage.
            exportResult.SetResults(results);
            documentErrors.Clear();
            foreach (var r in results.Where(r => !r.IsSuccess))
                documentErrors.Add(r.DocumentType + ": " + r.ErrorMessage);

            int ok = results.Count(r => r.IsSuccess);
            int errCount = results.Count(r => !r.IsSuccess);
            // With five results and two failures, the warning reads 3 documento(s) generado(s), 2
            // con errores. An empty result set counts as zero errors and gets the success message
            // with a count of 0.
            if (errCount == 0)
            {
                // pathIsFolder is set because folder is already the destination directory. Without
                // it, the action would open that folder's parent instead.
                ShowExportSuccessWithFolderAction(
                    "Oferta y exportación",
                    $"Todos los documentos ({ok}) se generaron correctamente en:{Environment.NewLine}{folder}",
                    folder,
                    pathIsFolder: true);
            }
            else
            {
                ShellNotificationService.Instance.ShowWarning("Oferta y exportación",
                    $"{ok} documento(s) generado(s), {errCount} con errores.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Export", "Falló el asistente de oferta y exportación", ex);
            WpfDialogService.Error("Oferta y exportación", OperationFailureMessages.ToUserMessage(ex));
        }
    }
}
