/*
 * Implements IFileDialogService on top of the WPF system dialogs, with caller-supplied titles and
 * filters. Saving loops until the user cancels or picks a target that OperationFailureMessages
 * does not report as locked. Each locked pick shows a modal error through WpfDialogService and
 * reopens the dialog on the rejected path. Open and folder prompts return the chosen path or null.
 * These methods show no owner and do not restore focus.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Infrastructure;

public sealed class WpfFileDialogService : IFileDialogService
{
    public string? PromptSaveFile(string title, string defaultName, string filter)
    {
        // Loops until the user cancels, which returns null, or picks a file that is not locked; a
        // fresh dialog is built on each pass.
        while (true)
        {
            var dialog = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                FileName = defaultName,
                DefaultExt = Path.GetExtension(defaultName),
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
                return null;

            // The lock test runs after the dialog's own overwrite confirmation, so the user may
            // confirm the overwrite and still be sent back.
            if (!OperationFailureMessages.IsFileLocked(dialog.FileName))
                return dialog.FileName;

            WpfDialogService.Error(
                "Archivo en uso",
                "No se puede guardar en «" + Path.GetFileName(dialog.FileName) + "» porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader).\n\n" +
                "Cierra el archivo en la otra aplicación antes de continuar o elige otro nombre.");

            // The next dialog opens on the rejected path, so the user only has to change the name
            // or close the other program.
            defaultName = dialog.FileName;
        }
    }

    public string? PromptOpenFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PromptFolder(string description)
    {
        var dialog = new OpenFolderDialog
        {
            Title = description
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
