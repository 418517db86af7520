/*
 * Exports one month's payment statement to Excel or PDF. It checks the month, then builds a
 * request from the session's settings and the stored month row for the configured year. If no such
 * row exists it warns and stops. Otherwise it asks for a save path, runs the chosen exporter,
 * turns any exception into an error dialog, and offers to open the file on success. The item
 * sections come from flattening the itemizado page rows into groups, one per title row.
 */
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>
/// Coordina exportación de estados de pago: construye la solicitud histórica,
/// pregunta ruta y delega a los generadores Excel/PDF.
/// </summary>
public sealed class EstadosPagoExportCoordinator
{
    private readonly BudgetProjectSession session;
    private readonly ItemizadoPresenter presenter;
    private readonly IItemizadoWorkspaceService itemizadoWorkspace;
    private readonly IEstadoPagoExcelExporter excelExporter;
    private readonly IEstadoPagoPdfExporter pdfExporter;
    private readonly IFileDialogService fileDialog;
    private readonly IFileOpenService fileOpener;

    public EstadosPagoExportCoordinator(
        BudgetProjectSession session,
        ItemizadoPresenter presenter,
        IItemizadoWorkspaceService itemizadoWorkspace,
        IEstadoPagoExcelExporter excelExporter,
        IEstadoPagoPdfExporter pdfExporter,
        IFileDialogService fileDialog,
        IFileOpenService fileOpener)
    {
        this.session = session;
        this.presenter = presenter;
        this.itemizadoWorkspace = itemizadoWorkspace;
        this.excelExporter = excelExporter;
        this.pdfExporter = pdfExporter;
        this.fileDialog = fileDialog;
        this.fileOpener = fileOpener;
    }

    /// <summary>Exporta a Excel el estado de pago del mes dado (1..12) del año configurado.</summary>
    public void ExportarExcel(int mes) =>
        Exportar(mes, "Exportar estado de pago a Excel", "Excel (*.xlsx)|*.xlsx", "xlsx", excelExporter.Export);

    /// <summary>Exporta a PDF el estado de pago del mes dado (1..12) del año configurado.</summary>
    public void ExportarPdf(int mes) =>
        Exportar(mes, "Exportar estado de pago a PDF", "PDF (*.pdf)|*.pdf", "pdf", pdfExporter.Export);

    private void Exportar(int mes, string titulo, string filtro, string extension,
        Action<EstadoPagoExportRequest, string> exportar)
    {
        // Months outside 1..12 return quietly, with no dialog.
        if (mes is < 1 or > 12) return;
        var request = BuildRequest(mes);
        if (request is null)
        {
            WpfDialogService.Warning("Estados de pago",
                $"No hay estado generado para {EstadoPagoExportText.MesNombre(mes)}. " +
                "Genera el mes antes de exportarlo.");
            return;
        }

        // The default file name carries the month's folio.
        var defaultName = $"Estado-{request.Mes.Folio}.{extension}";
        var ruta = fileDialog.PromptSaveFile(titulo, defaultName, filtro);
        // A cancelled dialog gives an empty path and ends the export with no message.
        if (string.IsNullOrWhiteSpace(ruta)) return;

        try
        {
            // Any exception from the exporter becomes a user message, and the success prompt is
            // skipped.
            exportar(request, ruta);
        }
        catch (Exception ex)
        {
            WpfDialogService.ErrorModal("Error al exportar",
                OperationFailureMessages.ToUserMessage(ex));
            return;
        }

        if (WpfDialogService.Confirm("Exportación generada",
                $"El archivo fue generado exitosamente:\n{ruta}\n\n¿Desea abrirlo ahora?"))
        {
            fileOpener.OpenFile(ruta);
        }
    }

    private EstadoPagoExportRequest? BuildRequest(int mes)
    {
        var cfg = session.EstadoPagoConfig;
        // A row must match both the configured year and the month. Null entries are skipped, and
        // the first match is used.
        var mesRow = session.EstadoPagoMeses.Find(r => r is not null && r.Anio == cfg.Anio && r.Mes == mes);
        if (mesRow is null) return null;
        return EstadoPagoExportBuilder.Build(
            session.ProjectInfo.Nombre,
            cfg,
            mesRow,
            LoadSecciones(),
            session.EstadoPagoMeses,
            session.ProjectInfo.UsuarioNombre,
            AppClock.Now,
            session.ProjectInfo.MonedaPresupuesto,
            session.ValorUfClp);
    }

    private List<EstadoPagoExportSeccionInput> LoadSecciones()
    {
        // The page state is rebuilt on each export, so the sections reflect the current itemizado.
        var state = itemizadoWorkspace.BuildPageState(presenter, session);

        var secciones = new List<EstadoPagoExportSeccionInput>();
        var capActual = "";
        var partidasSeccion = new List<EstadoPagoPartidaInput>();
        foreach (var row in state.Rows)
        {
            if (row.EsTitulo)
            {
                // A section is added only if it holds items, so a title followed directly by
                // another title is dropped.
                if (partidasSeccion.Count > 0)
                    secciones.Add(new EstadoPagoExportSeccionInput(
                        capActual, partidasSeccion));
                // The caption is "Item · Descripcion", or only the description when the item code
                // is blank.
                capActual = string.IsNullOrWhiteSpace(row.Item)
                    ? row.Descripcion
                    : $"{row.Item} · {row.Descripcion}";
                partidasSeccion = new List<EstadoPagoPartidaInput>();
            }
            else
            {
                // Amounts are taken from the UF fields of the row.
                partidasSeccion.Add(new EstadoPagoPartidaInput(
                    row.Id,
                    row.Item,
                    row.Descripcion,
                    row.TotalUf,
                    row.Unidad,
                    row.Cantidad,
                    row.UnitPriceUf));
            }
        }
        // Flushes the last group. Items before any title fall under the empty caption.
        if (partidasSeccion.Count > 0)
            secciones.Add(new EstadoPagoExportSeccionInput(capActual, partidasSeccion));
        return secciones;
    }
}
