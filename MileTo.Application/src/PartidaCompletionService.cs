using System.Linq;

namespace MileTo
{
    // ============================================================
    // MÓDULO 19 — ESTADOS VISUALES: PARTIDAS CUBICADAS / PENDIENTES
    // Servicio de aplicación: calcula el estado de cada partida hoja a
    // partir de su cubicación y propaga el conteo hacia los títulos padre.
    // NO modifica datos: solo LEE (ItemizadoRow / CubicacionRow) y devuelve
    // un resumen inmutable.
    // Convención de estados de cubicación:
    //   - Empty      → la partida no tiene filas de cubicación, o todas sus filas
    //                  siguen vacías (sin código, descripción, cantidad ni unitarios).
    //   - Incomplete → tiene datos de cubicación, pero alguna fila tiene datos
    //                  incompletos o ninguna fila está completa.
    //   - Completed  → ninguna fila con entrada está incompleta y al menos una
    //                  fila tiene código y cantidad mayor que cero. Las partidas
    //                  excluidas de la cubicación cuentan como Completed.
    // Criterio de "material incompleto": fila con ALGÚN dato de insumo (código,
    // descripción, cantidad o unitario) pero sin código, o con cantidad negativa.
    // Los títulos suman el conteo de las partidas hoja cuyo ItemId empieza por
    // el ItemId del título seguido de ".".
    //
    // El resumen entrega DOS capas (ambas materializadas en el Build único):
    //   1. <see cref="PartidaCompletionState"/>: estado compacto por partida (ItemId).
    //   2. <see cref="PartidaCompletionDetail"/>: detalle agregado del conteo para
    //      tooltips/diagnóstico sin volver a recorrer la cubicación.
    // ============================================================

    /// <summary>
    /// Resultado liviano: un estado por <c>ItemId</c>; lookup O(1).
    /// </summary>
    public sealed record PartidaCompletionSummary(int TotalPartidas,
                                                   int CompletedPartidas,
                                                   int IncompletePartidas,
                                                   int EmptyPartidas,
                                                   System.Collections.Generic.IReadOnlyDictionary<string, PartidaCompletionState> StatesByItemId,
                                                   System.Collections.Generic.IReadOnlyDictionary<string, PartidaCompletionDetail> DetailsByItemId)
    {
        /// <summary>Porcentaje cubicado (0–100).</summary>
        public decimal CompletedPct => TotalPartidas > 0
            ? CompletedPartidas * 100m / TotalPartidas
            : 0m;

        /// <summary>Partidas que aún requieren atención (Incompletas + Vacías).</summary>
        public int PendingPartidas => IncompletePartidas + EmptyPartidas;

        /// <summary>Estado de una partida; <see cref="PartidaCompletionState.Empty"/> si no hay cubicación.</summary>
        public PartidaCompletionState GetState(string itemId)
            => StatesByItemId.TryGetValue(itemId ?? "", out var s)
                ? s : PartidaCompletionState.Empty;

        /// <summary>
        /// Detalle agregado (partida o título): porcentaje y recuentos para tooltips.
        /// Si el ItemId no está en el resumen, devuelve detalle vacío.
        /// </summary>
        public PartidaCompletionDetail GetDetail(string itemId)
            => DetailsByItemId.TryGetValue(itemId ?? "", out var d)
                ? d
                : new PartidaCompletionDetail(itemId ?? "", false, 0, 0, 0, 0);
    }

    /// <summary>
    /// Conteo ya agregado de una partida o título, para tooltips sin volver
    /// a recorrer la cubicación.
    /// </summary>
    public sealed record PartidaCompletionDetail(
        string ItemId,
        bool IsGroup,
        int TotalPartidas,
        int CompletedPartidas,
        int IncompletePartidas,
        int EmptyPartidas)
    {
        /// <summary>Pendientes = Incompletas + Vacías.</summary>
        public int PendingPartidas => IncompletePartidas + EmptyPartidas;

        /// <summary>
        /// For example, 3 completed out of 4 gives 75. The result is not rounded, so 1 of 3 gives
        /// 33.33…
        /// </summary>
        public decimal CompletedPct => TotalPartidas > 0
            ? CompletedPartidas * 100m / TotalPartidas
            : 0m;

        public PartidaCompletionState State
        {
            get
            {
                // A title with no leaf children has zero totals, so it reports Empty rather than
                // dividing or claiming completion.
                if (TotalPartidas <= 0) return PartidaCompletionState.Empty;
                if (CompletedPartidas == TotalPartidas) return PartidaCompletionState.Completed;
                // Only a leaf that is entirely Empty reports Empty. A title with some empty
                // children and no completed majority falls through to Incomplete, even if every
                // child is Empty, as long as it has at least one child.
                if (!IsGroup && EmptyPartidas == TotalPartidas) return PartidaCompletionState.Empty;
                return PartidaCompletionState.Incomplete;
            }
        }
    }

    /// <summary>
    /// Clasificador/propagador de cubicación por partida.
    /// </summary>
    public sealed class PartidaCompletionService : IPartidaCompletionService
    {
        /// <summary>Clasifica las partidas hoja, agrega los títulos y devuelve el resumen.</summary>
        public PartidaCompletionSummary Build(
            System.Collections.Generic.IEnumerable<ItemizadoRow>? itemizado,
            System.Collections.Generic.IEnumerable<CubicacionRow>? cubicacion)
        {
            // The inputs are materialized once because they are enumerated many times below, once
            // per title and once per count.
            var items = (itemizado ?? System.Linq.Enumerable.Empty<ItemizadoRow>()).ToList();
            var lines = (cubicacion ?? System.Linq.Enumerable.Empty<CubicacionRow>()).ToList();

            // Case-insensitive keys, so GetState("a.1") finds "A.1".
            var states = new System.Collections.Generic.Dictionary<string, PartidaCompletionState>(System.StringComparer.OrdinalIgnoreCase);
            var details = new System.Collections.Generic.Dictionary<string, PartidaCompletionDetail>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var partida in items.Where(x => !x.EsTitulo))
            {
                // Excluded partidas skip the cubicación entirely and always count as Completed,
                // whatever rows they have.
                var state = partida.ExcluidoCubicacion
                    ? PartidaCompletionState.Completed
                    : GetPartidaState(partida.Id, lines);
                // The indexer overwrites, so a later row with the same Id (ignoring case) replaces
                // the earlier state and detail.
                states[partida.Id] = state;
                details[partida.Id] = BuildLeafDetail(partida.Id, state);
            }

            // Títulos: del ItemId más largo al más corto.
            foreach (var title in items.Where(x => x.EsTitulo).OrderByDescending(x => (x.Id ?? "").Length))
            {
                // A leaf whose Id is missing from details, which can happen when its Id is null
                // and it was skipped or overwritten, is counted as Empty. That keeps the title
                // total equal to the number of matching leaves.
                var children = items
                    .Where(x => !x.EsTitulo && IsChildOf(x.Id, title.Id))
                    .Select(x => details.TryGetValue(x.Id, out var d)
                        ? d
                        : BuildLeafDetail(x.Id, PartidaCompletionState.Empty))
                    .ToList();

                var group = BuildGroupDetail(title.Id, children);
                details[title.Id] = group;
                states[title.Id] = group.State;
            }

            int total = items.Count(x => !x.EsTitulo);
            // Counts iterate the item list, not the states dictionary. A duplicate leaf Id
            // therefore counts once per occurrence, using the last state written for that Id.
            int completed = items.Count(x => !x.EsTitulo
                && states.TryGetValue(x.Id, out var s) && s == PartidaCompletionState.Completed);
            int incomplete = items.Count(x => !x.EsTitulo
                && states.TryGetValue(x.Id, out var s) && s == PartidaCompletionState.Incomplete);
            // Empty is derived by subtraction instead of counted, so leaves with duplicate Ids,
            // which share one state entry, all land in the same bucket. The clamp keeps the value
            // from going negative.
            int empty = System.Math.Max(0, total - completed - incomplete);

            return new PartidaCompletionSummary(total, completed, incomplete, empty, states, details);
        }

        /// <summary>Estado de una partida sobre la cubicación (Empty/Incomplete/Completed).</summary>
        public PartidaCompletionState GetPartidaState(
            string itemId,
            System.Collections.Generic.IEnumerable<CubicacionRow>? cubicacion)
        {
            var lines = (cubicacion ?? System.Linq.Enumerable.Empty<CubicacionRow>())
                .Where(x => string.Equals(x.ItemId, itemId ?? "", System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (lines.Count == 0) return PartidaCompletionState.Empty;

            var hasAnyInput = lines.Any(HasAnyInput);
            // Rows that exist but hold only blanks and zeros are treated the same as having no
            // rows.
            if (!hasAnyInput) return PartidaCompletionState.Empty;

            var hasCompletedLine = lines.Any(IsCompletedLine);
            var hasIncompleteLine = lines.Any(IsIncompleteLine);

            // A single row with blank Codigo but some data, or a negative Cantidad, turns the
            // whole partida Incomplete even when other rows are complete. Rows with zero Cantidad
            // and a code are neither complete nor incomplete.
            if (hasCompletedLine && !hasIncompleteLine) return PartidaCompletionState.Completed;
            return PartidaCompletionState.Incomplete;
        }

        /// <summary>Icono/símbolo para presentar el estado (UI opcional).</summary>
        public string GetIcon(PartidaCompletionState state) => state switch
        {
            PartidaCompletionState.Incomplete => "⚠",
            PartidaCompletionState.Completed  => "✓",
            _ => "—"
        };

        /// <summary>Tooltip del estado (UI opcional).</summary>
        public string GetTooltip(PartidaCompletionState state) => state switch
        {
            PartidaCompletionState.Incomplete => "Incompleto: tiene datos, pero falta código o cantidad válida.",
            PartidaCompletionState.Completed  => "Cubicado: tiene materiales con cantidad válida.",
            _ => "Vacío: aún no tiene cubicación."
        };

        /// <summary>
        /// Porcentaje de materiales completos dentro de una partida
        /// (filas con código y cantidad válida / total de filas), redondeado a entero.
        /// </summary>
        public decimal GetLineCompletionPct(
            string itemId,
            System.Collections.Generic.IEnumerable<CubicacionRow>? cubicacion)
        {
            var lines = (cubicacion ?? System.Linq.Enumerable.Empty<CubicacionRow>())
                .Where(x => string.Equals(x.ItemId, itemId ?? "", System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            // With no rows for the item, the result is 0 rather than a division by zero.
            if (lines.Count == 0) return 0m;
            var completed = lines.Count(IsCompletedLine);
            // Every row, including blank ones, counts in the denominator. For example, 2 complete
            // rows out of 3 give 66.67, which rounds to 67. Math.Round uses banker's rounding, so
            // 62.5 becomes 62.
            return System.Math.Round(completed * 100m / lines.Count, 0);
        }

        // --- Helpers internos ---------------------------------------------

        private static PartidaCompletionDetail BuildLeafDetail(string itemId, PartidaCompletionState state)
            => state switch
            {
                PartidaCompletionState.Incomplete => new PartidaCompletionDetail(itemId ?? "", false, 1, 0, 1, 0),
                PartidaCompletionState.Completed => new PartidaCompletionDetail(itemId ?? "", false, 1, 1, 0, 0),
                _ => new PartidaCompletionDetail(itemId ?? "", false, 1, 0, 0, 1)
            };

        private static PartidaCompletionDetail BuildGroupDetail(
            string itemId,
            System.Collections.Generic.IReadOnlyList<PartidaCompletionDetail> children)
        {
            // A title with no leaves gets zero totals, so its State resolves to Empty.
            if (children.Count == 0)
                return new PartidaCompletionDetail(itemId ?? "", true, 0, 0, 0, 0);

            int total = children.Sum(x => x.TotalPartidas);
            int completed = children.Sum(x => x.CompletedPartidas);
            int incomplete = children.Sum(x => x.IncompletePartidas);
            int empty = children.Sum(x => x.EmptyPartidas);

            return new PartidaCompletionDetail(itemId ?? "", true, total, completed, incomplete, empty);
        }

        private static bool IsChildOf(string? id, string parentId)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(parentId)) return false;
            // Ordinal and case-sensitive, while the dictionaries and the line matching ignore
            // case. The appended "." keeps "1.1" from claiming "1.10" or "1.1x"; "1.10.2" matches
            // "1.10" only.
            return id.StartsWith(parentId + ".", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Any non-blank text or any non-zero number counts as input, including negative values.
        /// MatUf and MoUf count toward input but play no part in deciding completion.
        /// </summary>
        private static bool HasAnyInput(CubicacionRow row)
            => !string.IsNullOrWhiteSpace(row.Codigo)
            || !string.IsNullOrWhiteSpace(row.Descripcion)
            || row.Cantidad != 0m
            || row.MatUf != 0m
            || row.MoUf != 0m;

        private static bool IsCompletedLine(CubicacionRow row)
            => !string.IsNullOrWhiteSpace(row.Codigo) && row.Cantidad > 0m;

        private static bool IsIncompleteLine(CubicacionRow row)
        {
            // Blank rows never make a partida Incomplete; only rows that have some data do.
            if (!HasAnyInput(row)) return false;
            return string.IsNullOrWhiteSpace(row.Codigo) || row.Cantidad < 0m;
        }
    }
}
