/*
 * Decides what happens to itemized rows arriving from a paste or an import plan. Each source row
 * is wrapped in an ItemizadoImportPreviewRow that validates itself, and wrappers whose item codes
 * repeat are flagged as duplicates. ItemizadoImportPreviewPolicy then decides whether a UI preview
 * is needed. Without one, non-rejected wrappers are turned back into ItemizadoRow values, and the
 * result is Failed if no valid partidas remain. Wrappers keep editable state, and each mutator
 * re-runs Revalidate so IsRejected and RejectionReason stay current. Summary counting, row-count
 * limits and page presentation records complete the flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public static class ItemizadoImportPasteResolver
{
    /// <summary>
    /// Checks run in a fixed order: empty paste, missing plan, preview, warning, no valid partidas,
    /// accept. When showPreview is true, a non-blank Warning already forces the preview, so the
    /// warning failure is only reached with showPreview false.
    /// </summary>
    public static ItemizadoPasteResolveResult Resolve(
        PegarItemizadoResult result,
        ItemizadoImportPlan? plan,
        bool showPreview)
    {
        if (result.Rows.Count == 0)
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.Failed,
                Array.Empty<ItemizadoRow>(),
                "No se encontraron filas válidas en el portapapeles.");
        }

        if (plan == null)
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.Failed,
                Array.Empty<ItemizadoRow>());
        }

        // Preview rows are built before the policy call so per-row rejections and warnings can
        // force the preview, while duplicates are checked on the raw rows.
        var previewRows = ItemizadoImportPreviewService.CreateValidatedPreviewRows(result.Rows);
        var hasIssues = ItemizadoImportPreviewService.HasValidationIssues(previewRows);
        var hasDupes = ItemizadoImportValidation.HasDuplicatePartidaCodes(result.Rows);

        if (showPreview && ItemizadoImportPreviewPolicy.ShouldShowPastePreview(result, hasIssues, hasDupes))
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.NeedsUiPreview,
                Array.Empty<ItemizadoRow>());
        }

        if (!string.IsNullOrWhiteSpace(result.Warning))
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.Failed,
                Array.Empty<ItemizadoRow>(),
                null,
                "Pegar itemizado",
                result.Warning);
        }

        // Title rows never count; for example, three titles plus two rejected partidas give 0 and
        // fail.
        var valid = previewRows.Count(r => !r.EsTitulo && !r.IsRejected);
        if (valid == 0)
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.Failed,
                Array.Empty<ItemizadoRow>(),
                "Pegado cancelado: sin partidas válidas.",
                "Pegar itemizado",
                "No hay partidas válidas para pegar.");
        }

        // The status text reports plan.Partidas, not the number of rows actually accepted.
        return new ItemizadoPasteResolveResult(
            ItemizadoImportResolveAction.AcceptDirectly,
            ItemizadoImportPreviewService.AcceptRows(previewRows),
            BuildPasteStatus(plan, result.Warning));
    }

    /// <summary>
    /// Unlike Resolve, there is no showPreview switch and no warning check, and an accepted result
    /// carries no status text.
    /// </summary>
    public static ItemizadoPasteResolveResult ResolveImportPlan(ItemizadoImportPlan plan)
    {
        var previewRows = ItemizadoImportPreviewService.CreateValidatedPreviewRows(plan.Rows);
        var hasIssues = ItemizadoImportPreviewService.HasValidationIssues(previewRows);
        var hasDupes = ItemizadoImportValidation.HasDuplicatePartidaCodes(plan.Rows);

        // Replace confirmation only forces a preview above 5 rows; a 5-row plan needing
        // replacement is accepted directly if otherwise clean.
        if (ItemizadoImportPreviewPolicy.ShouldShowImportPreview(plan, hasIssues, hasDupes))
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.NeedsUiPreview,
                Array.Empty<ItemizadoRow>());
        }

        var valid = previewRows.Count(r => !r.EsTitulo && !r.IsRejected);
        if (valid == 0)
        {
            return new ItemizadoPasteResolveResult(
                ItemizadoImportResolveAction.Failed,
                Array.Empty<ItemizadoRow>(),
                "Importación cancelada: sin partidas válidas.",
                "Importar tabla",
                "No hay partidas válidas para importar.");
        }

        return new ItemizadoPasteResolveResult(
            ItemizadoImportResolveAction.AcceptDirectly,
            ItemizadoImportPreviewService.AcceptRows(previewRows));
    }

    /// <summary>
    /// With Partidas 1234 and warning "x", this yields "Pegado completado: 1,234 partidas ·
    /// Advertencia: x. Guarde…", with the group separator taken from the current culture.
    /// </summary>
    private static string BuildPasteStatus(ItemizadoImportPlan plan, string? warning)
    {
        var template = $"Pegado completado: {plan.Partidas:N0} partidas";
        if (!string.IsNullOrWhiteSpace(warning))
            template += " · Advertencia: " + warning;
        return template + ". Guarde el proyecto para persistir los cambios.";
    }
}

public static class ItemizadoImportPreviewPolicy
{
    /// <summary>
    /// Strictly greater: 50 rows alone do not trigger a preview, 51 do.
    /// </summary>
    public const int PastePreviewRowThreshold = 50;

    public static bool ShouldShowPastePreview(
        PegarItemizadoResult result,
        bool hasValidationIssues = false,
        bool hasDuplicateWbs = false)
    {
        return result.Rows.Count > PastePreviewRowThreshold
               || !string.IsNullOrWhiteSpace(result.Warning)
               || hasValidationIssues
               || hasDuplicateWbs;
    }

    public static bool ShouldShowImportPreview(
        ItemizadoImportPlan plan,
        bool hasValidationIssues = false,
        bool hasDuplicateWbs = false)
    {
        return plan.Rows.Count > PastePreviewRowThreshold
               || hasValidationIssues
               || hasDuplicateWbs
               || (plan.RequiresReplaceConfirmation && plan.Rows.Count > 5);
    }
}

public sealed class ItemizadoImportPreviewRow
{
    private readonly ItemizadoRow _source;
    private bool _duplicateWbs;

    /// <summary>
    /// A null source throws, and null strings become empty. Revalidate runs last, so rejection
    /// state is correct from construction, with the duplicate flag initially off.
    /// </summary>
    public ItemizadoImportPreviewRow(ItemizadoRow source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        Item = source.Item ?? "";
        Descripcion = source.Descripcion ?? "";
        Unidad = source.Unidad ?? "";
        // Imported rows carry the budget quantity in CantidadOriginal; Cantidad is the measured one.
        Cantidad = source.CantidadOriginal;
        EsTitulo = source.EsTitulo;
        Revalidate();
    }

    public ItemizadoRow Source => _source;
    public bool EsTitulo { get; }
    public string Item { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public bool IsRejected { get; private set; }
    public string RejectionReason { get; private set; } = "";

    /// <summary>
    /// Only CreateValidatedPreviewRows and RefreshDuplicateFlags set this; it is never recomputed
    /// from Item on its own.
    /// </summary>
    public void SetDuplicateWbs(bool value)
    {
        _duplicateWbs = value;
        Revalidate();
    }

    /// <summary>
    /// The order decides which reason wins. Titles are never rejected, duplicates beat a missing
    /// description, and a missing code leaves the row accepted but with a non-empty
    /// RejectionReason. Callers treat that combination as a warning.
    /// </summary>
    public void Revalidate()
    {
        if (EsTitulo)
        {
            IsRejected = false;
            RejectionReason = "";
            return;
        }

        // Blank codes cannot be duplicates, matching the duplicate finders, which skip blank
        // items.
        if (_duplicateWbs && !string.IsNullOrWhiteSpace(Item))
        {
            IsRejected = true;
            RejectionReason = "Código WBS duplicado";
            return;
        }

        if (string.IsNullOrWhiteSpace(Descripcion))
        {
            IsRejected = true;
            RejectionReason = "Descripción requerida";
            return;
        }

        if (string.IsNullOrWhiteSpace(Item))
        {
            IsRejected = false;
            RejectionReason = "Sin código — se importará igual";
            return;
        }

        if (Cantidad < 0)
        {
            IsRejected = true;
            RejectionReason = "Cantidad no puede ser < 0";
            return;
        }

        IsRejected = false;
        RejectionReason = "";
    }

    /// <summary>
    /// Replaces a blank code with a fixed placeholder, which clears the missing-code warning on the
    /// next Revalidate.
    /// </summary>
    public void FixEmptyCode()
    {
        if (string.IsNullOrWhiteSpace(Item))
            Item = "(sin código)";
        Revalidate();
    }

    /// <summary>
    /// Negative quantities are clamped to 0, which removes that rejection.
    /// </summary>
    public void FixQuantity()
    {
        if (Cantidad < 0)
            Cantidad = 0;
        Revalidate();
    }

    /// <summary>
    /// Mirrors the constructor mapping: the edited Cantidad goes back to CantidadOriginal, and the
    /// source's Cantidad passes through unchanged. WBSCode is rederived from the possibly edited
    /// Item, and an empty PartidaId receives a fresh Guid.
    /// </summary>
    public ItemizadoRow ToRow()
    {
        return new ItemizadoRow
        {
            PartidaId = _source.PartidaId == Guid.Empty ? Guid.NewGuid() : _source.PartidaId,
            Id = _source.Id,
            Item = Item,
            WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(Item),
            Descripcion = Descripcion,
            Unidad = Unidad,
            Cantidad = _source.Cantidad,
            CantidadOriginal = Cantidad,
            EsTitulo = EsTitulo,
            ParentId = _source.ParentId,
            NivelJerarquico = _source.NivelJerarquico,
            ExcluidoCubicacion = _source.ExcluidoCubicacion,
            MotivoNoCubicar = _source.MotivoNoCubicar,
            Observaciones = _source.Observaciones
        };
    }
}

public static class ItemizadoImportPreviewService
{
    public static List<ItemizadoImportPreviewRow> CreateValidatedPreviewRows(
        IEnumerable<ItemizadoRow> source)
    {
        // The source is enumerated twice, here and in FindDuplicatePartidaCodes, so it must yield
        // the same rows each time.
        var previewRows = source.Select(r => new ItemizadoImportPreviewRow(r)).ToList();
        var dupes = ItemizadoImportValidation.FindDuplicatePartidaCodes(source);
        foreach (var row in previewRows.Where(r => !r.EsTitulo && !string.IsNullOrWhiteSpace(r.Item)))
        {
            // Both sides are trimmed, and the set compares ignoring case, so "A1" and "a1 " are
            // the same code.
            if (dupes.Contains(row.Item.Trim()))
                row.SetDuplicateWbs(true);
        }

        return previewRows;
    }

    /// <summary>
    /// A non-title row with only a warning, such as a missing code, counts as an issue and
    /// therefore forces a preview.
    /// </summary>
    public static bool HasValidationIssues(IEnumerable<ItemizadoImportPreviewRow> rows)
        => rows.Any(r => r.IsRejected || (!r.EsTitulo && !string.IsNullOrWhiteSpace(r.RejectionReason)));

    /// <summary>
    /// Recomputes duplicates from the current, possibly edited Item values: all flags are cleared
    /// first, then every member of each repeated trimmed code, ignoring case, is flagged again.
    /// </summary>
    public static void RefreshDuplicateFlags(IList<ItemizadoImportPreviewRow> rows)
    {
        foreach (var row in rows)
            row.SetDuplicateWbs(false);

        var groups = rows
            .Where(r => !r.EsTitulo && !string.IsNullOrWhiteSpace(r.Item))
            .GroupBy(r => r.Item.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (var group in groups)
        {
            foreach (var row in group)
                row.SetDuplicateWbs(true);
        }
    }

    /// <summary>
    /// Rows carrying only a warning are kept; only IsRejected rows are dropped.
    /// </summary>
    public static IReadOnlyList<ItemizadoRow> AcceptRows(IEnumerable<ItemizadoImportPreviewRow> rows)
    {
        return rows
            .Where(r => !r.IsRejected)
            .Select(r => r.ToRow())
            .ToList();
    }
}

public static class ItemizadoImportSummary
{
    /// <summary>
    /// Titles are skipped. A warning row counts both as imported and as a warning, so Imported +
    /// Rejected equals the number of non-title rows.
    /// </summary>
    public static (int Imported, int Rejected, int Warnings) CountPreviewRows(
        IEnumerable<ItemizadoImportPreviewRow> rows)
    {
        var rejected = 0;
        var warnings = 0;
        var imported = 0;

        foreach (var row in rows)
        {
            if (row.EsTitulo)
                continue;

            if (row.IsRejected)
            {
                rejected++;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(row.RejectionReason))
                warnings++;

            imported++;
        }

        return (imported, rejected, warnings);
    }

    public static string FormatStatus(string action, int imported, int rejected, int warnings)
        => $"{action} completada: {imported:N0} filas importadas, {rejected:N0} rechazadas, {warnings:N0} advertencias";
}

public static class ItemizadoImportValidation
{
    public const int MaxImportRows = 10_000;

    /// <summary>
    /// Null means acceptable: 10,000 rows pass, 10,001 return the message.
    /// </summary>
    public static string? ValidateRowCount(int rowCount)
    {
        if (rowCount <= MaxImportRows)
            return null;

        return $"El itemizado tiene {rowCount:N0} filas; el máximo permitido es {MaxImportRows:N0}. Divida el archivo o reduzca el alcance.";
    }

    /// <summary>
    /// A code lands in duplicates on its second sighting; later repeats add nothing, so three "A1"
    /// rows give one entry.
    /// </summary>
    public static HashSet<string> FindDuplicatePartidaCodes(IEnumerable<ItemizadoRow> rows)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows.Where(r => !r.EsTitulo && !string.IsNullOrWhiteSpace(r.Item)))
        {
            var key = row.Item.Trim();
            if (!seen.Add(key))
                duplicates.Add(key);
        }

        return duplicates;
    }

    public static bool HasDuplicatePartidaCodes(IEnumerable<ItemizadoRow> rows)
        => FindDuplicatePartidaCodes(rows).Count > 0;
}

public sealed record ItemizadoSummaryMetrics(
    int TotalPartidas,
    int Completas,
    int Incompletas,
    int SinCubicar,
    int SinPrecio,
    decimal CompletedPct,
    decimal TotalUfCubicadas);

public sealed class ItemizadoRowPresentation
{
    public required int SourceIndex { get; init; }
    public required string Id { get; init; }
    public required string ParentId { get; init; }
    public required string Item { get; init; }
    public required string Descripcion { get; init; }
    public required string Unidad { get; init; }
    public required decimal Cantidad { get; init; }
    public required bool EsTitulo { get; init; }
    public required bool ExcluidoCubicacion { get; init; }
    public required PartidaCompletionState CompletionState { get; init; }
    public required decimal CompletionPct { get; init; }
    public required decimal UnitPriceUf { get; init; }
    /// <summary>
    /// TotalUf and HasPrice remain settable after construction, unlike the init-only members.
    /// </summary>
    public decimal TotalUf { get; set; }
    public bool HasPrice { get; set; }
    public required string StatusLabel { get; init; }
    public required string StatusKind { get; init; }
}

/// <summary>
/// Bundles the presentation rows with their summary and completion figures for one page render.
/// </summary>
public sealed record ItemizadoPageState(
    IReadOnlyList<ItemizadoRowPresentation> Rows,
    ItemizadoSummaryMetrics Summary,
    PartidaCompletionSummary Completion);
