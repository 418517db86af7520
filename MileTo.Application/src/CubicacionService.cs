/*
 * Manages the quantity-takeoff rows that belong to one item id inside a list owned by the caller,
 * mostly by changing that list in place. Rows are found by visual position, meaning their order
 * among rows with the same item id, compared ignoring case. Missing rows are appended, so a new
 * row becomes the last one for its item. Other methods fill rows from catalog materials, sync
 * their prices, clone all of one item's rows together with its header labels and cell comments,
 * and keep per-item quantity column labels. Every label read, save or comparison passes through
 * NormalizeQtyHeaderLabel, so labels that are blank or missing compare equal to the default "Zona
 * n".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Returned by SaveHeadersForItem: Values holds the normalized labels, Changed tells whether they
/// differ from what was stored, Stored tells whether they were written to the dictionary, and
/// AllDefaults tells whether every label equals its default.
/// </summary>
public sealed record QtyHeaderUpdateResult(
    string[] Values,
    bool Changed,
    bool Stored,
    bool AllDefaults);

/// <summary>
/// Dominio puro de Cubicación. Recibe decimales ya normalizados.
/// No conoce widgets ni TextBox. No usa decimal.Parse.
/// </summary>
public sealed class CubicacionService : ICubicacionService
{
    /// <summary>
    /// Devuelve filas por cubicacion.ItemId usando match insensible a mayúsculas/minúsculas.
    /// Preserva el orden relativo de lista. Si onlyWithCode es true, filtra sólo filas con Codigo.
    /// </summary>
    public List<CubicacionRow> GetRowsForItem(
        IEnumerable<CubicacionRow> cubicacion,
        string itemId,
        bool onlyWithCode = false)
    {
        return CubicacionItemIndex.FilterRows(cubicacion, itemId, onlyWithCode);
    }

    /// <summary>
    /// Variante explícita para materiales. El UI puede pasar onlyWithCode por compatibilidad,
    /// pero el dominio mantiene ambos caminos: visual por ID y persistencia/total por Codigo válido.
    /// </summary>
    public List<CubicacionRow> GetRowsForItem(
        IReadOnlyDictionary<string, List<CubicacionRow>> index,
        string itemId,
        bool onlyWithCode = false)
    {
        return CubicacionItemIndex.GetRows(index, itemId, onlyWithCode);
    }

    /// <summary>
    /// Devuelve la fila de la posición visual indicada (índice 0-based relativo a la partida).
    /// Devuelve null si el índice está fuera de rango.
    /// </summary>
    public CubicacionRow? GetVisualRow(
        IEnumerable<CubicacionRow> cubicacion,
        string itemId,
        int visualIndex)
    {
        // A negative index is rejected before filtering so the list is never indexed below zero.
        // Example: for the list [A1, B1, A2] with item "a", visual index 1 returns A2, and index 2
        // returns null.
        if (visualIndex < 0) return null;
        var rows = GetRowsForItem(cubicacion, itemId, onlyWithCode: false);
        if (visualIndex >= rows.Count) return null;
        return rows[visualIndex];
    }

    public Result<CubicacionRow, ValidationError> TryGetOrCreateVisualRow(
        List<CubicacionRow>? cubicacion,
        string itemId,
        int visualIndex)
    {
        // Bad input comes back as a coded failure rather than an exception, so the UI can show the
        // message. Only valid arguments reach GetOrCreateVisualRow.
        if (cubicacion == null)
            return Result<CubicacionRow, ValidationError>.Failure(
                new ValidationError("CUB-ROW-001", "La lista de cubicación no puede ser nula.", "cubicacion"));

        if (string.IsNullOrWhiteSpace(itemId))
            return Result<CubicacionRow, ValidationError>.Failure(
                new ValidationError("CUB-ROW-002", "Debe seleccionar una partida antes de agregar materiales.", "itemId"));

        if (visualIndex < 0)
            return Result<CubicacionRow, ValidationError>.Failure(
                new ValidationError("CUB-ROW-003", "La fila visual no puede ser negativa.", "visualIndex"));

        return Result<CubicacionRow, ValidationError>.Success(
            GetOrCreateVisualRow(cubicacion, itemId, visualIndex));
    }

    /// <summary>
    /// Devuelve la fila en la posición visual dada (0-based, relativa a la partida).
    /// Si no existe, crea una nueva con un Id único (no string.Empty).
    /// Preserva la invariante histórica basada en índices visuales.
    /// </summary>
    public CubicacionRow GetOrCreateVisualRow(
        List<CubicacionRow> cubicacion,
        string itemId,
        int visualIndex)
    {
        // If the index is past the item's last row, the new row is appended and takes the position
        // equal to the old row count, not the index that was asked for. Example: an item with 2
        // rows and index 5 gets a new row at position 2.
        var existing = GetVisualRow(cubicacion, itemId, visualIndex);
        if (existing != null) return existing;

        // The Tipo and Area values given here match the ones ClearRow sets, so a new row and a
        // cleared row start out the same. The "N" format gives an Id of 32 hex digits with no
        // hyphens.
        var row = new CubicacionRow
        {
            Id     = Guid.NewGuid().ToString("N"),
            ItemId = itemId ?? "",
            Tipo   = "MAT",
            Area   = "General",
        };
        cubicacion.Add(row);
        return row;
    }

    /// <summary>
    /// Limpia todos los campos de una fila a sus valores por defecto,
    /// conservando el Id y el ItemId originales.
    /// </summary>
    public void ClearRow(CubicacionRow row)
    {
        // Members not listed here, such as Id, ItemId, Categoria, Esclavo and NotaInterna, keep
        // their values. The two override percentages are reset to -1 rather than 0.
        row.Codigo               = "";
        row.Descripcion          = "";
        row.Unidad               = "";
        row.Cantidad             = 0m;
        row.MatClp               = 0m;
        row.MoClp                = 0m;
        row.MatUf                = 0m;
        row.MoUf                 = 0m;
        row.Tipo                 = "MAT";
        row.Area                 = "General";
        row.QtyExpressions       = Array.Empty<string>();
        row.TotalExpression      = "";
        row.Operacion            = "";
        row.MermaPctOverride     = -1m;
        row.HerramientasPctOverride = -1m;
        row.RedondeoMultiplo     = 0m;
        row.RedondeoModo         = "Ninguno";
    }

    /// <summary>
    /// Elimina filas vacías (sin Codigo, sin Operacion, Cantidad=0, sin fórmulas) de una partida.
    /// Preserva filas con datos reales o esclavos con Codigo.
    /// </summary>
    public void RemoveEmptyRowsForItem(List<CubicacionRow> cubicacion, string itemId)
    {
        // A row is removed only when all four tests pass. Descripcion, prices and Esclavo are not
        // checked, so a row that has only a description still counts as empty here, unlike in
        // HasCubicacionContent. Expressions that are all blank also count as empty.
        cubicacion.RemoveAll(x =>
            string.Equals(x.ItemId, itemId ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(x.Codigo) &&
            string.IsNullOrWhiteSpace(x.Operacion) &&
            x.Cantidad == 0m &&
            (x.QtyExpressions == null || !x.QtyExpressions.Any(v => !string.IsNullOrWhiteSpace(v))));
    }

    /// <summary>
    /// Aplica datos de un MaterialRow del catálogo a una CubicacionRow.
    /// Solo actualiza si hay un material seleccionado.
    /// </summary>
    public void ApplyMaterial(CubicacionRow row, MaterialRow material, decimal valorUfClp = 0m, ProjectInfoRow? project = null)
    {
        // Fields are overwritten with no check on the material. RecalcularUf runs after both CLP
        // prices are set so the UF values come from the new prices. Cantidad is left as it is.
        row.Codigo      = CodeHelper.Normalize(material.Codigo);
        row.Descripcion = material.Descripcion;
        row.Unidad      = material.Unidad;
        row.Categoria   = material.Categoria;
        row.MatClp      = material.MatClp;
        row.MoClp       = MaterialMoResolver.MoClpEfectiva(material, project);
        row.RecalcularUf(valorUfClp);

        if (!row.TipoManual)
            row.Tipo = TipoRecursoFamilia.Resolver(material.Categoria);
    }

    /// <summary>
    /// Sincroniza MatClp/MoClp/Categoria de cada fila cuyo Codigo esté en el catálogo.
    /// No toca cantidades. No modifica filas sin Codigo.
    /// Para cada fila cuyo precio actual difiera del catálogo: actualiza en lugar
    /// y, si se pasa una lista de valorizaciones, también actualiza su snapshot.
    /// Devuelve cuántas filas fueron actualizadas.
    /// </summary>
    public int SyncPricesFromCatalog(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        decimal valorUfClp,
        ProjectInfoRow? project = null)
        => SyncPricesFromCatalog(cubicacion, materiales, valorUfClp, null, project);

    public int SyncPricesFromCatalog(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        decimal valorUfClp,
        IList<CubicacionValorizacionRow>? valorizaciones,
        ProjectInfoRow? project = null)
    {
        // Catalog lookup is keyed by the normalized code. When codes repeat, the first material in
        // input order wins, and materials without a code are ignored. A null catalog means nothing
        // matches, so the method returns 0.
        var catalog = (materiales ?? Enumerable.Empty<MaterialRow>())
            .Where(m => !string.IsNullOrWhiteSpace(m.Codigo))
            .GroupBy(m => CodeHelper.Normalize(m.Codigo))
            .ToDictionary(g => g.Key, g => g.First());

        // Valorizations are found by RecursoId ignoring case, with the first entry for each id
        // kept. They are later looked up with row.Id, so a valorization matches the row whose Id
        // equals its RecursoId.
        Dictionary<string, CubicacionValorizacionRow>? valorByRecursoId = null;
        if (valorizaciones != null)
        {
            valorByRecursoId = new Dictionary<string, CubicacionValorizacionRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in valorizaciones)
            {
                if (!string.IsNullOrWhiteSpace(v.RecursoId) &&
                    !valorByRecursoId.ContainsKey(v.RecursoId))
                    valorByRecursoId[v.RecursoId] = v;
            }
        }

        int count = 0;
        foreach (var row in cubicacion ?? Enumerable.Empty<CubicacionRow>())
        {
            // Rows with no code, or whose normalized code is not in the catalog, are skipped
            // untouched.
            if (string.IsNullOrWhiteSpace(row.Codigo)) continue;
            if (!catalog.TryGetValue(CodeHelper.Normalize(row.Codigo), out var mat)) continue;

            bool changed = false;

            // A change of category counts as an update on its own, and it also re-resolves Tipo
            // unless the user set Tipo by hand.
            if (row.Categoria != mat.Categoria)
            {
                row.Categoria = mat.Categoria;
                changed = true;
                if (!row.TipoManual)
                    row.Tipo = TipoRecursoFamilia.Resolver(mat.Categoria);
            }

            decimal nextMo = MaterialMoResolver.MoClpEfectiva(mat, project);
            // Exact decimal equality: when both CLP prices already match, UF is not recalculated
            // and the snapshot is not touched. The row is counted only if its category changed.
            if (row.MatClp == mat.MatClp && row.MoClp == nextMo)
            {
                if (changed) count++;
                continue;
            }

            row.MatClp = mat.MatClp;
            row.MoClp  = nextMo;
            // UF is recomputed from the new CLP values, and those UF values are then copied into
            // the snapshot below.
            row.RecalcularUf(valorUfClp);

            if (valorByRecursoId != null &&
                valorByRecursoId.TryGetValue(row.Id, out var valor))
            {
                valor.MatClp       = mat.MatClp;
                valor.MoClp        = nextMo;
                valor.MatUf        = row.MatUf;
                valor.MoUf         = row.MoUf;
                valor.FuentePrecio = "Lista de precios";
                // A FechaPrecio left at default(DateTime) is replaced with today's date so the
                // snapshot always carries a real price date.
                valor.FechaPrecio  = mat.FechaPrecio == default
                    ? DateTime.Today
                    : mat.FechaPrecio;
            }

            // Each row adds at most 1 to the count, even when its category and its prices both
            // changed.
            count++;
        }

        return count;
    }

    /// <summary>
    /// Devuelve una nueva fila (copia completa) con Id nuevo y ItemId =
    /// <paramref name="targetItemId"/>. No la inserta en la lista — eso queda
    /// a cargo del llamador. El Esclavo (si existe) también se copia
    /// profundamente.
    /// </summary>
    public CubicacionRow CloneRowForItem(CubicacionRow source, string targetItemId)
    {
        // The expressions array is copied so edits to the clone's expressions don't affect the
        // source's array. The new Id keeps the clone from colliding with the source row in
        // id-based lookups such as cell comments.
        if (source is null) throw new ArgumentNullException(nameof(source));

        return new CubicacionRow
        {
            Id                    = Guid.NewGuid().ToString("N"),
            ItemId                = targetItemId ?? string.Empty,
            Tipo                  = source.Tipo,
            Codigo                = source.Codigo,
            Descripcion           = source.Descripcion,
            Unidad                = source.Unidad,
            Categoria             = source.Categoria,
            Cantidad              = source.Cantidad,
            MatClp                = source.MatClp,
            MoClp                 = source.MoClp,
            MatUf                 = source.MatUf,
            MoUf                  = source.MoUf,
            Area                  = source.Area,
            QtyExpressions        = (source.QtyExpressions ?? Array.Empty<string>()).ToArray(),
            TotalExpression       = source.TotalExpression,
            MermaPctOverride      = source.MermaPctOverride,
            HerramientasPctOverride = source.HerramientasPctOverride,
            RedondeoMultiplo      = source.RedondeoMultiplo,
            RedondeoModo          = source.RedondeoModo,
            NotaInterna           = source.NotaInterna,
            GgUtFactor            = source.GgUtFactor,
            Operacion             = source.Operacion ?? "",
            Esclavo               = source.Esclavo?.Clone(),
        };
    }

    /// <summary>
    /// Null options means all three flags are true. When the source has no rows with content, the
    /// method returns early and nothing changes, including the target rows, headers and comments.
    /// </summary>
    public CubicacionCloneResult CloneItemCubicacion(
        List<CubicacionRow> cubicacion,
        string sourceItemId,
        string targetItemId,
        Dictionary<string, string[]>? qtyHeadersByItem = null,
        IList<CubicacionCellCommentRow>? cellComments = null,
        CubicacionCloneOptions? options = null)
    {
        if (cubicacion is null) throw new ArgumentNullException(nameof(cubicacion));

        sourceItemId = (sourceItemId ?? string.Empty).Trim();
        targetItemId = (targetItemId ?? string.Empty).Trim();
        options ??= new CubicacionCloneOptions(true, true, true);

        if (string.IsNullOrWhiteSpace(sourceItemId))
            throw new ArgumentException("Debe indicar una partida origen.", nameof(sourceItemId));
        if (string.IsNullOrWhiteSpace(targetItemId))
            throw new ArgumentException("Debe indicar una partida destino.", nameof(targetItemId));
        if (string.Equals(sourceItemId, targetItemId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La partida origen y la partida destino deben ser distintas.");

        // Only rows with content are cloned, so blank placeholder rows of the source are not
        // carried over to the target.
        var sourceRows = cubicacion
            .Where(x =>
                string.Equals(x.ItemId, sourceItemId, StringComparison.OrdinalIgnoreCase) &&
                HasCubicacionContent(x))
            .ToList();
        if (sourceRows.Count == 0)
            return new CubicacionCloneResult(0, 0, false, false, 0, sourceItemId, targetItemId);

        // Target positions are taken before any removal so the clones can go where the target rows
        // used to be.
        var targetIndexes = cubicacion
            .Select((row, index) => new { row, index })
            .Where(x => string.Equals(x.row.ItemId, targetItemId, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.index)
            .ToList();
        int firstTargetIndex = targetIndexes.Count > 0 ? targetIndexes[0] : -1;
        int lastTargetIndex = targetIndexes.Count > 0 ? targetIndexes[^1] : -1;

        int removedTargetRows = 0;
        if (options.ReplaceTarget)
        {
            removedTargetRows = cubicacion.RemoveAll(x =>
                string.Equals(x.ItemId, targetItemId, StringComparison.OrdinalIgnoreCase));
        }

        var clones = sourceRows.Select(row => CloneRowForItem(row, targetItemId)).ToList();
        // Example: for [S1, T1, T2, X], replacing removes T1 and T2, giving [S1, X], and the
        // clones go in at index min(1, 2) = 1. Appending keeps T1 and T2 and inserts at 3, right
        // after T2. With no target rows, the clones go at the end. Math.Min keeps the index valid
        // after the removal shrinks the list.
        int insertIndex = options.ReplaceTarget
            ? firstTargetIndex >= 0 ? Math.Min(firstTargetIndex, cubicacion.Count) : cubicacion.Count
            : lastTargetIndex >= 0 ? Math.Min(lastTargetIndex + 1, cubicacion.Count) : cubicacion.Count;
        cubicacion.InsertRange(insertIndex, clones);

        bool copiedHeaders = false;
        // In replace mode the target's headers are removed even if they are not copied afterwards,
        // so the target falls back to the default labels.
        if (qtyHeadersByItem != null && options.ReplaceTarget)
            qtyHeadersByItem.Remove(targetItemId);
        if (options.CopyQtyHeaders &&
            qtyHeadersByItem != null &&
            qtyHeadersByItem.TryGetValue(sourceItemId, out var headers))
        {
            // The source headers are copied into a new array so the two items don't share one.
            qtyHeadersByItem[targetItemId] = (headers ?? Array.Empty<string>()).ToArray();
            copiedHeaders = true;
        }

        int copiedComments = 0;
        if (cellComments != null && options.ReplaceTarget)
        {
            // Walking backward means RemoveAt never shifts elements that are still to be checked.
            for (int i = cellComments.Count - 1; i >= 0; i--)
            {
                if (string.Equals(cellComments[i].ItemId, targetItemId, StringComparison.OrdinalIgnoreCase))
                    cellComments.RemoveAt(i);
            }
        }
        if (options.CopyCellComments && cellComments != null)
        {
            // This relies on clones being in the same order as sourceRows, which Select keeps.
            // Source rows whose Ids are equal when case is ignored would make ToDictionary throw.
            var sourceIdToCloneId = sourceRows
                .Select((row, index) => new { SourceId = row.Id, CloneId = clones[index].Id })
                .ToDictionary(x => x.SourceId, x => x.CloneId, StringComparer.OrdinalIgnoreCase);
            var now = AppClock.Now;
            // Only comments tied to a cloned row are copied. Comments on rows that had no content,
            // or comments with no row id, are left out. VisualRow is kept from the original, and
            // both timestamps are set to the time of the copy.
            var copiedCommentRows = cellComments
                .Where(x =>
                    string.Equals(x.ItemId, sourceItemId, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(x.CubicacionRowId) &&
                    sourceIdToCloneId.ContainsKey(x.CubicacionRowId))
                .Select(x => new CubicacionCellCommentRow
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ItemId = targetItemId,
                    VisualRow = x.VisualRow,
                    CubicacionRowId = sourceIdToCloneId[x.CubicacionRowId],
                    ColumnKey = x.ColumnKey,
                    Comment = x.Comment,
                    Author = x.Author,
                    CreatedAt = now,
                    UpdatedAt = now,
                })
                .ToList();
            // The query was turned into a list first, so adding to cellComments here doesn't
            // change a collection while it is being enumerated.
            foreach (var row in copiedCommentRows)
                cellComments.Add(row);
            copiedComments = copiedCommentRows.Count;
        }

        return new CubicacionCloneResult(
            clones.Count,
            removedTargetRows,
            options.ReplaceTarget,
            copiedHeaders,
            copiedComments,
            sourceItemId,
            targetItemId);
    }

    /// <summary>
    /// Unlike RemoveEmptyRowsForItem, a description by itself counts as content here.
    /// </summary>
    private static bool HasCubicacionContent(CubicacionRow? row)
    {
        if (row is null) return false;
        return
            !string.IsNullOrWhiteSpace(row.Codigo) ||
            !string.IsNullOrWhiteSpace(row.Descripcion) ||
            !string.IsNullOrWhiteSpace(row.Operacion) ||
            row.Cantidad != 0m ||
            (row.QtyExpressions?.Any(v => !string.IsNullOrWhiteSpace(v)) == true);
    }

    /// <summary>
    /// Positions start at 0 and labels start at 1: index 0 gives "Zona 1".
    /// </summary>
    public string DefaultQtyHeaderLabel(int index) => $"Zona {index + 1}";

    /// <summary>
    /// Only runs of spaces are collapsed, not tabs. Example: "  Losa   2 " becomes "Losa 2", and a
    /// blank value becomes the default label for its position.
    /// </summary>
    public string NormalizeQtyHeaderLabel(int index, string? value)
    {
        var text = (value ?? "").Trim();
        while (text.Contains("  "))
            text = text.Replace("  ", " ");
        return string.IsNullOrWhiteSpace(text)
            ? DefaultQtyHeaderLabel(index)
            : text;
    }

    /// <summary>
    /// The result always has columnCount entries: saved labels are padded or cut to that length.
    /// Example: saved ["Muro"] with 3 columns gives ["Muro", "Zona 2", "Zona 3"].
    /// </summary>
    public string[] GetHeadersForItem(
        Dictionary<string, string[]> headersByItem,
        string itemId,
        int columnCount)
    {
        var values = new string[columnCount];
        headersByItem.TryGetValue(itemId ?? "", out string[]? saved);
        for (int i = 0; i < columnCount; i++)
        {
            string raw = saved != null && i < saved.Length ? saved[i] : "";
            values[i] = NormalizeQtyHeaderLabel(i, raw);
        }
        return values;
    }

    /// <summary>
    /// An item that has no entry yet gets one only if some label differs from its default. An
    /// existing entry is always overwritten, even with defaults. Example: no entry and labels ["",
    /// "Zona 2"] give Changed = false and Stored = false.
    /// </summary>
    public QtyHeaderUpdateResult SaveHeadersForItem(
        Dictionary<string, string[]> headersByItem,
        string itemId,
        IReadOnlyList<string> labels,
        int columnCount)
    {
        var values = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            string raw = i < labels.Count ? labels[i] : "";
            values[i] = NormalizeQtyHeaderLabel(i, raw);
        }

        // For a new item, Changed is measured against the defaults. For an existing one, it is
        // measured against the stored labels.
        bool existed = headersByItem.TryGetValue(itemId ?? "", out string[]? previous);
        bool allDefaults = AllQtyHeadersAreDefaults(values, columnCount);
        bool changed = existed
            ? !SameQtyHeaders(previous, values, columnCount)
            : !allDefaults;

        if (existed || !allDefaults)
            headersByItem[itemId ?? ""] = values;

        return new QtyHeaderUpdateResult(
            values,
            changed,
            existed || !allDefaults,
            allDefaults);
    }

    /// <summary>
    /// Both sides are normalized by position, and a missing position counts as its default, so []
    /// and ["Zona 1"] are equal for one column. The comparison is ordinal, so case differences
    /// count. A null left side always gives false.
    /// </summary>
    public bool SameQtyHeaders(string[]? left, string[]? right, int columnCount)
    {
        if (left == null) return false;
        for (int i = 0; i < columnCount; i++)
        {
            string a = i < left.Length ? NormalizeQtyHeaderLabel(i, left[i]) : DefaultQtyHeaderLabel(i);
            string b = i < right!.Length ? NormalizeQtyHeaderLabel(i, right[i]) : DefaultQtyHeaderLabel(i);
            if (!string.Equals(a, b, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Shares its normalization with SameQtyHeaders, so blank or missing entries count as defaults.
    /// </summary>
    public bool AllQtyHeadersAreDefaults(
        string[] values,
        int columnCount)
    {
        for (int i = 0; i < columnCount; i++)
        {
            string raw = i < values.Length ? values[i] : "";
            string normalized = NormalizeQtyHeaderLabel(i, raw);
            if (!string.Equals(normalized, DefaultQtyHeaderLabel(i), StringComparison.Ordinal))
                return false;
        }
        return true;
    }
}
