/*
 * Acts on files dragged onto the shell. HasValidDroppedFiles checks only the extensions in the
 * drop data. HandleDropAsync opens a single existing file, chosen by priority: a .qcreq first,
 * then a .qce, then an Excel workbook, and it ignores the other dropped files. Excel files are
 * routed by the current route and by whether a project is open. They are imported into the
 * itemized list or the price bank, and the user is asked to choose when neither view is already
 * showing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MileTo.Wpf.Features.Itemizado;
using MileTo.Wpf.Features.Prices;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public sealed class ShellFileDropHandler
{
    private readonly ShellViewModel viewModel;

    public ShellFileDropHandler(ShellViewModel viewModel)
    {
        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    public static bool HasValidDroppedFiles(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return false;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return false;
        }

        // Only extensions are checked here, not whether the files exist. A drop accepted here can
        // therefore still do nothing in HandleDropAsync.
        return files.Any(f => f.EndsWith(".qce", StringComparison.OrdinalIgnoreCase)
                           || f.EndsWith(".qcreq", StringComparison.OrdinalIgnoreCase)
                           || f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                           || f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase));
    }

    public async Task HandleDropAsync(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }

        // Priority order matters. Dropping both "a.xlsx" and "b.qce" opens only b.qce, and
        // dropping a .qcreq beside either of them opens only the .qcreq.
        var targetReqFile = files.FirstOrDefault(f => f.EndsWith(".qcreq", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(targetReqFile) && File.Exists(targetReqFile))
        {
            await viewModel.OpenExternalFileAsync(targetReqFile);
            return;
        }

        var targetQceFile = files.FirstOrDefault(f => f.EndsWith(".qce", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(targetQceFile) && File.Exists(targetQceFile))
        {
            await viewModel.OpenRecentProjectAsync(targetQceFile);
            return;
        }

        var excelFile = files.FirstOrDefault(f =>
            f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase));
        // A missing Excel file is skipped without any message.
        if (!string.IsNullOrWhiteSpace(excelFile) && File.Exists(excelFile))
        {
            await HandleExcelDropAsync(excelFile);
        }
    }

    /// <summary>
    /// Imports into the view already on screen when it matches. Otherwise it asks the user, or
    /// falls back to the price bank.
    /// </summary>
    private async Task HandleExcelDropAsync(string excelFile)
    {
        var fileName = Path.GetFileName(excelFile);

        if (viewModel.CurrentRoute == ShellRoute.Itemized
            && viewModel.CurrentView?.DataContext is ItemizadoViewModel itemizadoViewModel)
        {
            await itemizadoViewModel.ImportExcelAsync(excelFile);
            return;
        }

        if (viewModel.CurrentRoute == ShellRoute.Prices
            && viewModel.CurrentView?.DataContext is PriceBankViewModel pricesViewModel)
        {
            pricesViewModel.ImportFromFile(excelFile);
            return;
        }

        if (viewModel.HasOpenProject)
        {
            // Defaults to No, so a cancelled or declined dialog imports into the price bank, as
            // the message text explains.
            var importAsItemizado = WpfDialogService.Confirm(
                "Importar archivo",
                $"Ha soltado el archivo: «{fileName}»\n\n¿Desea importarlo como partidas en el Itemizado del proyecto actual?\n\n(Haga clic en «Cancelar» si prefiere importarlo en el Banco de Precios).",
                defaultNo: true);

            if (importAsItemizado)
            {
                viewModel.Navigate(ShellRoute.Itemized);
                // The import only happens if navigation actually produced the expected view model.
                // Otherwise the file is silently not imported.
                if (viewModel.CurrentView?.DataContext is ItemizadoViewModel itemizadoVm)
                {
                    await itemizadoVm.ImportExcelAsync(excelFile);
                }
            }
            else
            {
                viewModel.Navigate(ShellRoute.Prices);
                if (viewModel.CurrentView?.DataContext is PriceBankViewModel pricesVm)
                {
                    pricesVm.ImportFromFile(excelFile);
                }
            }

            return;
        }

        // With no project open, the price bank is the only possible target.
        viewModel.Navigate(ShellRoute.Prices);
        if (viewModel.CurrentView?.DataContext is PriceBankViewModel postPricesVm)
        {
            postPricesVm.ImportFromFile(excelFile);
        }
    }
}
