/*
 * Presents one saved budget version by passing its source fields through and adding lock state,
 * sale amount and delta texts in the chosen currency, a short revision badge and the creator's
 * initials. Whether the version is active and its delta are fixed by the caller at construction;
 * every other value is computed on read from the source.
 */
using System;

namespace MileTo.Wpf.Features.Versions
{
    /// <summary>
    /// ViewModel liviano para presentar una versión del proyecto.
    /// </summary>
    public sealed class VersionRowVm
    {
        private readonly VersionsCurrencyFormat? currency;

        public VersionRowVm(
            BudgetVersionRow source,
            bool isActive,
            decimal deltaUf,
            VersionsCurrencyFormat? currency = null)
        {
            Source = source;
            IsActive = isActive;
            DeltaUf = deltaUf;
            this.currency = currency;
        }

        public BudgetVersionRow Source { get; }
        public bool IsActive { get; }
        public decimal DeltaUf { get; }

        public string Codigo => Source.Codigo;
        public string Nombre => Source.Nombre;
        public string Estado => Source.Estado;
        /// <summary>
        /// The states Emitida, Aprobada and Congelada, compared case-insensitively, count as
        /// locked; any other state, including null, is treated as editable.
        /// </summary>
        public bool IsLocked => string.Equals(Estado, "Emitida", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(Estado, "Aprobada", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(Estado, "Congelada", StringComparison.OrdinalIgnoreCase);
        
        public string EstadoBadge => IsLocked ? "🔒 " + Estado : Estado;
        public string LockToolTip => IsLocked 
            ? "Versión emitida y congelada (Línea base oficial inmutable)" 
            : "Versión en elaboración (Modificable)";

        public string CreadoPor => Source.CreadoPor;
        public DateTime FechaCreacion => Source.FechaCreacion;
        public DateTime FechaModificacion => Source.FechaModificacion;
        public decimal MontoVentaUf => Source.MontoVentaUf;

        // Monto de venta y variación contra la versión actual / anterior en la moneda adaptable.
        public string MontoVentaText => currency != null ? currency.FromClp(MontoVentaUf) : $"{MontoVentaUf:N3}";

        /// <summary>
        /// A zero delta gives a dash before any formatting; the delta also goes through the
        /// peso-based signed formatter.
        /// </summary>
        public string DeltaText => DeltaUf == 0 ? "—" : (currency != null ? currency.FromClpSigned(DeltaUf) : $"{(DeltaUf > 0 ? "+" : string.Empty)}{DeltaUf:N3}");
        public string DeltaKind => DeltaUf > 0 ? "Aumenta" : DeltaUf < 0 ? "Reduce" : "Neutro";

        /// <summary>
        /// Codes longer than three characters keep only their last three, so "V-001" becomes "001";
        /// shorter codes show in full, and a blank code shows a dash.
        /// </summary>
        public string RevBadge => !string.IsNullOrWhiteSpace(Codigo) && Codigo.Length > 3
            ? Codigo[^3..]
            : (string.IsNullOrWhiteSpace(Codigo) ? "—" : Codigo);

        public string Iniciales
        {
            get
            {
                // Splits the creator on spaces and drops empty entries. One word gives up to its
                // first two letters, so "abc" becomes "AB"; several words use the first letters of
                // the first and last words, so "abc def ghi" becomes "AG"; a blank creator gives a
                // dash.
                var parts = (CreadoPor ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return parts.Length == 0
                    ? "—"
                    : parts.Length == 1
                        ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
                        : $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
            }
        }
    }
}
