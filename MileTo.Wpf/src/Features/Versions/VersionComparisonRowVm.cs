/*
 * Wraps one immutable comparison row and computes each display string from it on every read, so
 * nothing has to be kept in sync. Monetary texts go through the optional currency format and
 * otherwise fall back to plain three-decimal UF numbers. The A/B properties blank out the side on
 * which a row does not exist: additions have no version A side and deductions have no version B
 * side. Status flags and badges are derived from the row's diff kind.
 */
using System;
using System.Collections.Generic;

namespace MileTo.Wpf.Features.Versions
{
    /// <summary>
    /// ViewModel liviano: deriva todas las propiedades de UI desde el Source inmutable.
    /// Sin sincronización manual, sin WPF.
    /// </summary>
    public sealed class VersionComparisonRowVm
    {
        /// <summary>
        /// When null, prices and totals use the "N3" UF fallback, and DeltaMontoDisplay always
        /// picks the UF delta text.
        /// </summary>
        private readonly VersionsCurrencyFormat? currency;

        public VersionComparisonRowVm(
            BudgetVersionComparisonRow source,
            VersionsCurrencyFormat? currency = null)
        {
            Source = source;
            this.currency = currency;
        }

        /// <summary>Fila inmutable de Application: única fuente de verdad.</summary>
        public BudgetVersionComparisonRow Source { get; }

        // ── Propiedades delegadas al Source ────────────────────────────────────
        public string  ItemId            => Source.ItemId;
        public string  Item              => Source.Item;
        public string  Descripcion       => Source.Descripcion;
        public decimal BaselineUf        => Source.BaselineUf;
        public decimal CurrentUf         => Source.CurrentUf;
        public decimal DeltaUf           => Source.DeltaUf;
        public decimal DeltaPct          => Source.DeltaPct;
        public string  Estado            => Source.Estado;
        public string  Unidad            => Source.Unidad;
        public decimal CantidadBase      => Source.CantidadBase;
        public decimal CantidadActual    => Source.CantidadActual;
        public decimal DeltaCantidad     => Source.DeltaCantidad;

        /// <summary>
        /// Zero shows a dash. Positives get an explicit "+" because "N0" only prints the minus
        /// sign; for example 12 gives "+12" and -3 gives "-3", rounded to whole units.
        /// </summary>
        public string  DeltaCantidadText =>
            DeltaCantidad == 0 ? "—"
            : DeltaCantidad > 0 ? $"+{DeltaCantidad:N0}"
            : $"{DeltaCantidad:N0}";
        public decimal PuUfBase          => Source.PuUfBase;
        public decimal PuUfActual        => Source.PuUfActual;
        public decimal DeltaPuUf         => Source.DeltaPuUf;

        /// <summary>
        /// Same sign rule as the quantity delta, but with three decimals for the unit-price delta
        /// in UF.
        /// </summary>
        public string  DeltaPuUfText =>
            DeltaPuUf == 0 ? "—"
            : DeltaPuUf > 0 ? $"+{DeltaPuUf:N3}"
            : $"{DeltaPuUf:N3}";

        // Precios unitarios y totales en la moneda activa (UF o $).
        public string PuBaseText   => currency != null ? currency.FromUf(PuUfBase)   : $"{PuUfBase:N3}";
        public string PuActualText => currency != null ? currency.FromUf(PuUfActual) : $"{PuUfActual:N3}";
        public string TotalBaseText   => currency != null ? currency.FromUf(BaselineUf) : $"{BaselineUf:N3}";
        public string TotalActualText => currency != null ? currency.FromUf(CurrentUf)  : $"{CurrentUf:N3}";
        /// <summary>
        /// FromUfSigned returns a dash for zero; the fallback without a currency prints the raw
        /// value with no "+" and no dash.
        /// </summary>
        public string DeltaUfText     => currency != null ? currency.FromUfSigned(DeltaUf) : $"{DeltaUf:N3}";
        public decimal BaselineClp       => Source.BaselineClp;
        public decimal CurrentClp        => Source.CurrentClp;
        public decimal DeltaClp          => Source.DeltaClp;
        /// <summary>
        /// Uses the source's CLP delta directly rather than converting the UF delta through the
        /// rate, so it is independent of the currency format's UfRate.
        /// </summary>
        public string DeltaClpText       => DeltaClp == 0 ? "—" : DeltaClp > 0 ? $"+$ {DeltaClp:N0}" : $"$ {DeltaClp:N0}";
        public RevisionDiffKind DiffKind => Source.DiffKind;
        public string DisplayBadge       => Source.DisplayBadge;
        public string DetalleCambio      => Source.DetalleCambio;

        /// <summary>Partidas segregadas: composición de materiales/mano de obra base vs actual.</summary>
        public IReadOnlyList<BudgetVersionResourceDiffRow> ResourceDiffs => Source.ResourceDiffs;
        /// <summary>
        /// Null-checked because the source row may carry no resource list.
        /// </summary>
        public bool HasResourceDiffs => ResourceDiffs != null && ResourceDiffs.Count > 0;

        // --- Campos Dual-Snapshot para FullColumns Split-View ---
        public string ItemA => DiffKind == RevisionDiffKind.Adicional ? "—" : Item;
        public string DescripcionA => DiffKind == RevisionDiffKind.Adicional ? "— (Partida nueva en Versión B)" : Descripcion;
        public string UnidadA => DiffKind == RevisionDiffKind.Adicional ? "—" : (!string.IsNullOrWhiteSpace(Unidad) ? Unidad : "UN");
        public string CantidadBaseDisplay => DiffKind == RevisionDiffKind.Adicional ? "—" : $"{CantidadBase:N0} {Unidad}";
        public string CantidadBaseNumDisplay => DiffKind == RevisionDiffKind.Adicional ? "—" : $"{CantidadBase:N0}";
        public string TotalBaseDisplay => DiffKind == RevisionDiffKind.Adicional ? "—" : TotalBaseText;

        /// <summary>
        /// Mirror of the A columns: deductions exist only in version A, so the B side is dashed.
        /// </summary>
        public string ItemB => DiffKind == RevisionDiffKind.Deductivo ? "—" : Item;
        public string DescripcionB => DiffKind == RevisionDiffKind.Deductivo ? "— (Partida eliminada en Versión B)" : Descripcion;
        public string UnidadB => DiffKind == RevisionDiffKind.Deductivo ? "—" : (!string.IsNullOrWhiteSpace(Unidad) ? Unidad : "UN");
        public string CantidadActualDisplay => DiffKind == RevisionDiffKind.Deductivo ? "—" : $"{CantidadActual:N0} {Unidad}";
        public string CantidadActualNumDisplay => DiffKind == RevisionDiffKind.Deductivo ? "—" : $"{CantidadActual:N0}";
        public string TotalActualDisplay => DiffKind == RevisionDiffKind.Deductivo ? "—" : TotalActualText;

        /// <summary>
        /// The UF text is used when no format was given or the format shows UF; otherwise the peso
        /// delta taken from the source is used.
        /// </summary>
        public string DeltaMontoDisplay => currency == null || currency.MuestraUf ? DeltaUfText : DeltaClpText;
        public string DeltaCantidadDisplay => DeltaCantidad == 0 ? "—" : (DeltaCantidad > 0 ? $"+{DeltaCantidad:N0} {Unidad}" : $"{DeltaCantidad:N0} {Unidad}");
        public string DeltaCantidadNumDisplay => DeltaCantidad == 0 ? "—" : (DeltaCantidad > 0 ? $"+{DeltaCantidad:N0}" : $"{DeltaCantidad:N0}");
        public string DeltaTotalText => DeltaMontoDisplay;
        public decimal TotalBaseUf => BaselineUf;
        public decimal TotalActualUf => CurrentUf;

        /// <summary>
        /// A modified row is labelled as a price change whenever its unit-price delta is nonzero,
        /// even if its quantity also changed; only rows with no price change are labelled as
        /// quantity changes.
        /// </summary>
        public string DiffStatusBadgeText => DiffKind switch
        {
            RevisionDiffKind.Adicional => "+ AGREGADA",
            RevisionDiffKind.Deductivo => "- ELIMINADA",
            RevisionDiffKind.Modificado => DeltaPuUf != 0m ? "Δ PRECIO" : "Δ CANTIDAD",
            _ => "SIN CAMBIO"
        };

        public bool HasDeltaPu => DeltaPuUf != 0m;
        public string DeltaPuDisplay
        {
            get
            {
                // Returns an empty string rather than a dash when there is no price change,
                // matching HasDeltaPu being false.
                if (DeltaPuUf == 0m) return "";
                if (currency != null && !currency.MuestraUf)
                {
                    // In peso mode, the UF delta is multiplied by the rate and rounded half away
                    // from zero; for example 0.5 UF at a rate of 36,000 gives "+$ 18,000/u".
                    var pesos = decimal.Round(DeltaPuUf * currency.UfRate, 0, MidpointRounding.AwayFromZero);
                    return pesos > 0m ? $"+$ {pesos:N0}/u" : $"$ {pesos:N0}/u";
                }
                return DeltaPuUf > 0m ? $"+{DeltaPuUf:N3} UF/u" : $"{DeltaPuUf:N3} UF/u";
            }
        }

        /// <summary>
        /// Boolean views of DiffKind, one per kind; any other kind leaves all four false.
        /// </summary>
        public bool IsAdicional   => DiffKind == RevisionDiffKind.Adicional;
        public bool IsDeductivo   => DiffKind == RevisionDiffKind.Deductivo;
        public bool IsModificado  => DiffKind == RevisionDiffKind.Modificado;
        public bool IsSinCambio   => DiffKind == RevisionDiffKind.SinCambio;
    }
}
