
/*
 * Wraps one price bank entry, or values given directly, as read-only display data, turning null
 * text into empty strings.
 */
namespace MileTo.Wpf.Features.Cubicacion
{
    public sealed class PriceBankSuggestionVm
    {
        public PriceBankEntry? Source { get; }
        public string Codigo { get; }
        public string Descripcion { get; }
        public string Unidad { get; }
        public decimal MatClp { get; }
        public decimal MoClp { get; }

        /// <summary>
        /// Zero or negative prices show a dash; N0 rounds to whole units with current-culture
        /// grouping.
        /// </summary>
        public string MatClpDisplay => MatClp > 0 ? MatClp.ToString("N0") : "—";
        public string MoClpDisplay => MoClp > 0 ? MoClp.ToString("N0") : "—";

        public PriceBankSuggestionVm(PriceBankEntry entry)
        {
            Source = entry;
            Codigo = entry.Codigo ?? "";
            Descripcion = entry.Descripcion ?? "";
            Unidad = entry.Unidad ?? "";
            MatClp = entry.MatClp;
            MoClp = entry.MoClp;
        }

        /// <summary>
        /// Builds a suggestion without a source entry, so Source stays null.
        /// </summary>
        public PriceBankSuggestionVm(string codigo, string descripcion, string unidad, decimal matClp, decimal moClp)
        {
            Codigo = codigo ?? "";
            Descripcion = descripcion ?? "";
            Unidad = unidad ?? "";
            MatClp = matClp;
            MoClp = moClp;
        }
    }
}
