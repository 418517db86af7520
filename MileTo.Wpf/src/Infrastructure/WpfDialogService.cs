/*
 * Wraps every user-facing dialog the app uses behind static calls. Text and choice prompts are
 * built in code as styled modal windows. Yes/no and multi-button questions go through
 * AppMessageDialog, and the pressed button is mapped to a bool or a domain enum such as
 * ProjectLockResolution, ThreeWayResult or ExportPriceFreezeDecision. Non-blocking notices are
 * handed to ShellNotificationService. The code-built prompts and all the system file dialogs run
 * inside RestoreFocusAfterDialog, so keyboard focus is put back once they close. Cancelling yields
 * null for single-value prompts and an empty array for multi-file prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure.Security;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Fachada para diálogos de usuario: informativos vía notificaciones; preguntas vía <see cref="AppMessageDialog"/> (estilo global).
/// Diálogos modales quedan reservados para Guardar/Descartar/Cancelar, errores críticos, validación y formularios API.
/// </summary>
public static class WpfDialogService
{
    /// <summary>
    /// Records the focused element, runs the dialog, then in finally queues a restore at Input
    /// priority, so focus comes back after the dialog call has returned, even if it threw. The
    /// action's result is returned unchanged.
    /// </summary>
    private static T RestoreFocusAfterDialog<T>(Func<T> action)
    {
        // Null when nothing had keyboard focus; then only the workspace grid restore below has any
        // effect.
        IInputElement? previous = Keyboard.FocusedElement;
        try
        {
            return action();
        }
        finally
        {
            // With no Application.Current nothing is queued and focus stays where the dialog left
            // it.
            Application.Current?.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    previous?.Focus();
                    // Runs after the previous element is refocused, so whatever this call focuses
                    // ends up with the final focus.
                    ShellWindow.RestoreWorkspaceGridFocus();
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Returns the typed text on Aceptar, which may be an empty string. It returns null on
    /// Cancelar, on closing the window, or when the shell cannot show a modal dialog, so callers
    /// cannot tell these cases apart.
    /// </summary>
    public static string? PromptText(string title, string label, string defaultValue = "")
    {
        // No window is built at all, and the caller gets the same null as a cancel.
        if (!ShellWindow.CanShowModalDialog)
            return null;

        // Width is fixed at 440 while the height follows the content, never below 180.
        var win = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        // Styles are optional, so a missing resource key just leaves the default WPF look.
        TryApplyStyle(win, "Dialog.Window");
        // CenterOwner only has an effect when an owner is set; without a MainWindow the window
        // opens unowned.
        if (Application.Current?.MainWindow is { } owner)
            win.Owner = owner;

        var tb = new TextBox { Text = defaultValue, Margin = new Thickness(0, 0, 0, 12) };
        TryApplyStyle(tb, "Form.TextBox");
        // Preselects the whole default, so the first keystroke replaces it. For example, "Obra 1"
        // gives SelectionStart 0 and SelectionLength 6.
        if (tb.Text.Length > 0)
        {
            tb.SelectionStart = 0;
            tb.SelectionLength = defaultValue.Length;
        }

        // IsDefault makes Enter press Aceptar and IsCancel makes Escape press Cancelar, so the
        // keyboard reaches the same handlers as clicks.
        var ok = new Button { Content = "Aceptar", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancelar", IsCancel = true, MinWidth = 90 };
        TryApplyStyle(ok, "Button.Primary");
        TryApplyStyle(cancel, "Button.Secondary");
        // Set only by the Aceptar handler; closing from the title bar leaves it null and
        // ShowDialog returns false.
        string? result = null;
        ok.Click += (_, _) =>
        {
            result = tb.Text;
            // Assigning DialogResult closes the modal window and becomes the ShowDialog return
            // value.
            win.DialogResult = true;
        };
        cancel.Click += (_, _) => win.DialogResult = false;

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonsPanel.Children.Add(ok);
        buttonsPanel.Children.Add(cancel);

        var headerTitle = new TextBlock { Text = title };
        TryApplyStyle(headerTitle, "Dialog.HeaderTitle");
        var headerSubtitle = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
        TryApplyStyle(headerSubtitle, "Dialog.HeaderSubtitle");

        var panel = new StackPanel();
        panel.Children.Add(headerTitle);
        panel.Children.Add(headerSubtitle);
        panel.Children.Add(tb);
        panel.Children.Add(buttonsPanel);
        var chrome = new Border { Child = panel, Margin = new Thickness(0) };
        TryApplyStyle(chrome, "Dialog.Chrome");
        win.Content = chrome;
        // Focus and selection are applied once the window is loaded, so the text box is in the
        // visual tree when it takes focus.
        win.Loaded += (_, _) =>
        {
            tb.Focus();
            tb.SelectAll();
        };

        // ShowDialog blocks until one of the handlers sets DialogResult or the window is closed.
        return RestoreFocusAfterDialog(() => win.ShowDialog() == true ? result : null);
    }

    /// <summary>
    /// Same modal window as PromptText, but with a combo box over the given options. It returns the
    /// selected string on Aceptar and null otherwise.
    /// </summary>
    public static string? PromptChoice(string title, string label, IReadOnlyList<string> options, string? defaultValue = null)
    {
        if (!ShellWindow.CanShowModalDialog)
            return null;

        var win = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        TryApplyStyle(win, "Dialog.Window");
        if (Application.Current?.MainWindow is { } owner)
            win.Owner = owner;

        var combo = new ComboBox
        {
            ItemsSource = options,
            Margin = new Thickness(0, 0, 0, 12)
        };
        TryApplyStyle(combo, "Form.ComboBox");
        // A default missing from the list falls back to the first option. For example, options
        // ["A","B"] with default "C" select "A". An empty list leaves nothing selected.
        combo.SelectedItem = defaultValue is not null && options.Contains(defaultValue)
            ? defaultValue
            : options.FirstOrDefault();

        var ok = new Button { Content = "Aceptar", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancelar", IsCancel = true, MinWidth = 90 };
        TryApplyStyle(ok, "Button.Primary");
        TryApplyStyle(cancel, "Button.Secondary");
        string? result = null;
        ok.Click += (_, _) =>
        {
            // The "as string" cast gives null when nothing is selected, so Aceptar on an empty
            // list still returns null.
            result = combo.SelectedItem as string;
            win.DialogResult = true;
        };
        cancel.Click += (_, _) => win.DialogResult = false;

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonsPanel.Children.Add(ok);
        buttonsPanel.Children.Add(cancel);

        var headerTitle = new TextBlock { Text = title };
        TryApplyStyle(headerTitle, "Dialog.HeaderTitle");
        var headerSubtitle = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
        TryApplyStyle(headerSubtitle, "Dialog.HeaderSubtitle");

        var panel = new StackPanel();
        panel.Children.Add(headerTitle);
        panel.Children.Add(headerSubtitle);
        panel.Children.Add(combo);
        panel.Children.Add(buttonsPanel);
        var chrome = new Border { Child = panel, Margin = new Thickness(0) };
        TryApplyStyle(chrome, "Dialog.Chrome");
        win.Content = chrome;
        // Only focuses the combo box; unlike PromptText there is no text to select.
        win.Loaded += (_, _) => combo.Focus();

        return RestoreFocusAfterDialog(() => win.ShowDialog() == true ? result : null);
    }

    /// <summary>
    /// TryFindResource returns null on a miss, and a resource that is not a Style is ignored, so
    /// this never throws for a bad key.
    /// </summary>
    private static void TryApplyStyle(FrameworkElement element, string resourceKey)
    {
        if (Application.Current?.TryFindResource(resourceKey) is Style style)
            element.Style = style;
    }

    /// <summary>
    /// Only the primary button counts as yes; No, closing or cancelling all return false.
    /// A destructive action shows the warning banner; defaultNo puts the focus on No.
    /// </summary>
    public static bool Confirm(string title, string message, bool isWarning = false, bool destructive = false, bool defaultNo = false) =>
        AppMessageDialog.Show(title, message, primaryText: "Sí", secondaryText: "No", cancelText: null, isWarning: isWarning || destructive, focusSecondary: defaultNo)
        == AppMessageDialogResult.Primary;

    /// <summary>Diálogo con acciones del flujo de bloqueo .qce (tomar control / solo lectura).</summary>
    public static ProjectLockResolution ResolveProjectLock(ProjectLockInspection inspection)
    {
        // Every message starts with the holder summary, then a blank line, then the text for the
        // lock state.
        string summary = inspection.HolderSummary;
        // HeartbeatExpired and LocalMachineDead share one text, and any state not listed falls to
        // the generic "could not acquire" text.
        string body = inspection.State switch
        {
            ProjectLockState.RemoteRecent =>
                summary + Environment.NewLine + Environment.NewLine +
                "Este .qce está en uso (bloqueo SMB/UNC). Solo 1 editor a la vez; " +
                "puede abrirlo en solo lectura como consultor sin quitar el control al editor activo.",
            ProjectLockState.LocalMachineAlive =>
                summary + Environment.NewLine + Environment.NewLine +
                "Otro proceso de Tormetor Cost en este equipo tiene el control de edición.",
            ProjectLockState.HeartbeatExpired or ProjectLockState.LocalMachineDead =>
                summary + Environment.NewLine + Environment.NewLine +
                "El bloqueo anterior dejó de responder. Puede tomar el control de edición o abrir en solo lectura.",
            ProjectLockState.Corrupt =>
                summary + Environment.NewLine + Environment.NewLine +
                "El archivo de bloqueo está dañado o ilegible (posible corte de energía o cierre abrupto previo). Puede tomar el control de edición para desbloquearlo o abrir en solo lectura.",
            _ =>
                summary + Environment.NewLine + Environment.NewLine +
                "No se pudo adquirir el bloqueo de edición exclusivo."
        };

        // When CanTakeOver is true, the buttons are Tomar control, Abrir solo lectura and
        // Cancelar. Otherwise only Abrir solo lectura is shown as primary, which is why Primary
        // maps to ReadOnly in that case. Any other result, including closing, is Cancel.
        return AppMessageDialog.Show(
                   "Proyecto en uso",
                   body,
                   primaryText: inspection.CanTakeOver ? "Tomar control" : "Abrir solo lectura",
                   secondaryText: inspection.CanTakeOver ? "Abrir solo lectura" : null,
                   cancelText: "Cancelar",
                   isWarning: true) switch
        {
            AppMessageDialogResult.Primary => inspection.CanTakeOver
                ? ProjectLockResolution.TakeOver
                : ProjectLockResolution.ReadOnly,
            AppMessageDialogResult.Secondary => ProjectLockResolution.ReadOnly,
            _ => ProjectLockResolution.Cancel
        };
    }

    /// <summary>Aviso no bloqueante (red, autoguardado, etc.).</summary>
    public static void Warning(string title, string message) =>
        ShellNotificationService.Instance.ShowWarning(title, message);

    /// <summary>Aviso informativo volátil (junta async, etc.).</summary>
    public static void Info(string title, string message) =>
        ShellNotificationService.Instance.ShowInfo(title, message);

    /// <summary>Alias histórico; prefiera <see cref="ErrorModal"/> en failure-path de apertura o guardado.</summary>
    public static void Error(string title, string message) => ErrorModal(title, message);

    /// <summary>Error crítico modal que obliga al usuario a reconocerlo (rutinas alternas, exportación, guardado).</summary>
    public static void ErrorModal(string title, string message) =>
        AppMessageDialog.Show(title, message, primaryText: "Aceptar", secondaryText: null, cancelText: null, isError: true);

    /// <summary>Mensaje informativo que obliga a aceptar (p. ej. tras error crítico que cierra la app).</summary>
    public static void InfoModal(string title, string message) =>
        AppMessageDialog.Show(title, message, primaryText: "Aceptar");

    /// <summary>Diálogo estándar del sistema para elegir dónde guardar el proyecto .qce.</summary>
    public static string? PromptSaveFile(string defaultName)
    {
        // AddExtension with DefaultExt appends .qce when the typed name has no extension, so
        // "Obra" comes back as a path ending in "Obra.qce".
        var dialog = new SaveFileDialog
        {
            Filter = "Proyecto MileTo (*.qce)|*.qce",
            FileName = defaultName,
            AddExtension = true,
            DefaultExt = ".qce"
        };
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    /// <summary>Guardar / Descartar / Cancelar para transiciones (Nuevo, Abrir, Salir).</summary>
    public static ThreeWayResult ConfirmSaveDiscardCancel(string title, string message)
    {
        // Positional arguments: Guardar is the primary button, Descartar the secondary one and
        // Cancelar the cancel one. Closing the dialog counts as Cancel.
        var buttons = AppMessageDialog.Show(title, message, "Guardar", "Descartar", "Cancelar", isWarning: true);
        return buttons switch
        {
            AppMessageDialogResult.Primary => ThreeWayResult.Save,
            AppMessageDialogResult.Secondary => ThreeWayResult.Discard,
            _ => ThreeWayResult.Cancel
        };
    }

    public static string? PromptOpenFile()
    {
        // The .qce filter is listed first, so it is the one preselected; the legacy .pepro and
        // all-files filters are there to choose from.
        var dialog = new OpenFileDialog
        {
            Filter = "Proyecto MileTo (*.qce)|*.qce|Proyecto heredado (*.pepro)|*.pepro|Todos los archivos (*.*)|*.*"
        };
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    /// <summary>Adjuntar PDF, DWG/DXF o Word (documentos técnicos).</summary>
    public static string? PromptOpenDocument()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Documentos (*.pdf;*.dwg;*.dxf;*.doc;*.docx)|*.pdf;*.dwg;*.dxf;*.doc;*.docx|Todos los archivos (*.*)|*.*"
        };
        // Returns a single path or null; PromptOpenDocuments below is the multi-select variant
        // with the same filter.
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public static string[] PromptOpenDocuments()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Documentos (*.pdf;*.dwg;*.dxf;*.doc;*.docx)|*.pdf;*.dwg;*.dxf;*.doc;*.docx|Todos los archivos (*.*)|*.*",
            Multiselect = true
        };
        // Returns an empty array rather than null on cancel, so callers can iterate without a null
        // check.
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileNames : []);
    }

    public static string[] PromptSelectBlueprintFiles(string title = "Seleccionar planos")
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Planos y Documentos (*.pdf;*.dwg;*.dxf;*.xlsx;*.docx;*.png;*.jpg;*.zip)|*.pdf;*.dwg;*.dxf;*.xlsx;*.docx;*.png;*.jpg;*.zip|Planos PDF (*.pdf)|*.pdf|Archivos AutoCAD (*.dwg;*.dxf)|*.dwg;*.dxf|Imágenes de planos (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*",
            Multiselect = true
        };
        // The first filter combines all the accepted types, and the later entries narrow the list
        // to one kind.
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileNames : []);
    }

    public static string? PromptSelectFolder(string title)
    {
        // The standard open dialog is used to pick a folder. Turning off ValidateNames and
        // CheckFileExists lets the placeholder name be accepted, so pressing Abrir returns the
        // current folder path joined with that placeholder.
        var dialog = new OpenFileDialog
        {
            Title = title + " (Navegue a la carpeta y pulse Abrir para seleccionarla)",
            Filter = "Todos los archivos y planos (*.*)|*.*|Planos PDF (*.pdf)|*.pdf|Archivos AutoCAD (*.dwg;*.dxf)|*.dwg;*.dxf",
            ValidateNames = false,
            CheckFileExists = false,
            CheckPathExists = true,
            FileName = "[Seleccionar esta carpeta]"
        };
        return RestoreFocusAfterDialog(() =>
        {
            if (dialog.ShowDialog() != true)
                return null;

            // The result is resolved in order: an existing folder, then the folder of an existing
            // file, then the parent of a nonexistent name. For example, navigating into C:\Planos
            // and pressing Abrir yields "C:\Planos\[Seleccionar esta carpeta]", whose parent
            // C:\Planos is returned.
            string selectedPath = dialog.FileName;
            if (Directory.Exists(selectedPath))
                return selectedPath;

            if (File.Exists(selectedPath))
                return Path.GetDirectoryName(selectedPath);

            string? directoryName = Path.GetDirectoryName(selectedPath);
            // Null if even the parent folder does not exist, for example when the user typed a
            // path that does not exist.
            return (!string.IsNullOrWhiteSpace(directoryName) && Directory.Exists(directoryName)) ? directoryName : null;
        });
    }

    /// <summary>
    /// Returns the files chosen in SelectFilesFromFolderDialog, or an empty array on cancel, when
    /// modal dialogs are unavailable, or when the folder has nothing to offer.
    /// </summary>
    public static string[] PromptSelectFilesInFolder(string folderPath, string title)
    {
        if (!ShellWindow.CanShowModalDialog)
            return [];

        // Lists files in all subfolders just to test for emptiness. A missing folder and an empty
        // tree get the same notice and the same empty result.
        if (!Directory.Exists(folderPath) || Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories).Length == 0)
        {
            InfoModal(title, "La carpeta seleccionada no tiene archivos.");
            return [];
        }

        var win = new SelectFilesFromFolderDialog(folderPath, title);
        if (Application.Current?.MainWindow is { } owner)
            win.Owner = owner;
        // Reads SelectedFiles only when the dialog returned true.
        return RestoreFocusAfterDialog(() => win.ShowDialog() == true ? win.SelectedFiles : []);
    }

    public static string? PromptOpenExcel()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Todos|*.*"
        };
        // Accepts both .xlsx and .xls; the caller must handle whichever format comes back.
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    /// <summary>Abre un archivo JSON (biblioteca de precios, catálogos, etc.).</summary>
    public static string? PromptOpenJson(string title = "Abrir archivo JSON")
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Biblioteca JSON (*.json)|*.json|Todos los archivos (*.*)|*.*"
        };
        // Only the title is configurable; the filter is always the JSON one first.
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    /// <summary>Guarda un archivo JSON con confirmación de sobrescritura.</summary>
    public static string? PromptSaveJson(string defaultName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Guardar biblioteca JSON",
            Filter = "Biblioteca JSON (*.json)|*.json",
            FileName = defaultName,
            AddExtension = true,
            DefaultExt = ".json",
            OverwritePrompt = true
        };
        // OverwritePrompt makes the dialog ask before an existing file is replaced; the extension
        // handling matches PromptSaveFile but with .json.
        return RestoreFocusAfterDialog(() => dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public static ExportPriceFreezeDecision PromptExportWithoutFrozenPrices()
    {
        // The primary button freezes and continues, the secondary continues unfrozen, and anything
        // else, including closing, cancels the export.
        var result = AppMessageDialog.Show(
            "Precios no congelados",
            "Los precios del proyecto no están congelados. La exportación puede reflejar valores que cambien después.\n\n" +
            "Puede congelar los precios ahora para fijar UF, tipo de cambio y valores de materiales, o continuar bajo su responsabilidad.",
            primaryText: "Congelar y continuar",
            secondaryText: "Continuar con riesgo",
            cancelText: "Cancelar",
            isWarning: true);

        return result switch
        {
            AppMessageDialogResult.Primary => ExportPriceFreezeDecision.FreezeAndProceed,
            AppMessageDialogResult.Secondary => ExportPriceFreezeDecision.ProceedWithRisk,
            _ => ExportPriceFreezeDecision.Cancel
        };
    }
}
