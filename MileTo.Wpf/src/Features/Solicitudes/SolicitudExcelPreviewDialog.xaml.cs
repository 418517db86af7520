/*
 * Modal preview of a request before Excel export. The constructor fixes the header values and
 * binds the window to itself. The save handler asks for a path, refuses a locked file, writes the
 * workbook and closes with a true result. Closing or pressing Escape leaves DialogResult unset, so
 * a ShowDialog caller gets false and can tell an export apart from a dismissal.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Solicitudes;

public partial class SolicitudExcelPreviewDialog : Window
{
    public string Correlativo { get; }
    public string Obra { get; }
    public string SolicitadoPor { get; }
    public IReadOnlyList<SolicitudItemRowVm> Materiales { get; }
    public IReadOnlyList<SolicitudItemRowVm> Epps { get; }

    public SolicitudExcelPreviewDialog(string correlativo, string obra, string solicitadoPor, IReadOnlyList<SolicitudItemRowVm> materiales, IReadOnlyList<SolicitudItemRowVm> epps)
    {
        // Blank or whitespace-only arguments are replaced by fixed defaults, so the header and the
        // file name never show empty text.
        Correlativo = string.IsNullOrWhiteSpace(correlativo) ? "SM 1" : correlativo;
        Obra = string.IsNullOrWhiteSpace(obra) ? "Sin Obra" : obra;
        SolicitadoPor = string.IsNullOrWhiteSpace(solicitadoPor) ? "No Especificado" : solicitadoPor;
        Materiales = materiales;
        Epps = epps;
        // These get-only properties raise no change notification, so they are filled before the
        // window becomes its own DataContext.
        InitializeComponent();
        DataContext = this;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The suggested name puts the work site, with spaces turned into underscores, before a
        // yyyyMMdd_HHmmss timestamp. For example, Obra "Torre Norte" gives
        // Solicitud_Materiales_Torre_Norte_ followed by the timestamp.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar Solicitud a Excel",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"Solicitud_Materiales_{Obra.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() == true)
        {
            // Checked before writing so that an open or synced file gets a specific message.
            // Returning here keeps the preview open for another try.
            if (MileTo.Infrastructure.OperationFailureMessages.IsFileLocked(dialog.FileName))
            {
                MileTo.Wpf.Infrastructure.WpfDialogService.ErrorModal(
                    "Archivo en uso",
                    "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                return;
            }

            try
            {
                // The request date is read separately from the file-name timestamp and formatted
                // as day-month-year.
                SolicitudesExcelExporter.Export(
                    dialog.FileName,
                    Correlativo,
                    Obra,
                    SolicitadoPor,
                    DateTime.Now.ToString("dd-MM-yyyy"),
                    Materiales,
                    Epps);

                MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowSuccess("Exportación exitosa", "El archivo Excel se ha exportado y guardado con éxito.");
                // DialogResult reports success to the ShowDialog caller. A failed export below
                // leaves it unset and the window open.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any export exception becomes a user message instead of propagating, so the
                // preview stays usable.
                MileTo.Wpf.Infrastructure.WpfDialogService.ErrorModal("Error de Exportación", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the key as handled stops Escape from being processed further once the window
            // closes.
            e.Handled = true;
        }
    }
}
