namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Resultado reutilizable para los flujos de importación y pegado del itemizado.
/// </summary>
public sealed record ItemizadoImportOutcome(
    bool Success,
    bool Cancelled,
    IReadOnlyList<ItemizadoRow> Rows,
    ItemizadoImportPlan? Plan,
    string? StatusMessage,
    string? ErrorTitle,
    string? ErrorMessage);

/// <summary>
/// Coordinator thin para importación y pegado de itemizado.
/// It converts import plans into the same validated preview flow used by paste.
/// Matching y validación de modelo se delegan al presenter.
/// </summary>
public sealed class ItemizadoImportCoordinator
{
    private readonly ItemizadoPresenter presenter;

    public ItemizadoImportCoordinator(ItemizadoPresenter presenter)
    {
        // Fails fast on a null presenter, since every import and paste path delegates to it.
        this.presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
    }

    /// <summary>
    /// Importa el archivo Excel, valida el resultado y determina si el usuario debe confirmar.
    /// </summary>
    public async Task<ItemizadoImportOutcome> ImportExcelAsync(string filePath, string? sheetName = null)
    {
        // Plan building reads the spreadsheet off the UI thread; the preview dialog shown
        // afterwards must run back on the calling thread.
        var (plan, error) = await Task.Run(() =>
            presenter.TryBuildImportPlan(filePath, sheetName, "Importar itemizado"));

        // A reported error takes precedence over any plan returned alongside it.
        if (!string.IsNullOrWhiteSpace(error))
            return new ItemizadoImportOutcome(false, false, [], null, null, "Importar tabla", error);

        // A null plan without an error is still treated as a failure, with both a status line and
        // a dialog message.
        if (plan is null)
            return new ItemizadoImportOutcome(false, false, [], null, "El archivo no produjo ningún plan de importación.", "Importar tabla", "El archivo no produjo ningún plan de importación. Verifica que tenga filas de itemizado.");

        return ResolveImportPlan(plan);
    }

    /// <summary>
    /// Resuelve un plan de importación ya construido y muestra el preview cuando corresponde.
    /// </summary>
    internal ItemizadoImportOutcome ResolveImportPlan(ItemizadoImportPlan plan)
    {
        var resolved = ItemizadoImportPasteResolver.ResolveImportPlan(plan);

        // When preview is required, the rows the user accepts in the dialog replace the resolver's
        // rows; every other action is mapped without user interaction.
        if (resolved.Action == ItemizadoImportResolveAction.NeedsUiPreview)
        {
            var previewResult = ItemizadoImportDialog.ShowPreview(plan);
            // Cancelling is reported with Cancelled set and Success clear, carrying no rows and no
            // error, so callers can tell it apart from a failure.
            if (!previewResult.Confirmed)
                return new ItemizadoImportOutcome(false, true, [], plan, "Importación cancelada.", null, null);

            var confirmSummary = BuildRowsSummary("Importación", previewResult.ImportedCount, previewResult.RejectedCount, previewResult.WarningCount);
            return new ItemizadoImportOutcome(true, false, previewResult.Rows, plan, $"{confirmSummary}. Guarde el proyecto para persistir los cambios.", null, null);
        }

        return MapPasteResult(resolved, plan);
    }

    /// <summary>
    /// Valida las filas pegadas contra el modelo y muestra el mismo preview que una importación.
    /// </summary>
    public ItemizadoImportOutcome ResolvePaste(PegarItemizadoResult result, ItemizadoImportPlan? plan, bool showPreview)
    {
        var resolved = ItemizadoImportPasteResolver.Resolve(result, plan, showPreview);

        if (resolved.Action == ItemizadoImportResolveAction.NeedsUiPreview)
        {
            var previewResult = ItemizadoPasteDialog.ShowPreview(result, plan);
            if (!previewResult.Confirmed)
                return new ItemizadoImportOutcome(false, true, [], plan, "Pegado cancelado.", null, null);

            var summary = BuildRowsSummary("Pegado", previewResult.ImportedCount, previewResult.RejectedCount, previewResult.WarningCount);
            return new ItemizadoImportOutcome(true, false, previewResult.Rows, plan, BuildPasteStatus(summary, result.Warning), null, null);
        }

        return MapPasteResult(resolved, plan);
    }

    private static ItemizadoImportOutcome MapPasteResult(ItemizadoPasteResolveResult resolved, ItemizadoImportPlan? plan)
    {
        // Only AcceptDirectly carries rows. NeedsUiPreview reaching here, or an unknown action, yields
        // an outcome that is neither successful, cancelled nor an error, with no message.
        return resolved.Action switch
        {
            ItemizadoImportResolveAction.Cancelled => new ItemizadoImportOutcome(
                false,
                true,
                Array.Empty<ItemizadoRow>(),
                plan,
                resolved.StatusMessage,
                null,
                null),
            ItemizadoImportResolveAction.NeedsUiPreview => new ItemizadoImportOutcome(
                false,
                false,
                Array.Empty<ItemizadoRow>(),
                plan,
                null,
                null,
                null),
            ItemizadoImportResolveAction.Failed => new ItemizadoImportOutcome(
                false,
                false,
                Array.Empty<ItemizadoRow>(),
                plan,
                resolved.StatusMessage,
                resolved.ErrorTitle,
                resolved.ErrorMessage),
            ItemizadoImportResolveAction.AcceptDirectly => new ItemizadoImportOutcome(
                true,
                false,
                resolved.Rows,
                plan,
                resolved.StatusMessage,
                null,
                null),
            _ => new ItemizadoImportOutcome(
                false,
                false,
                Array.Empty<ItemizadoRow>(),
                plan,
                null,
                null,
                null),
        };
    }

    /// <summary>
    /// A null summary yields a status beginning with the separator; the save reminder is always
    /// appended.
    /// </summary>
    private static string BuildPasteStatus(string? summary, string? warning)
    {
        var status = summary ?? "";
        if (!string.IsNullOrWhiteSpace(warning))
            status += " · Advertencia: " + warning;
        status += ". Guarde el proyecto para persistir los cambios.";
        return status;
    }

    private static string BuildRowsSummary(string action, int imported, int rejected, int warnings)
    {
        return ItemizadoImportSummary.FormatStatus(action, imported, rejected, warnings);
    }
}
