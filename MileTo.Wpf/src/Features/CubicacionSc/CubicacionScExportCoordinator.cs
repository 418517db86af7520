/*
 * Writes the SC cubing data to files chosen by the user: an Excel SEC load table through the
 * injected exporter, and a PDF of either apartment or general boards. Both methods follow the same
 * steps: ask for a path with a save dialog, refuse a path whose file is locked, export, then show
 * a success notice. Any exception thrown while exporting is caught and reported as an error
 * notification, so neither method throws to its caller.
 */
using System.IO;
using Microsoft.Win32;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>Excel and PDF export for SC cubing.</summary>
public sealed class CubicacionScExportCoordinator
{
    /// <summary>
    /// The only Excel writer this class uses; the PDF side calls a static exporter instead.
    /// </summary>
    private readonly ICubicacionSCReportExcelExporter cubScExcel;

    public CubicacionScExportCoordinator(ICubicacionSCReportExcelExporter cubScExcel)
        => this.cubScExcel = cubScExcel;

    public void ExportarCuadroSec(BudgetProjectSession session)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Planilla Excel (*.xlsx)|*.xlsx",
                FileName = "Cuadro_Cargas_SEC_" + (session.ProjectInfo.Nombre ?? "Proyecto") + ".xlsx"
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both Cancel and a
            // null result as doing nothing.
            if (dialog.ShowDialog() == true)
            {
                // Checked before writing, so a file left open in another program gives a specific
                // dialog instead of the generic exception message.
                if (OperationFailureMessages.IsFileLocked(dialog.FileName))
                {
                    WpfDialogService.Error(
                        "Archivo en uso",
                        "No se pudo guardar el archivo porque está abierto en otra aplicación " +
                        "(por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\n" +
                        "Qué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                    // Leaves without a notification; the dialog already told the user.
                    return;
                }

                // The export context records who exported and when, taken from the session and the
                // application clock at that moment.
                var exportContext = new ExportProjectContext
                {
                    Data = session.Data,
                    CurrentProjectPath = session.CurrentProjectPath,
                    ExportedBy = session.CurrentUserName,
                    ExportedAt = AppClock.Now
                };
                cubScExcel.ExportCuadroCargasSec(exportContext, dialog.FileName!);
                ShellNotificationService.Instance.ShowSuccess("Cuadro SEC Exportado", $"Cuadro de cargas guardado en {Path.GetFileName(dialog.FileName)}.");
            }
        }
        catch (Exception ex)
        {
            ShellNotificationService.Instance.ShowError(
                "Error al exportar Cuadro SEC",
                OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public void ExportPdf(BudgetProjectSession session, bool isDepto, CubicacionScConfig? config)
    {
        try
        {
            // The flag picks both the name part used in the file and notice and which boards are
            // exported.
            var nombreSalida = isDepto ? "Deptos" : "Generales";
            var dlg = new SaveFileDialog { Filter = "Archivo PDF (*.pdf)|*.pdf", FileName = $"Cubicacion_{nombreSalida}_{session.ProjectInfo.Nombre ?? "Proyecto"}.pdf" };
            if (dlg.ShowDialog() == true)
            {
                if (OperationFailureMessages.IsFileLocked(dlg.FileName))
                {
                    WpfDialogService.Error(
                        "Archivo en uso",
                        "No se pudo guardar el archivo porque está abierto en otra aplicación " +
                        "(por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\n" +
                        "Qué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                    return;
                }

                // True keeps only apartment boards (EsDepto) and false keeps only the rest, so one
                // PDF never mixes the two kinds.
                var cuadros = session.CubicacionSC.Where(c => isDepto ? c.EsDepto : !c.EsDepto).ToList();
                // The config may be null and is passed on unchanged.
                CubicacionScPdfExporter.Export(session.ProjectInfo, cuadros, session.ZonasProyecto, config, dlg.FileName!);
                ShellNotificationService.Instance.ShowSuccess("PDF exportado", $"Registro C.SC ({nombreSalida}) guardado en {Path.GetFileName(dlg.FileName)}.");
            }
        }
        catch (Exception ex)
        {
            ShellNotificationService.Instance.ShowError(
                "Error al exportar PDF",
                OperationFailureMessages.ToUserMessage(ex));
        }
    }
}
