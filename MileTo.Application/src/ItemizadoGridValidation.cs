/*
 * Checks and applies edits to a grid row's item code. TryApplyVisibleItemEdit trims the input and
 * rejects a blank one. Title rows may change their text only while the title id rebuilt from it
 * keeps the current chapter. Partida rows must not repeat another partida's code, and get WBSCode
 * and ParentId recomputed. ValidateItemCode runs the same checks without trimming or changing the
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    /// <summary>Validaciones de edición en grilla (sin WPF).</summary>
    public static class ItemizadoGridValidation
    {
        public static ItemizadoItemEditResult TryApplyVisibleItemEdit(
            ItemizadoRow row,
            string proposedItem,
            IReadOnlyList<ItemizadoRow> allRows)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            // The trimmed value is used both for the checks and as the stored Item.
            proposedItem = (proposedItem ?? "").Trim();
            if (string.IsNullOrWhiteSpace(proposedItem))
            {
                return new ItemizadoItemEditResult(false, "El código ítem es obligatorio.");
            }

            return row.EsTitulo
                ? TryApplyTitleItemEdit(row, proposedItem)
                : TryApplyPartidaItemEdit(row, proposedItem, allRows);
        }

        public static string ValidateItemCode(ItemizadoRow row, string proposedItem, IReadOnlyList<ItemizadoRow> allRows)
        {
            if (string.IsNullOrWhiteSpace(proposedItem))
            {
                return "El código ítem es obligatorio.";
            }

            return row.EsTitulo
                ? ValidateTitleItemCode(row, proposedItem)
                : ValidateDuplicatePartidaCode(row, proposedItem, allRows);
        }

        public static string ValidateDuplicatePartidaCode(
            ItemizadoRow row,
            IReadOnlyList<ItemizadoRow> allRows)
        {
            // Checks the row's current Item as stored, without trimming it.
            return ValidateDuplicatePartidaCode(row, row.Item ?? "", allRows);
        }

        private static string ValidateDuplicatePartidaCode(
            ItemizadoRow row,
            string proposedItem,
            IReadOnlyList<ItemizadoRow> allRows)
        {
            // Title rows and blank codes never count as duplicates; null means no error.
            if (row.EsTitulo || string.IsNullOrWhiteSpace(proposedItem))
            {
                return null;
            }

            foreach (ItemizadoRow other in allRows)
            {
                // Only other partidas can conflict; the row itself, matched by reference, and all
                // titles are skipped.
                if (ReferenceEquals(other, row) || other.EsTitulo)
                {
                    continue;
                }

                // Only the other row's Item is trimmed, and case is ignored: " 1.2 " conflicts
                // with "1.2".
                if (string.Equals(other.Item?.Trim(), proposedItem, StringComparison.OrdinalIgnoreCase))
                {
                    return "El código «" + proposedItem + "» ya existe en otra partida.";
                }
            }

            return null;
        }

        private static ItemizadoItemEditResult TryApplyTitleItemEdit(ItemizadoRow row, string proposedItem)
        {
            string validationError = ValidateTitleItemCode(row, proposedItem);
            if (validationError != null)
            {
                return new ItemizadoItemEditResult(false, validationError);
            }

            row.Item = proposedItem;
            row.WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(proposedItem);
            // Titles are top level, so any parent link is cleared.
            row.ParentId = "";
            return new ItemizadoItemEditResult(true, null);
        }

        private static string ValidateTitleItemCode(ItemizadoRow row, string proposedItem)
        {
            string originalId = ItemizadoHierarchyRules.NormalizeTitleId(row.Id);
            // The current chapter number is passed in, and any difference from the current
            // normalized id is rejected, so chapters change only by reordering.
            string proposedId = ItemizadoImportParser.BuildImportedTitleId(
                proposedItem,
                ParseChapterNumber(originalId));

            if (!string.Equals(proposedId, originalId, StringComparison.OrdinalIgnoreCase))
            {
                return "No puede cambiar el número de capítulo editando el ítem. " +
                       "Agregue un título nuevo o reordénelo con Subir/Bajar.";
            }

            return null;
        }

        private static ItemizadoItemEditResult TryApplyPartidaItemEdit(
            ItemizadoRow row,
            string proposedItem,
            IReadOnlyList<ItemizadoRow> allRows)
        {
            string duplicateError = ValidateDuplicatePartidaCode(row, proposedItem, allRows);
            if (duplicateError != null)
            {
                return new ItemizadoItemEditResult(false, duplicateError);
            }

            row.Item = proposedItem;
            row.WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(proposedItem);
            // Runs after WBSCode is set because the parent is derived from it.
            row.ParentId = ResolveParentTitleId(row.WBSCode, allRows);
            return new ItemizadoItemEditResult(true, null);
        }

        private static string ResolveParentTitleId(string wbsCode, IReadOnlyList<ItemizadoRow> allRows)
        {
            string[] seg = (wbsCode ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
            // A single segment such as "3" has no parent title.
            if (seg.Length < 2)
            {
                return "";
            }

            string chapterId = seg[0] + ".0";
            ItemizadoRow parent = allRows.FirstOrDefault(r =>
                r.EsTitulo && string.Equals(r.Id, chapterId, StringComparison.OrdinalIgnoreCase));
            // "3.2.1" looks for title "3.0"; a matching title returns its own Id casing, and if
            // none exists "3.0" is still returned.
            return parent?.Id ?? chapterId;
        }

        private static int ParseChapterNumber(string titleId)
        {
            string[] seg = (titleId ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
            int n;
            // "2.0" gives 2; an empty or non-numeric first segment falls back to 1.
            return seg.Length > 0 && int.TryParse(seg[0], out n) ? n : 1;
        }
    }
}
