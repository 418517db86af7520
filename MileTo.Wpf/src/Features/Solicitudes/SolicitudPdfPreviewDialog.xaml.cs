/*
 * Shows a generated PDF in a modal window and lets the user print it through the shell or save a
 * copy elsewhere. Either success sets DialogResult to true, while closing or Escape leaves it
 * unset. The preview view model reads the file only once the window's Loaded event runs.
 */
using System;
using MileTo.Wpf.Infrastructure;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Solicitudes;

public partial class SolicitudPdfPreviewDialog : Window
{
    private readonly string pdfPath;

    public PdfPreviewViewModel PreviewVm { get; } = new();

    public string StatusText => PreviewVm.StatusText;

    public SolicitudPdfPreviewDialog(string pdfPath)
    {
        this.pdfPath = pdfPath;
        InitializeComponent();
        DataContext = this;

        Loaded += async (_, _) =>
        {
            await PreviewVm.LoadAsync(pdfPath);
        };
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // En entornos de escritorio, la forma en que el sistema operativo envía a imprimir un PDF es usando el verbo 'print'
            using var process = new Process();
            // UseShellExecute is required for a verb, so the application registered for PDF files
            // does the printing. Disposing the Process object afterwards only releases its handle.
            process.StartInfo = new ProcessStartInfo(pdfPath)
            {
                Verb = "print",
                CreateNoWindow = true,
                UseShellExecute = true
            };
            process.Start();
            // Sending to print uses up the request number, as the Excel preview does on export.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Failures, such as no application registered for the print verb, are reported and the
            // window stays open.
            WpfDialogService.ErrorModal("Error de Impresión", "No se pudo enviar a la impresora: " + ex.Message);
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The suggested name is the source file's own name. The copy overwrites the chosen path,
        // which the overwrite prompt has already confirmed.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar Solicitud de Pedido",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = Path.GetFileName(pdfPath),
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                File.Copy(pdfPath, dialog.FileName, true);
                ShellNotificationService.Instance.ShowSuccess("Guardado exitoso", "El archivo se ha guardado exitosamente.");
                // Setting DialogResult on a window shown with ShowDialog also closes it, so no
                // Close call follows.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                WpfDialogService.ErrorModal("Error", "Error al guardar el archivo: " + ex.Message);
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
            e.Handled = true;
        }
    }
}
