/*
 * Holds what one comparison run produces for display: the row view models, preformatted summary,
 * count and variation strings, the engine's summary and, for addenda imports, the incoming rows
 * and file name. The coordinator fills it in. When it returns early, the default texts give the
 * empty state, such as "—" totals and zero counts.
 */
using System.Collections.Generic;

namespace MileTo.Wpf.Features.Versions
{
    public sealed class VersionComparisonExecutionResult
    {
        public List<VersionComparisonRowVm> Rows { get; } = new();
        public string SummaryText { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string TotalsText { get; set; } = "—";
        public string AddedText { get; set; } = "0 nuevas";
        public string ChangedText { get; set; } = "0 modificadas";
        public string RemovedText { get; set; } = "0 eliminadas";
        public string UnchangedText { get; set; } = "0 sin cambio";
        public string AdicionalesText { get; set; } = "";
        public string DeductivosText { get; set; } = "";
        public string NetVariationText { get; set; } = "";

        /// <summary>Fuente inmutable del motor tras comparar; null en estados vacíos.</summary>
        public BudgetVersionComparisonSummary? Summary { get; set; }
        /// <summary>
        /// Copied from the engine summary after a comparison; stays 0 on the early-return results.
        /// </summary>
        public decimal DeltaUf { get; set; }
        public decimal DeltaPct { get; set; }
        public string ModeHint { get; set; } = "";

        /// <summary>Si es una Addenda/Aclaración Entrante tipo Excel, almacena la lista cruda de partidas.</summary>
        public IReadOnlyList<ItemizadoRow>? IncomingAddendaItems { get; set; }
        public string AddendaFileName { get; set; } = "";
        public bool IsAddenda { get; set; }
    }
}
