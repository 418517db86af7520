/*
 * Saves the current APU's resources as a named JSON template, applies a template to the current
 * APU, and copies its resources into a new conjunto in the shared session. Every entry point
 * returns early unless editing is allowed and there is a current APU; saving and picking also need
 * a template store. Applying either goes through the picker dialog or calls ApplyTemplate
 * directly. It keeps the model list and the bound view-model collection in step and pushes an undo
 * point before the first change. User feedback goes through WpfDialogService and the injected
 * status-text and overwrite-confirmation delegates.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using MileTo.Wpf.Infrastructure;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.Apu;

/// <summary>
/// Guarda como plantilla y aplica plantillas de APU, y crea conjuntos a partir de
/// un APU. Opera sobre el <see cref="ApuRow"/> actual y la sesión compartida.
/// Los efectos en la UI (repintado, barra de estado) vuelven vía delegados.
/// </summary>
public sealed class ApuTemplateCoordinator
{
    /// <summary>
    /// May be null; saving and picking then do nothing, while ApplyTemplate still works because it
    /// receives the template itself.
    /// </summary>
    private readonly IApuTemplateStore? templateStore;
    private readonly BudgetProjectSession session;
    private readonly WpfUndoService undo;
    private readonly Func<string, bool> confirmOverwriteTemplate;
    private readonly Action<string> setTemplateStoreStatusText;

    public ApuTemplateCoordinator(
        IApuTemplateStore? templateStore,
        BudgetProjectSession session,
        WpfUndoService undo,
        Func<string, bool> confirmOverwriteTemplate,
        Action<string> setTemplateStoreStatusText)
    {
        this.templateStore = templateStore;
        this.session = session;
        this.undo = undo;
        this.confirmOverwriteTemplate = confirmOverwriteTemplate;
        this.setTemplateStoreStatusText = setTemplateStoreStatusText;
    }

    public void GuardarComoPlantilla(ApuRow? currentApu, ApuPartidaVm? selectedPartida, bool canEdit)
    {
        if (!canEdit || currentApu == null || templateStore == null) return;
        var prompt = WpfDialogService.PromptText(
            "Guardar plantilla", "Nombre de la plantilla:", selectedPartida?.Descripcion ?? "Nueva plantilla");
        if (string.IsNullOrWhiteSpace(prompt)) return;

        // The resource list is stored as a compact JSON array, which ApplyTemplate and the picker
        // preview later read back with case-insensitive property names.
        var options = new JsonSerializerOptions { WriteIndented = false };
        var json = JsonSerializer.Serialize(currentApu.Recursos, options);
        var template = new ApuTemplateRow
        {
            Nombre = prompt.Trim(),
            Categoria = "APU",
            Descripcion = selectedPartida?.Descripcion ?? "",
            Unidad = selectedPartida?.Unidad ?? "",
            JsonRecursos = json
        };
        templateStore.Save(template);
        WpfDialogService.Info("Plantilla guardada", $"Plantilla '{template.Nombre}' guardada correctamente.");
    }

    public void AplicarPlantilla(
        ApuRow? currentApu,
        ApuPartidaVm? selectedPartida,
        ObservableCollection<ApuRecursoVm> recursos,
        Func<ApuRecursoRow, ApuRecursoVm> createRecursoVm,
        Action onRowEdited,
        bool canEdit)
    {
        if (!canEdit || currentApu == null || templateStore == null) return;
        var dialog = new ApuTemplatePickerDialog(templateStore);
        // Returns on cancel or when no template was chosen; the replace-or-append choice comes
        // from the dialog's radio button.
        if (dialog.ShowDialog() != true || dialog.SelectedTemplate == null) return;
        ApplyTemplate(dialog.SelectedTemplate, dialog.Reemplazar, currentApu, selectedPartida,
            recursos, createRecursoVm, onRowEdited, canEdit);
    }

    /// <summary>Núcleo síncrono de aplicar una plantilla (sin diálogos de selección).</summary>
    public bool ApplyTemplate(
        ApuTemplateRow template,
        bool reemplazar,
        ApuRow? currentApu,
        ApuPartidaVm? selectedPartida,
        ObservableCollection<ApuRecursoVm> recursos,
        Func<ApuRecursoRow, ApuRecursoVm> createRecursoVm,
        Action onRowEdited,
        bool canEdit)
    {
        // Returns false on every path that leaves the APU unchanged and true only after the
        // resources have been added.
        if (!canEdit || currentApu == null) return false;
        List<ApuRecursoRow>? nuevosRecursos = null;
        try
        {
            // A null JsonRecursos is read as an empty array. A parse failure leaves the list null,
            // so the user gets both the status text and the "no resources" message below.
            nuevosRecursos = JsonSerializer.Deserialize<List<ApuRecursoRow>>(
                template.JsonRecursos ?? "[]",
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            setTemplateStoreStatusText("La plantilla seleccionada no se pudo leer. Use otra plantilla o vuelva a exportarla.");
            WpfAppHost.Logger?.Warning("ApuWorkspace", "No se pudo deserializar la plantilla APU seleccionada.", ex);
        }
        if (nuevosRecursos == null || nuevosRecursos.Count == 0)
        {
            WpfDialogService.Info("Aplicar plantilla", "La plantilla no tiene recursos.");
            return false;
        }

        // Confirmation is asked only when replacing a non-empty APU; appending never asks.
        if (reemplazar && currentApu.Recursos.Count > 0)
        {
            var targetName = selectedPartida?.Descripcion ?? currentApu.Descripcion ?? "la partida actual";
            var msg = $"El APU de '{targetName}' ya contiene {currentApu.Recursos.Count} recurso(s) configurado(s).\n\n¿Está seguro de que desea reemplazarlos y eliminarlos definitivamente para aplicar la plantilla '{template.Nombre}'?";
            if (!confirmOverwriteTemplate(msg)) return false;
        }

        // Pushed after all checks and before any change, so a cancelled or empty application
        // leaves no undo entry.
        undo.PushUndoPoint(session, "Aplicar plantilla APU");
        if (reemplazar)
        {
            // Both lists are cleared together so that the model and the grid keep the same count
            // and order.
            currentApu.Recursos.Clear();
            recursos.Clear();
        }
        foreach (var r in nuevosRecursos)
        {
            // Each applied resource gets a new 32-digit id without hyphens, so applying the same
            // template twice does not give two rows the same id.
            r.Id = Guid.NewGuid().ToString("N");
            currentApu.Recursos.Add(r);
            recursos.Add(createRecursoVm(r));
        }
        // Called once after all resources are added, not once per row.
        onRowEdited();
        return true;
    }

    public void CrearConjunto(ApuRow? currentApu, ApuPartidaVm? selectedPartida, bool canEdit)
    {
        // An APU with no resources cannot become a conjunto; the method returns silently.
        if (!canEdit || currentApu == null || currentApu.Recursos.Count == 0) return;
        var prompt = WpfDialogService.PromptText(
            "Crear conjunto", "Nombre del conjunto:", selectedPartida?.Descripcion ?? "Nuevo conjunto");
        if (string.IsNullOrWhiteSpace(prompt)) return;
        // The code is built from the local date and time to the minute; without a selected partida
        // the unit defaults to "UN".
        var conjunto = new ConjuntoElectricoRow
        {
            Codigo = $"CE-{DateTime.Now:yyMMdd-HHmm}",
            Nombre = prompt.Trim(),
            Descripcion = selectedPartida?.Descripcion ?? "",
            Unidad = selectedPartida?.Unidad ?? "UN",
            TipoConjunto = "General"
        };
        // Each resource is copied field by field with Factor fixed at 1; the id, price source,
        // price date and note are not carried over.
        foreach (var r in currentApu.Recursos)
        {
            conjunto.Recursos.Add(new ConjuntoRecursoRow
            {
                Tipo = r.Tipo,
                Codigo = r.CodigoMaterial,
                Descripcion = r.Descripcion,
                Unidad = r.Unidad,
                Rendimiento = r.Rendimiento,
                Factor = 1m,
                PrecioUf = r.PrecioUf,
                ValorHHUf = r.ValorHHUf,
                MermaPct = r.MermaPct
            });
        }
        // The conjunto is added to the project and marked dirty before the global-library save;
        // the result of TrySave only chooses how the message ends, and the conjunto stays in the
        // project either way.
        session.ConjuntosElectricos.Add(conjunto);
        session.MarkDirty(ProjectDirtyScope.ConjuntosElectricos);
        var savedToGlobalLibrary = MileTo.Infrastructure.ConjuntoTemplateStore.TrySave(conjunto, WpfAppHost.Current?.Services.ConjuntoTemplateStore);
        WpfDialogService.Info("Conjunto creado", $"Conjunto '{conjunto.Nombre}' creado con {conjunto.Recursos.Count} recursos." +
            (savedToGlobalLibrary
                ? "\nGuardado en la biblioteca global: visible en todos los proyectos."
                : "\nNo se pudo guardar en la biblioteca global (solo en este proyecto)."));
    }
}
