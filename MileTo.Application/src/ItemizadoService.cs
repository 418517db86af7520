/*
 * Edits a budget item list of titles and partidas that the caller owns. Every mutating method
 * changes the passed List in place and reports the row index to select through
 * ItemizadoMutationResult. Parent ids, new child ids and unique display codes come from
 * ItemizadoHierarchyRules; the methods here choose positions and parents and leave id generation
 * to those helpers. DeleteAt, Clear and ReplaceAll also purge the cubicacion rows and
 * quantity-header entries, so removed items leave none of those behind.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MileTo;

public sealed class ItemizadoService : IItemizadoService
{
    /// <summary>
    /// A row is kept only if it passes both filters. The text filter matches case-insensitively in
    /// the item code, description or unit. The item filter keeps the exact code and every code
    /// below it, so "2" keeps "2" and "2.1.3" but not "20.1". Blank filters pass everything, and a
    /// null sequence gives an empty list. Depth is the number of dots in Item, so "2.1.3" has depth
    /// 2 and a comma code such as "2,0" has depth 0.
    /// </summary>
    public IReadOnlyList<ItemizadoTreeRow> FilterForCubicacion(
        IEnumerable<ItemizadoRow> itemizado,
        string? filter,
        string? itemFilter)
    {
        var f = (filter ?? "").Trim().ToUpperInvariant();
        var itemF = (itemFilter ?? "").Trim();

        return (itemizado ?? Enumerable.Empty<ItemizadoRow>())
            .Where(x =>
                (string.IsNullOrWhiteSpace(f) ||
                 (x.Item ?? "").ToUpperInvariant().Contains(f) ||
                 (x.Descripcion ?? "").ToUpperInvariant().Contains(f) ||
                 (x.Unidad ?? "").ToUpperInvariant().Contains(f)) &&
                (string.IsNullOrWhiteSpace(itemF) ||
                 x.Item == itemF ||
                 (x.Item ?? "").StartsWith(itemF + ".", StringComparison.Ordinal)))
            .Select(x => new ItemizadoTreeRow(
                x,
                BuildTreeDescription(x),
                Math.Max(0, (x.Item ?? "").Split('.').Length - 1)))
            .ToList();
    }

    public int CountPartidas(IEnumerable<ItemizadoRow> itemizado) =>
        itemizado.Count(x => !x.EsTitulo);

    public int CountTitulos(IEnumerable<ItemizadoRow> itemizado) =>
        itemizado.Count(x => x.EsTitulo);

    /// <summary>
    /// Returns the Id of the first non-title row in list order, or "" when there is no such row or
    /// its Id is null.
    /// </summary>
    public string FirstEditableItemId(IEnumerable<ItemizadoRow> itemizado) =>
        itemizado.FirstOrDefault(x => !x.EsTitulo)?.Id ?? "";

    public ItemizadoMutationResult AddBelow(
        List<ItemizadoRow> itemizado,
        int selectedIndex,
        string desc,
        string unidad) {
        // An empty list gets a default title row and then the new partida under it. The result
        // index 1 points at the partida, because the title sits at index 0.
        if (itemizado.Count == 0) {
            var title = ItemizadoHierarchyRules.CreateDefaultTitleRow(1);
            itemizado.Add(title);
            var partida = ItemizadoHierarchyRules.CreatePartidaRow(itemizado, title.Id, desc, unidad);
            itemizado.Add(partida);
            return new ItemizadoMutationResult(1);
        }

        // A negative selection anchors on the last row, and a selection past the end is clamped to
        // it. With 5 rows, both -1 and 9 anchor at index 4, and the new row goes in at index 5.
        var anchor = selectedIndex < 0 ? itemizado.Count - 1 : Math.Min(selectedIndex, itemizado.Count - 1);
        var row = itemizado[Math.Max(0, anchor)];
        var parent = "";
        // A selected title becomes the parent. A partida passes on its ParentId. A partida without
        // one uses the nearest title above it, and if there is none, the parent derived from its
        // own id.
        if (row.EsTitulo)
            parent = ItemizadoHierarchyRules.NormalizeTitleId(row.Id);
        else if (!string.IsNullOrWhiteSpace(row.ParentId))
            parent = row.ParentId!;
        else {
            for (int i = anchor; i >= 0; i--) {
                if (itemizado[i].EsTitulo) {
                    parent = itemizado[i].Id;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(parent))
                parent = ParentOf(row.Id, itemizado);
        }

        // The row is built before it is inserted, so CreatePartidaRow receives the list without
        // it.
        var insertAt = Math.Min(anchor + 1, itemizado.Count);
        var nueva = ItemizadoHierarchyRules.CreatePartidaRow(itemizado, parent, desc, unidad);
        itemizado.Insert(insertAt, nueva);
        return new ItemizadoMutationResult(insertAt);
    }

    public ItemizadoMutationResult AddTitle(List<ItemizadoRow> itemizado, int selectedIndex = -1) {
        // The chapter is one more than the highest integer part among title codes, with commas
        // read as decimal points. Titles "1,0", "2.5" and "3" give chapter 4. Non-numeric codes
        // are skipped, and with no numeric title the chapter is 1.
        var nextChapter = 1;
        foreach (var x in itemizado.Where(x => x.EsTitulo)) {
            var itemText = (x.Item ?? "").Replace(",", ".").Trim();
            if (decimal.TryParse(itemText, NumberStyles.Number, CultureInfo.InvariantCulture, out var numericItem)) {
                var chapter = (int)Math.Truncate(numericItem);
                if (chapter >= nextChapter)
                    nextChapter = chapter + 1;
            }
        }

        // Id and WBSCode use a dot while the displayed Item uses a comma, so chapter 4 gives Id
        // "4.0" and Item "4,0". The new title is a root row at level 1 with no parent.
        var nuevo = new ItemizadoRow {
            Id = $"{nextChapter}.0",
            Item = $"{nextChapter},0",
            WBSCode = $"{nextChapter}.0",
            Descripcion = "NUEVO TÍTULO",
            Unidad = "GL",
            Cantidad = 0,
            EsTitulo = true,
            NivelJerarquico = 1,
            ParentId = ""
        };

        // Without a valid selection the title is appended. Otherwise it goes directly after the
        // selected row, wherever that row sits in the hierarchy.
        if (selectedIndex < 0 || selectedIndex >= itemizado.Count) {
            itemizado.Add(nuevo);
            return new ItemizadoMutationResult(itemizado.Count - 1);
        }

        var insertAt = Math.Min(selectedIndex + 1, itemizado.Count);
        itemizado.Insert(insertAt, nuevo);
        return new ItemizadoMutationResult(insertAt);
    }

    /// <summary>
    /// Reordering is handled entirely by ItemizadoHierarchyMove.Move.
    /// </summary>
    public ItemizadoMutationResult Move(List<ItemizadoRow> itemizado, int selectedIndex, int direction) =>
        ItemizadoHierarchyMove.Move(itemizado, selectedIndex, direction);

    /// <summary>
    /// Returns -1 for a null list or an out-of-range index. A title is not copied; the call just
    /// returns its own index. Only partidas are duplicated, and the copy is placed directly after
    /// the source under the parent derived from the source id.
    /// </summary>
    public ItemizadoMutationResult DuplicateAt(List<ItemizadoRow> itemizado, int selectedIndex) {
        if (itemizado == null || selectedIndex < 0 || selectedIndex >= itemizado.Count)
            return new ItemizadoMutationResult(-1);

        var src = itemizado[selectedIndex];
        if (src.EsTitulo)
            return new ItemizadoMutationResult(selectedIndex);

        var parent = ParentOf(src.Id, itemizado);
        var insertAt = Math.Min(selectedIndex + 1, itemizado.Count);
        // The display code, and NextChildId inside the initializer, are both computed before the
        // insert, on the list that does not yet contain the copy.
        var displayItemCode = ItemizadoHierarchyRules.NextUniqueDisplayItemCode(itemizado, src.Item ?? "");
        // The copy keeps the quantity and the unit (GL when blank) and is always set to level 2,
        // whatever the source's level. Its description gets " (copia)" appended, or becomes
        // "Copia" when the source has none.
        itemizado.Insert(insertAt, new ItemizadoRow {
            Id = NextChildId(itemizado, parent),
            Item = displayItemCode,
            WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(displayItemCode),
            ParentId = parent,
            NivelJerarquico = 2,
            Descripcion = string.IsNullOrWhiteSpace(src.Descripcion) ? "Copia" : src.Descripcion.Trim() + " (copia)",
            Unidad = string.IsNullOrWhiteSpace(src.Unidad) ? "GL" : src.Unidad,
            Cantidad = src.Cantidad,
            EsTitulo = false
        });
        return new ItemizadoMutationResult(insertAt);
    }

    public ItemizadoMutationResult DeleteAt(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem,
        int selectedIndex) {
        // An out-of-range index returns -1 and changes nothing.
        if (selectedIndex < 0 || selectedIndex >= itemizado.Count)
            return new ItemizadoMutationResult(-1);

        var row = itemizado[selectedIndex];
        var removedIds = new List<string>();
        // Deleting a title removes a set of rows chosen by id, while deleting a partida removes
        // only that row. removedIds gathers every removed id so cubicacion rows and quantity
        // headers can be purged afterwards.
        if (row.EsTitulo) {
            var parent = ItemizadoHierarchyRules.NormalizeTitleId(row.Id);
            var chapter = parent.Split('.')[0];
            // chapter is the normalized id up to its first dot. A title counts as a root when it
            // has no ParentId and either its raw id is the bare chapter or chapter plus ".0", or
            // its normalized id is chapter plus ".0".
            var isRootTitle = string.IsNullOrWhiteSpace(row.ParentId) &&
                              (string.Equals(parent, chapter + ".0", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(row.Id, chapter, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(row.Id, chapter + ".0", StringComparison.OrdinalIgnoreCase));
            if (isRootTitle) {
                // A root title takes its whole chapter: itself, the rows MatchesRemovedId pairs
                // with it, and every partida whose id starts with the chapter and a dot. Chapter
                // "3" removes partida "3.2.1" but not "30.1". Other titles in the chapter stay
                // unless an id test matches them.
                removedIds.AddRange(itemizado.Where(i =>
                        string.Equals(i.Id, parent, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(i.Id, chapter, StringComparison.OrdinalIgnoreCase) ||
                        ItemizadoHierarchyRules.MatchesRemovedId(i.Id, parent) ||
                        (!i.EsTitulo && (i.Id ?? "").StartsWith(chapter + ".", StringComparison.Ordinal)))
                    .Select(i => i.Id));
            } else {
                // A sub-title removes itself, rows matched against its raw or normalized id, and
                // rows whose ParentId is one of those ids. Deeper rows are reached only through
                // MatchesRemovedId.
                removedIds.AddRange(itemizado.Where(i =>
                        string.Equals(i.Id, row.Id, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(i.Id, parent, StringComparison.OrdinalIgnoreCase) ||
                        ItemizadoHierarchyRules.MatchesRemovedId(i.Id, row.Id) ||
                        ItemizadoHierarchyRules.MatchesRemovedId(i.Id, parent) ||
                        string.Equals(i.ParentId, row.Id, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(i.ParentId, parent, StringComparison.OrdinalIgnoreCase))
                    .Select(i => i.Id));
            }

            // Removal compares ids ignoring case, so every row that shares a collected id goes,
            // not only the selected one.
            itemizado.RemoveAll(i => removedIds.Contains(i.Id, StringComparer.OrdinalIgnoreCase));
        } else {
            removedIds.Add(row.Id);
            // A partida is removed by position only. Other rows with the same id remain, but their
            // cubicacion rows and headers are still purged below, because those are matched by id.
            itemizado.RemoveAt(selectedIndex);
        }

        // Each removed id purges matching cubicacion rows and quantity-header keys. The keys are
        // copied to a list first, because removing from a Dictionary while enumerating its Keys
        // throws.
        foreach (var removedId in removedIds) {
            cubicacion.RemoveAll(i => ItemizadoHierarchyRules.MatchesRemovedId(i.ItemId, removedId));
            var staleQtyItems = qtyHeadersByItem.Keys.Where(k => ItemizadoHierarchyRules.MatchesRemovedId(k, removedId)).ToList();
            foreach (var staleQtyItemId in staleQtyItems)
                qtyHeadersByItem.Remove(staleQtyItemId);
        }

        // The selection stays at the same index, clamped to the new last row. Deleting index 4 of
        // 5 rows selects 3, and an emptied list gives -1.
        var nextSelected = itemizado.Count == 0 ? -1 : Math.Min(selectedIndex, itemizado.Count - 1);
        return new ItemizadoMutationResult(nextSelected, removedIds);
    }

    public void Clear(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem) {
        itemizado.Clear();
        cubicacion.Clear();
        qtyHeadersByItem.Clear();
    }

    public void ReplaceAll(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem,
        IEnumerable<ItemizadoRow> newRows) {
        // Existing rows are indexed by trimmed item code, ignoring case, before anything is
        // cleared. An imported row with the same code keeps the old Id and PartidaId, so " 2.1 "
        // takes them from the existing "2.1". When codes repeat, the first existing row wins.
        var existingByItemCode = itemizado
            .Where(i => !string.IsNullOrWhiteSpace(i.Item))
            .ToLookup(i => i.Item!.Trim(), StringComparer.OrdinalIgnoreCase);

        // ToLookup has already copied the rows, so clearing is fine here. Every cubicacion row and
        // header is dropped, including those whose ids carry over.
        Clear(itemizado, cubicacion, qtyHeadersByItem);

        foreach (var row in newRows) {
            // Incoming rows are changed in place and added as the same objects, not copies.
            if (!string.IsNullOrWhiteSpace(row.Item) && existingByItemCode.Contains(row.Item.Trim())) {
                var original = existingByItemCode[row.Item.Trim()].First();
                row.PartidaId = original.PartidaId;
                row.Id = original.Id;
            }

            itemizado.Add(row);
        }
    }

    /// <summary>
    /// Cells map to rows by position, not by id: cell i writes row i. A cell with neither item code
    /// nor description is skipped, leaving that row unchanged. Cells past the end append new rows.
    /// </summary>
    public void SyncEditableRows(List<ItemizadoRow> itemizado, IReadOnlyList<ItemizadoEditableCell> cells) {
        if (itemizado == null || cells == null || cells.Count == 0)
            return;

        for (int i = 0; i < cells.Count; i++) {
            var cell = cells[i];
            if (string.IsNullOrWhiteSpace(cell.Descripcion) &&
                string.IsNullOrWhiteSpace(cell.Item))
                continue;

            var rowIndex = i;
            if (rowIndex >= itemizado.Count) {
                // An appended row is a title when its code has no dot. Without a cell id, a
                // title's id is its code with commas turned into dots ("2,0" gives "2.0"). A
                // partida gets "0.0." plus its 1-based position padded to five digits, so cell
                // index 11 gives "0.0.00012".
                var isTitle = !string.IsNullOrWhiteSpace(cell.Item) && !cell.Item.Contains('.');
                var fallbackId = string.IsNullOrWhiteSpace(cell.Id)
                    ? (isTitle ? cell.Item.Replace(",", ".") : "0.0." + (i + 1).ToString("00000"))
                    : cell.Id;
                itemizado.Add(new ItemizadoRow { Id = fallbackId, EsTitulo = isTitle });
                rowIndex = itemizado.Count - 1;
            }

            // A blank cell id keeps the row's id. The other fields always take the cell's trimmed
            // values, with the unit defaulting to GL. EsTitulo is set only on appended rows, never
            // changed on existing ones.
            itemizado[rowIndex].Id = string.IsNullOrWhiteSpace(cell.Id) ? itemizado[rowIndex].Id : cell.Id;
            itemizado[rowIndex].Item = (cell.Item ?? "").Trim();
            itemizado[rowIndex].Descripcion = (cell.Descripcion ?? "").Trim();
            itemizado[rowIndex].Unidad = string.IsNullOrWhiteSpace(cell.Unidad) ? "GL" : cell.Unidad.Trim();
            itemizado[rowIndex].Cantidad = cell.Cantidad;
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. The values are stored exactly as given, with no trimming
    /// and no GL default, and the row's Id, WBSCode and EsTitulo stay as they were.
    /// </summary>
    public void ApplyAssistedPartidaDetails(List<ItemizadoRow> itemizado, int rowIndex, string code, string description, string unit) {
        if (itemizado == null || rowIndex < 0 || rowIndex >= itemizado.Count)
            return;

        itemizado[rowIndex].Item = code;
        itemizado[rowIndex].Unidad = unit;
        itemizado[rowIndex].Descripcion = description;
    }

    /// <summary>
    /// Both helpers only delegate to ItemizadoHierarchyRules. AddBelow and DuplicateAt go through
    /// them, so a change there also changes where new rows attach and which ids they get.
    /// </summary>
    public string ParentOf(string id, IReadOnlyList<ItemizadoRow>? rows = null) =>
        ItemizadoHierarchyRules.ParentIdOf(id, rows);

    public string NextChildId(IEnumerable<ItemizadoRow> itemizado, string parent) =>
        ItemizadoHierarchyRules.NextChildId(itemizado, parent);

    /// <summary>
    /// Depth counts the dots in Item, as in FilterForCubicacion. Titles at depth 0 or 1 get the ▾
    /// prefix and deeper titles the ▸ prefix. Partidas at depth 2 or more get the wider indent, so
    /// "1.2.3" is indented further than "1.2".
    /// </summary>
    private static string BuildTreeDescription(ItemizadoRow x) {
        var level = Math.Max(0, (x.Item ?? "").Split('.').Length - 1);
        string prefix;
        if (x.EsTitulo)
            prefix = level <= 1 ? "▾  ▭  " : "▸  ▭  ";
        else
            prefix = level >= 2 ? "     ◦  " : "  ◦  ";
        return prefix + x.Descripcion;
    }
}
